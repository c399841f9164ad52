/*
 * Exports query results to CSV and Excel and checks the files byte by byte or cell by cell. Answer
 * runs a timer that fills in file dialogs with the target path and closes every other visible form
 * except the window and the progress form, recording each closed form's type name. Export sends a
 * command under that timer, optionally cancels it, and waits until a notice has been closed and
 * the progress form is gone. It fails if any closed form was an error dialog.
 */
using System.Text;
using MiniExcelLibs;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class ExportTests
{
    private static string TempDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    // Mono shows a file dialog as a private form whose active box takes the file name; any other
    // dialog (the notices) is closed and its type kept.
    private static System.Windows.Forms.Timer Answer(Form1 window, string path, List<string> closed)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f != window && f is not ExportProgressForm).ToArray())
                if (form.GetType().Name == "DialogForm") { form.ActiveControl!.Text = path; ((Button)form.AcceptButton!).PerformClick(); }
                else { closed.Add(form.GetType().Name); form.Close(); }
        };
        timer.Start();
        return timer;
    }

    private static void Export(Form1 window, string command, string path, bool cancel = false)
    {
        var closed = new List<string>();
        using (Answer(window, path, closed))
        {
            Ui.Command(window, command);
            if (cancel) Ui.Command(window, "cancelExport");
            // The window disposes the progress form once the export's notice is closed.
            Ui.Until(() => closed.Count > 0 && !Application.OpenForms.OfType<ExportProgressForm>().Any(), 120);
        }
        Assert.DoesNotContain(nameof(ErrorDialog), closed);
    }

    [Fact]
    public void ExportsEveryRowToCsvAndExcelAndACancelledExportLeavesNoFile() => Ui.WithWindow(window =>
    {
        Ui.Connect(window);
        // The row count deliberately exceeds QueryResultReader.MaxRows, yet the exported files
        // must contain every row.
        int rows = QueryResultReader.MaxRows + 2_345;
        window.ActiveDocument!.Editor.Text = $"select g as n, case when g % 2 = 0 then 'v' || g end as v from generate_series(1, {rows}) g order by g";
        Ui.Command(window, "execute");
        Ui.Until(() => window.ActiveDocument.ResultGrid.Result?.Rows.Count == rows, 120);
        string directory = TempDirectory(), csv = Path.Combine(directory, "result.csv"), xlsx = Path.Combine(directory, "result.xlsx");
        Export(window, "exportCsv", csv);
        Export(window, "exportExcel", xlsx);
        Export(window, "exportExcel", Path.Combine(directory, "cancelled.xlsx"), cancel: true);
        // Only the two finished files may exist; the cancelled Excel export leaves nothing behind.
        Assert.Equal([csv, xlsx], Directory.GetFileSystemEntries(directory).OrderBy(p => p));

        var lines = File.ReadAllLines(csv);
        Assert.Equal(rows + 1, lines.Length);
        // Odd values of g yield a null v, which CSV writes as an empty unquoted field; "v2" comes
        // from the first even row.
        Assert.Equal(["\"n\",\"v\"", "\"1\",", "\"2\",\"v2\""], lines.Take(3));
        var sheet = ((IEnumerable<object>)MiniExcel.Query(xlsx)).Cast<IDictionary<string, object?>>().Select(row => row.Values.ToArray()).ToList();
        Assert.Equal(rows + 1, sheet.Count);
        // The Excel cells read back as strings, and null stays null. The last row is checked by
        // the parity of rows, which decides whether v was filled.
        Assert.Equal([["n", "v"], ["1", null], ["2", "v2"]], sheet.Take(3));
        Assert.Equal([rows.ToString(), rows % 2 == 0 ? "v" + rows : null], sheet[rows]);
        Directory.Delete(directory, true);
    });

    [Fact]
    public void CsvQuotesEveryValueAndWritesNullAsAnEmptyField()
    {
        string path = Path.Combine(TempDirectory(), "rules.csv");
        CsvExportService.Save(path, new QueryResult(["a", "b\"c"], [[null, ""], ["x\"y", "1\r\n2,3"]], 2, false, -1));
        // The file starts with a UTF-8 BOM, and every value is quoted with inner quotes doubled.
        // Null becomes an empty field while the empty string becomes two quotes. Rows end in CRLF,
        // and a value's own line break and comma stay inside its quotes.
        Assert.Equal("\uFEFF\"a\",\"b\"\"c\"\r\n,\"\"\r\n\"x\"\"y\",\"1\r\n2,3\"\r\n", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExportRefusesARowOfAnotherColumnCountAndLeavesNoFile(bool excel)
    {
        string directory = TempDirectory(), path = Path.Combine(directory, "out");
        // The second row has one value under two columns. Both exporters must refuse it and leave
        // the directory empty.
        var result = new QueryResult(["a", "b"], [["1", "2"], ["3"]], 2, false, -1);
        Assert.Throws<InvalidDataException>(() => { if (excel) ExcelExportService.Save(path, result); else CsvExportService.Save(path, result); });
        Assert.Empty(Directory.GetFileSystemEntries(directory));
        Directory.Delete(directory);
    }
}
