/*
 * Tests the rules behind CSV import and S3 folder operations: building the COPY statement, parsing
 * CSV and its size limits, the temporary snapshot of data rows, the rolled-back import
 * transaction, S3 path parsing and the scope of deletions. Most tests call the services directly
 * with in-memory input. The Execute test needs the warehouse reached through Sql and Ui.Warehouse,
 * and the deletion tests need a bucket from NewBucket, both brought in by the static usings. Each
 * of those tests creates its own uniquely named table or bucket, so runs never share state.
 */
using System.Text;
using RedshiftSQLab.Services;
using static RedshiftSQLab.Tests.ImportTests;
using static RedshiftSQLab.Tests.S3Tests;

namespace RedshiftSQLab.Tests;

public class ImportRulesTests
{
    /// <summary>
    /// A well-formed manifest location reused across the COPY tests; the refused theory row with
    /// data.csv shows that Build won't accept a plain object key here.
    /// </summary>
    private const string Manifest = "s3://b-1/in/manifest.json";

    [Fact]
    public void CopySqlListsColumnsInCsvOrderWithEitherRoleForm()
    {
        // Both columns come out double-quoted in CSV order with their case kept, the quote inside
        // t"x is doubled, and the header text mixing CRLF and LF still parses to the two names
        // that the count 2 expects.
        Assert.Equal("COPY \"s\".\"t\"\"x\" (\"id\", \"Note\")\nFROM 's3://b-1/in/manifest.json'\nIAM_ROLE default\nREGION 'us-east-1'\nMANIFEST\nFORMAT AS CSV;\n",
            CopySqlBuilder.Build("s", "t\"x", Manifest, "us-east-1", "default", false, CopySqlBuilder.ParseColumns("id\r\nNote\n", 2), 2));
        // An ARN role is single-quoted instead of left as the bare default keyword, the true flag
        // appends NOLOAD, and this call gives no column list.
        Assert.EndsWith("\nIAM_ROLE 'arn:aws:iam::123456789012:role/Copy'\nREGION 'ap-northeast-1'\nMANIFEST\nFORMAT AS CSV\nNOLOAD;\n",
            CopySqlBuilder.Build("s", "t", Manifest, "ap-northeast-1", "arn:aws:iam::123456789012:role/Copy", true));
    }

    /// <summary>
    /// Each row breaks one rule: a comma inside the role, an upper-case region, a role that is
    /// neither default nor a full ARN, a non-manifest key, a backslash in the table name, one
    /// column where 2 are expected, and two names that differ only in case.
    /// </summary>
    [Theory]
    [InlineData("t", Manifest, "us-east-1", "arn:aws:iam::123456789012:role/a,b", "a|b")]
    [InlineData("t", Manifest, "US-EAST-1", "role/a", "a|b")]
    [InlineData("t", "s3://b-1/in/data.csv", "us-east-1", "default", "a|b")]
    [InlineData("t\\", Manifest, "us-east-1", "default", "a|b")]
    [InlineData("t", Manifest, "us-east-1", "default", "a")]
    [InlineData("t", Manifest, "us-east-1", "default", "id|ID")]
    public void CopySqlRefusesWhatCannotBeQuotedSafely(string table, string manifest, string region, string role, string columns) =>
        Assert.Throws<ArgumentException>(() => CopySqlBuilder.Build("s", table, manifest, region, role, false, columns.Split('|'), 2));

    /// <summary>
    /// These rows cover a quoted comma, a doubled quote, a BOM before the header, a CRLF kept
    /// inside a quoted field, a lone CR ending a record, an empty last field, a final record with
    /// no line end, and the names generated when header is false.
    /// </summary>
    [Theory]
    [InlineData("id,note\r\n1,\"a,b\"\r\n2,\"q\"\"q\"\r\n", true, "id|note", "1|a,b;2|q\"q")]
    [InlineData("\uFEFFid,note\n1,\"l1\r\nl2\"\r2,\n", true, "id|note", "1|l1\r\nl2;2|")]
    [InlineData("1,2\r\n3,4", false, "列1|列2", "1|2;3|4")]
    public void CsvIsParsedWithQuotesAndEveryLineEnd(string text, bool header, string columns, string rows)
    {
        var inspection = CsvInspectionService.Inspect(new StringReader(text), header, default);
        Assert.Equal(columns, string.Join("|", inspection.Columns));
        Assert.Equal(rows, string.Join(";", inspection.Preview.Select(row => string.Join("|", row))));
        // The expected count is taken from the preview string, so these inputs must stay small
        // enough for the preview to hold every record.
        Assert.Equal(rows.Split(';').Length, inspection.Rows);
    }

    /// <summary>
    /// Each input breaks one parsing rule, and only a fragment of the message is checked: a short
    /// record, an unclosed quote, text after a closing quote, a quote inside an unquoted field, a
    /// header with no data rows, and a NUL character.
    /// </summary>
    [Theory]
    [InlineData("id,note\n1\n", "列数")]
    [InlineData("id\n\"open\n", "閉じていません")]
    [InlineData("id\n\"a\"b\n", "閉じ引用符")]
    [InlineData("id\na\"b\n", "引用符の位置")]
    [InlineData("id\n", "データ行がありません")]
    [InlineData("id\na\0\n", "NUL")]
    public void MalformedCsvIsRefused(string text, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => CsvInspectionService.Inspect(new StringReader(text), true, default)).Message);

    /// <summary>
    /// These are boundary rows. A single field of exactly MaxFieldCharacters passes and one
    /// character more is refused. Four fields each one under the limit pass, while four at the
    /// limit hit the separate per-record refusal, so that limit falls between those two totals.
    /// </summary>
    [Theory]
    [InlineData(CsvInspectionService.MaxFieldCharacters, 1, null)]
    [InlineData(CsvInspectionService.MaxFieldCharacters + 1, 1, "1項目")]
    [InlineData(CsvInspectionService.MaxFieldCharacters - 1, 4, null)]
    [InlineData(CsvInspectionService.MaxFieldCharacters, 4, "1レコード")]
    public void FieldsAndRecordsAreLimited(int length, int fields, string? refusal)
    {
        // With no header and a single trailing LF, the whole text is one record of comma-joined
        // fields.
        var text = string.Join(",", Enumerable.Repeat(new string('x', length), fields)) + "\n";
        // Record.Exception returns null when nothing throws, which the passing rows rely on.
        var error = Record.Exception(() => CsvInspectionService.Inspect(new StringReader(text), false, default));
        if (refusal is null) Assert.Null(error);
        else Assert.Contains(refusal, Assert.IsType<InvalidDataException>(error).Message);
    }

    [Fact]
    public void SnapshotHoldsTheDataRowsQuotedWithCrlfAndIsRemovedOnDispose()
    {
        // The source has a BOM, an LF after the header and a lone CR after the first record, and
        // its second field holds a comma and doubled quotes.
        string path = Csv("\uFEFFid,note\n1,\"a,\"\"b\"\"\"\r2,\n");
        string temporary;
        using (var snapshot = CsvImportSnapshot.Create(path, true, default))
        {
            // The temporary name is captured inside the block so its removal can be checked after
            // Dispose.
            temporary = snapshot.Stream.Name;
            var bytes = new byte[snapshot.Stream.Length];
            snapshot.Stream.Read(bytes, 0, bytes.Length);
            // The header is dropped, and every field, the empty one included, is written quoted
            // with inner quotes doubled and CRLF after each record.
            Assert.Equal("\"1\",\"a,\"\"b\"\"\"\r\n\"2\",\"\"\r\n", Encoding.UTF8.GetString(bytes));
            Assert.Equal(2, snapshot.Inspection.Rows);
        }
        Assert.False(File.Exists(temporary));
        // These bytes are not valid UTF-8, so Create must throw the decoder error.
        File.WriteAllBytes(path, [0x61, 0x0a, 0xff, 0x0a]);
        Assert.Throws<DecoderFallbackException>(() => CsvImportSnapshot.Create(path, true, default));
    }

    [Fact]
    public void ExecuteRollsBackOnACountMismatchAndOnCancel()
    {
        // A random eight-character suffix keeps repeated or parallel runs from sharing a table.
        string table = "public.rules_" + Guid.NewGuid().ToString("N")[..8];
        Sql($"CREATE TABLE {table} (id int); INSERT INTO {table} VALUES (1), (2)");
        try
        {
            using var connection = RedshiftConnectionService.OpenAsync(Ui.Warehouse, Ui.Warehouse.Password).Result;
            var progress = new Progress<string>();
            // The statement adds a row but COPY counted none, so the delete and the insert are undone.
            var mismatch = Assert.Throws<InvalidOperationException>(() => CsvImportOperation.Execute(connection, $"INSERT INTO {table} VALUES (3)", table, 1, true, progress, default));
            // The count mismatch surfaces as the inner exception of the InvalidOperationException.
            Assert.IsType<InvalidDataException>(mismatch.InnerException);
            // The token fires after 500 ms while pg_sleep(30) is still running, so Execute has to
            // give up mid-statement and throw.
            using var cancellation = new CancellationTokenSource(500);
            Assert.Throws<OperationCanceledException>(() => CsvImportOperation.Execute(connection, "SELECT pg_sleep(30)", table, 1, true, progress, cancellation.Token));
            // Both failures left the table at its original two rows, so neither the delete nor the
            // extra insert survived.
            Assert.Equal(2L, Convert.ToInt64(Sql($"SELECT count(*) FROM {table}")));
        }
        finally { Sql($"DROP TABLE {table}"); }
    }

    /// <summary>
    /// Surrounding spaces are trimmed, the scheme is case-insensitive, a folder gains a trailing
    /// slash, and empty input gives two empty parts. A missing scheme, an invalid bucket name or an
    /// empty path segment is refused.
    /// </summary>
    [Theory]
    [InlineData(" s3://my-bucket/a/b ", "my-bucket", "a/b/")]
    [InlineData("S3://my-bucket", "my-bucket", "")]
    [InlineData("", "", "")]
    [InlineData("my-bucket/a", null, null)]
    [InlineData("s3://My_Bucket/", null, null)]
    [InlineData("s3://my-bucket//a", null, null)]
    public void FolderPathsParseIntoBucketAndFolderPrefix(string text, string? bucket, string? prefix)
    {
        // A null bucket marks the rows that must be refused.
        if (bucket is null) Assert.Throws<ArgumentException>(() => S3FolderService.ParsePath(text));
        else Assert.Equal((bucket, prefix), S3FolderService.ParsePath(text));
    }

    /// <summary>
    /// Only a file or a folder directly under in/ may be deleted. Deeper entries, entries under
    /// another prefix and any kind other than file or folder are refused.
    /// </summary>
    [Theory]
    [InlineData("file", "in/a.csv", true)]
    [InlineData("folder", "in/sub/", true)]
    [InlineData("file", "in/sub/a.csv", false)]
    [InlineData("folder", "in/sub/deeper/", false)]
    [InlineData("file", "other/a.csv", false)]
    [InlineData("bucket", "in/a.csv", false)]
    public void DeletionTargetsStayOneLevelBelowTheListedFolder(string kind, string value, bool allowed)
    {
        var error = Record.Exception(() => S3DeletionService.ValidateTarget("my-bucket", "in/", new S3FolderEntry(kind, "x", value, null, null)));
        if (allowed) Assert.Null(error); else Assert.IsType<ArgumentException>(error);
    }

    [Fact]
    public void DeletionIsPreparedOverEveryPageOfTheFolderOnly()
    {
        // 1001 keys are more than one listing page of 1000 holds, and in/subway.csv shares the
        // text prefix in/sub without lying inside the in/sub/ folder.
        var s3 = NewBucket([.. Enumerable.Range(0, 1001).Select(i => $"in/sub/{i:0000}.csv"), "in/subway.csv", "in/a.csv"]);
        using var client = S3ListingService.CreateClient(s3);
        var folder = new S3FolderEntry("folder", "sub", "in/sub/", null, null);
        // All 1001 keys come back, so PrepareAsync follows every page, and in/subway.csv is not
        // among them.
        Assert.Equal(1001, S3DeletionService.PrepareAsync(client, s3.Bucket, "in/", folder, default).GetAwaiter().GetResult().Length);
        Assert.Equal(["in/a.csv"], S3DeletionService.PrepareAsync(client, s3.Bucket, "in/", new S3FolderEntry("file", "a.csv", "in/a.csv", null, null), default).GetAwaiter().GetResult());
        // A token that is already cancelled must stop the listing.
        Assert.ThrowsAny<OperationCanceledException>(() => S3DeletionService.PrepareAsync(client, s3.Bucket, "in/", folder, new CancellationToken(true)).GetAwaiter().GetResult());
        // DeleteAsync checks each key it is given against the chosen folder, so a key outside it
        // is refused.
        Assert.Throws<ArgumentException>(() => S3DeletionService.DeleteAsync(client, s3.Bucket, "in/", folder, ["in/subway.csv"], default).GetAwaiter().GetResult());
    }
}
