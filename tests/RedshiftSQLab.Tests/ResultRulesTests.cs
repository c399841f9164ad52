/*
 * Tests result handling: reading rows within limits, disk-backed rows and their cleanup,
 * value-based sorting, clipboard text, and the SQL history file. Table builds a DataTable with
 * string, decimal and byte[] columns, so readers meet nulls, numbers and binary data. Five fills
 * it with five rows that have a null name in every even row. Disk tests each get a fresh directory
 * under the temp folder, so emptiness checks only see their own results.
 */
using System.Data;
using System.Security.Cryptography;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class ResultRulesTests
{
    private static string TempDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rslab-tests", Guid.NewGuid().ToString("N"))).FullName;

    private static DataTable Table(params object?[][] rows)
    {
        var table = new DataTable();
        table.Columns.Add("name", typeof(string));
        table.Columns.Add("amount", typeof(decimal));
        table.Columns.Add("bytes", typeof(byte[]));
        foreach (var row in rows) table.Rows.Add(row);
        return table;
    }

    /// <summary>
    /// Every row has amount i and the two bytes 0xAB and i.
    /// </summary>
    private static DataTable Five() => Table(Enumerable.Range(0, 5).Select(i => new object?[] { i % 2 == 0 ? null : "v" + i, i, new byte[] { 0xAB, (byte)i } }).ToArray());

    /// <summary>
    /// maxRows 2 keeps two rows, and a character budget of 100 or 103 keeps only one. TotalRows
    /// still counts all five, and Truncated is set.
    /// </summary>
    [Theory]
    [InlineData(10, 1_000_000, 5, false)]
    [InlineData(2, 1_000_000, 2, true)]
    [InlineData(10, 100, 1, true)]
    [InlineData(10, 103, 1, true)]
    public void ReaderKeepsRowsWithinItsLimitsAndCountsTheRest(int maxRows, long maxCharacters, int kept, bool truncated)
    {
        using var reader = Five().CreateDataReader();
        var result = QueryResultReader.Read(reader, () => false, null, maxRows, maxCharacters);
        Assert.Equal((kept, 5L, truncated), (result.Rows.Count, result.TotalRows, result.Truncated));
        // A null string stays null, the decimal becomes text and the bytes are shown as upper-case
        // hex.
        Assert.Equal([null, "0", "AB00"], result.Rows[0]);
        // A cancel callback that returns true stops the read with OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => QueryResultReader.Read(Five().CreateDataReader(), () => true));
    }

    [Fact]
    public void DiskRowsReadSortRetainAndRemoveTheirStorage()
    {
        string root = TempDirectory();
        // The amount column holds 10, 9.5, null and -1, and the bytes column is all null.
        var table = Table(["b", 10m, null], ["a", 9.5m, null], [null, null, null], ["c", -1m, null]);
        var result = DiskResultRows.Read(table.CreateDataReader(), () => false, null, root);
        // Only the decimal column is reported as numeric.
        Assert.Equal([false, true, false], result.NumericColumns);
        Assert.Equal(["a", "9.5", null], result.Rows[1]);
        var sorted = QueryResultSort.Sort(result, 1, false, out bool numeric);
        Assert.True(numeric);
        // Retain keeps the sorted rows readable after both the original and the sorted result are
        // disposed.
        var retained = sorted.Retain();
        result.Dispose();
        sorted.Dispose();
        // Ascending order puts the null first and compares the amounts by value.
        Assert.Equal([null, "-1", "9.5", "10"], retained.Rows.Select(row => row[1]));
        using (var descending = QueryResultSort.Sort(retained, 1, true, out _)) Assert.Equal(["b", "a", "c", null], descending.Rows.Select(row => row[0]));
        retained.Dispose();
        // Once every holder is disposed, no result directory remains.
        Assert.Empty(Directory.GetDirectories(root));
        // A cancelled read must leave no directory behind.
        Assert.Throws<OperationCanceledException>(() => DiskResultRows.Read(table.CreateDataReader(), () => true, null, root));
        Assert.Empty(Directory.GetDirectories(root));
    }

    [Fact]
    public void CleanupRemovesOnlyStaleResultsNobodyHolds()
    {
        string root = TempDirectory();
        using var live = DiskResultRows.Read(Five().CreateDataReader(), () => false, null, root);
        // held is the live result's directory, and stale and recent imitate other results with a
        // lock file and a database file.
        string held = Path.GetDirectoryName(((DiskResultRows)live.Rows).DatabasePath)!, stale = Path.Combine(root, "result-stale"), recent = Path.Combine(root, "result-recent");
        foreach (var directory in new[] { stale, recent })
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "owner.lock"), "");
            File.WriteAllText(Path.Combine(directory, "rows.sqlite"), "");
        }
        // stale and held are backdated by two days, but held belongs to the open live result.
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
        Directory.SetLastWriteTimeUtc(held, DateTime.UtcNow.AddDays(-2));
        DiskResultRows.CleanupStale(root);
        // Only stale is removed: held is still in use and recent is too new.
        Assert.Equal(new[] { held, recent }.OrderBy(path => path), Directory.GetDirectories(root).OrderBy(path => path));
    }

    /// <summary>
    /// Trailing zeros, negative zero, exponents and leading zeros don't change the comparison, and
    /// here null compares greater than a number.
    /// </summary>
    [Theory]
    [InlineData("1.50", "1.5", 0)]
    [InlineData("-0", "0e5", 0)]
    [InlineData("9", "10", -1)]
    [InlineData("1e3", "999", 1)]
    [InlineData("-2", "-1", -1)]
    [InlineData(".5", "1", -1)]
    [InlineData("0012.5e3", "12500", 0)]
    [InlineData(null, "1", 1)]
    public void NumbersCompareByValue(string? x, string? y, int expected) =>
        Assert.Equal(expected, Math.Sign(QueryResultSort.CompareValues(x, y, true)));

    /// <summary>
    /// A sign, digits with an optional point, and an exponent are accepted. Blank or padded text,
    /// an unfinished exponent, two points, an out-of-range exponent and full-width digits are not.
    /// </summary>
    [Theory]
    [InlineData("-.5", true)]
    [InlineData("5.", true)]
    [InlineData("+1E-3", true)]
    [InlineData("", false)]
    [InlineData(" 1", false)]
    [InlineData("1e", false)]
    [InlineData("1.2.3", false)]
    [InlineData("1e99999999999", false)]
    [InlineData("１", false)]
    public void OnlyPlainDecimalsAreNumbers(string value, bool expected) => Assert.Equal(expected, QueryResultSort.IsNumber(value));

    /// <summary>
    /// With only numbers and null, the sort is numeric with null first ascending and last
    /// descending. One text cell x turns the whole column into a text sort, so 10 comes before 9.
    /// </summary>
    [Theory]
    [InlineData(new[] { "10", "9", null, "-1" }, false, new[] { null, "-1", "9", "10" }, true)]
    [InlineData(new[] { "10", "9", null, "-1" }, true, new[] { "10", "9", "-1", null }, true)]
    [InlineData(new[] { "10", "9", "x", null }, false, new[] { null, "10", "9", "x" }, false)]
    public void OneTextCellSortsTheColumnAsText(string?[] values, bool descending, string?[] expected, bool numeric)
    {
        var result = new QueryResult(["v"], values.Select(value => new[] { value }).ToList(), values.Length, false, -1);
        Assert.Equal(expected, QueryResultSort.Sort(result, 0, descending, out bool sortedAsNumbers).Rows.Select(row => row[0]));
        Assert.Equal(numeric, sortedAsNumbers);
    }

    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("a\tb", "\"a\tb\"")]
    [InlineData("say \"hi\"", "\"say \"\"hi\"\"\"")]
    [InlineData("line\r\nbreak", "\"line\r\nbreak\"")]
    public void ClipboardQuotesOnlyCellsThatNeedIt(string value, string expected)
    {
        // Row 0 has a null in column b and the value under test in c.
        var result = new QueryResult(["a", "b", "c"], new List<string[]> { new[] { "1", null, value }, new[] { "2", "y", "z" } }, 2, false, -1);
        // Rows 0 to 1 and columns 1 to 2 are copied with a header line. The predicate selects all
        // of row 0 and column 2, so row 1's b cell stays empty while z is copied, and only values
        // with a tab, quote or line break are quoted.
        Assert.Equal($"b\tc\r\nNULL\t{expected}\r\n\tz", ResultClipboard.Build(result, 0, 1, 1, 2, true, (row, column) => row == 0 || column == 2));
    }

    /// <summary>
    /// Each entry starts the given number of minutes after a fixed start and gets a fresh Id.
    /// </summary>
    private static SqlHistoryEntry Entry(int minute, string sql = "SELECT 1") =>
        new(Guid.NewGuid(), new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero).AddMinutes(minute), "conn", sql, "成功", 0.1);

    [Fact]
    public void HistoryKeepsTheNewestEntriesWithinItsCaps()
    {
        string path = Path.Combine(TempDirectory(), "history.bin");
        for (int minute = 0; minute < SqlHistoryStore.MaxEntries + 5; minute++) SqlHistoryStore.Append(path, Entry(minute));
        var kept = SqlHistoryStore.Load(path);
        // The first kept entry is minute 104 and the last is minute 5, so the newest come first
        // and the five oldest were dropped.
        Assert.Equal((SqlHistoryStore.MaxEntries, 104, 5), (kept.Count, kept[0].StartedAt.Minute + kept[0].StartedAt.Hour * 60, kept[^1].StartedAt.Minute));
        // Appending an entry whose Id already exists leaves the stored list unchanged.
        SqlHistoryStore.Append(path, kept[^1] with { Sql = "SELECT 2" });
        Assert.Equal(kept.Select(entry => entry.Sql), SqlHistoryStore.Load(path).Select(entry => entry.Sql));
        // Five 250,000-character entries run into a size limit that trims the list to four
        // entries.
        for (int big = 0; big < 5; big++) SqlHistoryStore.Append(path, Entry(200 + big, new string('x', 250_000)));
        Assert.Equal(4, SqlHistoryStore.Load(path).Count);
    }

    [Theory]
    [InlineData("blank sql")]
    [InlineData("long sql")]
    [InlineData("no id")]
    [InlineData("negative seconds")]
    [InlineData("infinite seconds")]
    [InlineData("corrupt file")]
    public void HistoryRefusesBadEntriesAndUnreadableFiles(string change)
    {
        string path = Path.Combine(TempDirectory(), "history.bin");
        if (change == "corrupt file") File.WriteAllBytes(path, [1, 2, 3]);
        var entry = change switch
        {
            "blank sql" => Entry(0, " "),
            "long sql" => Entry(0, new string('x', SqlHistoryStore.MaxSqlCharacters + 1)),
            "no id" => Entry(0) with { Id = Guid.Empty },
            "negative seconds" => Entry(0) with { Seconds = -1 },
            "infinite seconds" => Entry(0) with { Seconds = double.PositiveInfinity },
            _ => Entry(0),
        };
        // Bad entries fail with InvalidDataException; an unreadable existing file fails with
        // CryptographicException.
        Assert.IsAssignableFrom(change == "corrupt file" ? typeof(CryptographicException) : typeof(InvalidDataException), Record.Exception(() => SqlHistoryStore.Append(path, entry)));
        // The corrupt file is left as it was, and a refused entry creates no file.
        Assert.Equal(change == "corrupt file" ? [1, 2, 3] : null, File.Exists(path) ? File.ReadAllBytes(path) : null);
    }
}
