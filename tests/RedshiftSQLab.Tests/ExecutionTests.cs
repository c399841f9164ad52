/*
 * Runs SQL through the connected window and checks the grid, the query log, the status line and
 * the newest history entry. Execute sets the active tab's text, sends the execute command, runs an
 * optional action while the query is in flight, and waits with a limit of 60 until the stop button
 * is disabled. Any error dialog during that wait becomes an exception carrying all of the dialog's
 * text.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class ExecutionTests
{
    /// <summary>
    /// Runs the SQL in the active tab and waits for the run to end; an error dialog fails the test
    /// with its text instead of leaving it open.
    /// </summary>
    internal static void Execute(Form1 window, string sql, Action? meanwhile = null)
    {
        var document = window.ActiveDocument!;
        document.Editor.Text = sql;
        Ui.Dialog<ErrorDialog>(() =>
        {
            Ui.Command(window, "execute");
            meanwhile?.Invoke();
            Ui.Until(() => !document.StopButton.Enabled, 60);
        }, error => throw new InvalidOperationException(string.Join(" ", Ui.All<Control>(error).Select(c => c.Text))));
    }

    /// <summary>
    /// Finds the result pane's query log by its control name.
    /// </summary>
    private static string Log(Form1 window) => Ui.All<TextBox>(window.ActiveDocument!.Results).Single(box => box.Name == "queryLog").Text;

    [Fact]
    public void RunsASelectAndAnUpdateIntoTheGridTheLogAndTheHistory() => Ui.WithWindow(window =>
    {
        Ui.Connect(window);
        // The GUID comment makes the SQL unique, so the newest history entry can be matched to
        // this run.
        string select = $"SELECT n, 'row ' || n AS label FROM generate_series(1, 3) n ORDER BY n -- {Guid.NewGuid()}";
        Execute(window, select);
        var grid = window.ActiveDocument!.ResultGrid;
        Assert.Equal(["n", "label"], grid.Columns.Cast<DataGridViewColumn>().Select(column => column.HeaderText));
        Assert.Equal(["row 1", "row 2", "row 3"], Enumerable.Range(0, grid.RowCount).Select(row => grid[1, row].Value));
        var entry = SqlHistoryStore.Load(SqlHistoryStore.DefaultPath)[0];
        Assert.Equal((select, $"{Ui.Warehouse.User}@127.0.0.1:5439/dev"), (entry.Sql, entry.Connection));
        Assert.StartsWith("成功：3行", entry.Outcome);

        Execute(window, "CREATE TEMP TABLE updated AS SELECT g FROM generate_series(1, 4) g");
        // Rows 2, 3 and 4 match g > 1, so the log reports 0 rows read and 3 updated. A statement
        // with no columns leaves the grid with no columns.
        Execute(window, "UPDATE updated SET g = g + 10 WHERE g > 1");
        Assert.Contains("成功：0行／更新 3行", Log(window));
        Assert.StartsWith("実行結果：成功：0行／更新 3行", window.ActiveDocument.ExecutionStatus);
        Assert.Equal(0, grid.ColumnCount);
    });

    [Theory]
    [InlineData("stopButton")]
    [InlineData("cancel")]
    public void CancelsALongQuery(string how) => Ui.WithWindow(window =>
    {
        Ui.Connect(window);
        var document = window.ActiveDocument!;
        var watch = Stopwatch.StartNew();
        Execute(window, "SELECT pg_sleep(30)", () =>
        {
            // The pause lets the 30-second sleep start before it is stopped. The run must then end
            // within 15 seconds and be marked as cancelled in the status, the log and the history.
            Ui.Pump(500);
            if (how == "cancel") Ui.Command(window, "cancel");
            else document.StopButton.PerformClick();
        });
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), watch.Elapsed.ToString());
        Assert.StartsWith("実行結果：中止：", document.ExecutionStatus);
        Assert.Contains("中止：", Log(window));
        Assert.StartsWith("中止：", SqlHistoryStore.Load(SqlHistoryStore.DefaultPath)[0].Outcome);
    });

    [Fact]
    public void AnUnreadableHistoryIsANoticeNotAFailedRun() => Ui.WithWindow(window =>
    {
        string path = SqlHistoryStore.DefaultPath;
        // The real history file is kept and restored in the finally block, since the run below
        // writes to it.
        byte[]? kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A protected Version 2 document stands in for an unreadable history. The run answers the
        // resulting notice with OK and must still report success.
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"Version\":2,\"Entries\":[]}"), null, DataProtectionScope.CurrentUser));
        try
        {
            Ui.Connect(window);
            Ui.Answer(() => Execute(window, "SELECT 1"), DialogResult.OK);
            Assert.StartsWith("実行結果：成功：1行", window.ActiveDocument!.ExecutionStatus);
        }
        finally { if (kept is null) File.Delete(path); else File.WriteAllBytes(path, kept); }
    });
}
