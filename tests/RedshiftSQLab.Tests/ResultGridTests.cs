/*
 * Drives the query result grid as a user would: header clicks sort, Ctrl+C copies the selection, a
 * context menu item puts a cell into the editor, and running a new query removes the previous
 * result's on-disk storage. The grid's protected handlers are invoked through reflection, so the
 * grid reacts as it would to real input.
 */
using System.Reflection;
using RedshiftSQLab.Controls;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class ResultGridTests
{
    private const BindingFlags Protected = BindingFlags.NonPublic | BindingFlags.Instance;

    private static void ClickHeader(QueryResultView grid, int column, SortOrder expected)
    {
        // A row index of -1 marks the click as a header click.
        typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", Protected)!.Invoke(grid,
            [new DataGridViewCellMouseEventArgs(column, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0))]);
        // Sorting completes in the background, so the test waits for the sort glyph to show.
        Ui.Until(() => grid.Columns[column].HeaderCell.SortGlyphDirection == expected);
    }

    /// <summary>Selects the cells and presses Ctrl+C as the grid receives it.</summary>
    private static string CtrlC(QueryResultView grid, params (int Column, int Row)[] cells)
    {
        grid.ClearSelection();
        foreach (var (column, row) in cells) grid[column, row].Selected = true;
        Clipboard.Clear();
        typeof(QueryResultView).GetMethod("ProcessCmdKey", Protected)!.Invoke(grid, [new Message(), Keys.Control | Keys.C]);
        return Clipboard.GetText();
    }

    private static object?[] Column(QueryResultView grid, int column) => Enumerable.Range(0, grid.RowCount).Select(row => grid[column, row].Value).ToArray();

    [Fact]
    public void HeaderClicksSortCtrlCCopiesAndANewResultRemovesTheOld() => Ui.WithWindow(window =>
    {
        Ui.Connect(window);
        ExecutionTests.Execute(window, "SELECT * FROM (VALUES (10, 'b'), (9, 'a\tb'), (NULL, 'c'), (100, 'd')) v(n, s)");
        var grid = window.ActiveDocument!.ResultGrid;
        // The directory holding the result's database is captured so its removal can be checked
        // after the next query.
        string stored = Path.GetDirectoryName(((DiskResultRows)grid.Result!.Rows).DatabasePath)!;
        ClickHeader(grid, 0, SortOrder.Ascending);
        // Ascending order puts NULL first and compares by numeric value, so 9 comes before 10 and
        // 100.
        Assert.Equal([null, "9", "10", "100"], Column(grid, 0));
        ClickHeader(grid, 0, SortOrder.Descending);
        Assert.Equal(["100", "10", "9", null], Column(grid, 0));

        // After the descending sort, row 2 holds 9 and a<tab>b, and the tab forces that cell into
        // quotes.
        Assert.Equal("9\t\"a\tb\"", CtrlC(grid, (0, 2), (1, 2)));
        // Copying a whole column adds its header line, and the NULL cell is written as NULL.
        Assert.Equal("n\r\n100\r\n10\r\n9\r\nNULL", CtrlC(grid, (0, 0), (0, 1), (0, 2), (0, 3)));
        window.ActiveDocument.Editor.Text = "";
        grid.CurrentCell = grid[1, 1];
        // The third context menu item puts the current cell's value, b in row 1 after sorting,
        // into the editor.
        grid.ContextMenuStrip!.Items[2].PerformClick();
        Assert.Equal("b", window.ActiveDocument.Editor.Text);

        ExecutionTests.Execute(window, "SELECT 1");
        Assert.False(Directory.Exists(stored));
    });
}
