/*
 * Tests the history dialog. One test searches appended entries and opens one in a new tab; the
 * other checks that an unreadable history file shows an error and an empty list.
 */
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class HistoryTests
{
    [Fact]
    public void HistoryFiltersNewestFirstAndOpensAnEntryInANewTab() => Ui.WithWindow(window =>
    {
        string marker = Guid.NewGuid().ToString("N");
        string older = $"select 1 as older -- {marker}", newer = $"select 2 as newer -- {marker}";
        var now = DateTimeOffset.Now;
        // Ages of 2, 1 and 0 seconds set the order. Only the first two carry the marker, so the
        // third must be filtered out.
        foreach (var (sql, age) in new[] { (older, 2), (newer, 1), ("select 3 as other", 0) })
            SqlHistoryStore.Append(SqlHistoryStore.DefaultPath, new SqlHistoryEntry(Guid.NewGuid(), now.AddSeconds(-age), "redshift@127.0.0.1:5439/dev", sql, "成功：1行", 0.25));
        int tabs = window.Documents.Count();
        Ui.Dialog<HistoryForm>(() => Ui.Command(window, "history"), dialog =>
        {
            // The marker is typed in upper case, so the search must ignore letter case.
            Ui.All<TextBox>(dialog).First(box => box.AccessibleName == "履歴の検索").Text = marker.ToUpperInvariant();
            var grid = Ui.All<DataGridView>(dialog).Single();
            // Column 4 holds the SQL, and the newer entry comes first. The SQL box shows that
            // first row, and Open copies it into a new tab.
            Assert.Equal([newer, older], grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[4].Value));
            Assert.Equal(newer, Ui.All<TextBox>(dialog).First(box => box.AccessibleName == "SQL").Text);
            Ui.All<Button>(dialog).Single(button => button.Text == "開く").PerformClick();
        });
        Assert.Equal(tabs + 1, window.Documents.Count());
        Assert.Equal(newer, window.ActiveDocument!.Editor.Text);
    });

    [Fact]
    public void UnreadableHistoryShowsTheErrorAndAnEmptyList() => Ui.Run(() =>
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, [1, 2, 3]);
        using var form = new HistoryForm(path);
        bool shown = false;
        // Showing the form raises the error dialog. The flag records that it appeared, and the
        // grid must stay empty.
        Ui.Dialog<ErrorDialog>(form.Show, error => { shown = true; error.Close(); });
        File.Delete(path);
        Assert.True(shown);
        Assert.Equal(0, Ui.All<DataGridView>(form).Single().Rows.Count);
    });
}
