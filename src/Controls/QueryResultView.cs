using System.Drawing;
using System.Windows.Forms;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Controls;

/// <summary>
/// Virtual grid over one QueryResult, which it owns: replacing or disposing the view disposes the
/// result and any sorted copy, so disk-backed rows are removed.
/// </summary>
internal sealed class QueryResultView : DataGridView
{
    private QueryResult? source;
    private int sortColumn = -1;
    private bool sortDescending;
    private CancellationTokenSource? sorting;

    /// <summary>Raised with a cell value or column name to put into the editor.</summary>
    internal event Action<string>? InsertText;

    /// <summary>The rows as shown, in the current sort order.</summary>
    internal QueryResult? Result { get; private set; }

    internal QueryResultView()
    {
        Dock = DockStyle.Fill;
        VirtualMode = true;
        ReadOnly = true;
        AllowUserToAddRows = AllowUserToDeleteRows = AllowUserToResizeRows = false;
        RowHeadersWidth = 56;
        SelectionMode = DataGridViewSelectionMode.CellSelect;
        ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
        AccessibleName = "SQL実行結果";
        CellValueNeeded += (_, e) =>
        {
            if (Result is null || e.RowIndex >= Result.Rows.Count) return;
            e.Value = Result.Rows[e.RowIndex][e.ColumnIndex];
        };
        CellFormatting += (_, e) =>
        {
            // NULL is shown as grey text, so it stays apart from an empty string.
            if (e.Value is not null) return;
            e.Value = "NULL";
            e.CellStyle.ForeColor = Color.Gray;
            e.FormattingApplied = true;
        };
        RowPostPaint += (_, e) => TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString("N0"), Font,
            new Rectangle(e.RowBounds.Left, e.RowBounds.Top, RowHeadersWidth - 4, e.RowBounds.Height), Color.DimGray,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        ColumnHeaderMouseClick += async (_, e) => { if (e.Button == MouseButtons.Left) await SortAsync(e.ColumnIndex); };
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("コピー", null, (_, _) => CopySelection(false)) { ShortcutKeyDisplayString = "Ctrl+C" });
        menu.Items.Add(new ToolStripMenuItem("列名付きでコピー", null, (_, _) => CopySelection(true)) { ShortcutKeyDisplayString = "Ctrl+Shift+C" });
        menu.Items.Add("値をSQLに挿入", null, (_, _) => { if (CurrentCell is { } cell && Result is not null) InsertText?.Invoke(Result.Rows[cell.RowIndex][cell.ColumnIndex] ?? "NULL"); });
        menu.Items.Add("列名をSQLに挿入", null, (_, _) => { if (CurrentCell is { } cell && Result is not null) InsertText?.Invoke(MetadataQueries.MinimalIdentifier(Result.Columns[cell.ColumnIndex])); });
        // Right-click moves the current cell first, so the menu acts on the cell under the cursor.
        CellMouseDown += (_, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0 && !this[e.ColumnIndex, e.RowIndex].Selected) CurrentCell = this[e.ColumnIndex, e.RowIndex]; };
        ContextMenuStrip = menu;
    }

    /// <summary>Shows a new result, disposing the previous one and its sorted copy.</summary>
    internal void Show(QueryResult? result)
    {
        sorting?.Cancel();
        var old = (source, Result);
        source = Result = result;
        sortColumn = -1;
        // Mono's RowCount = 0 removes rows one at a time, moving a current cell on the last row up each time: minutes for a large result.
        Rows.Clear();
        Columns.Clear();
        if (result is not null)
        {
            foreach (var (name, index) in result.Columns.Select((name, index) => (name, index)))
            {
                var column = new DataGridViewTextBoxColumn { Name = "c" + index, HeaderText = name, SortMode = DataGridViewColumnSortMode.Programmatic, Width = 120 };
                if (index < result.NumericColumns.Length && result.NumericColumns[index]) column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                Columns.Add(column);
            }
            RowCount = result.Rows.Count;
            // Wide enough for the largest row number (drawn in RowPostPaint) beside the current-row glyph.
            RowHeadersWidth = Math.Max(56, TextRenderer.MeasureText(RowCount.ToString("N0"), Font).Width + 20);
        }
        if (!ReferenceEquals(old.Result, old.source)) old.Result?.Dispose();
        old.source?.Dispose();
    }

    /// <summary>
    /// The first click on a column sorts ascending and the next click on it reverses; disk-backed
    /// rows sort in SQLite off the UI thread.
    /// </summary>
    private async Task SortAsync(int column)
    {
        if (source is null || column < 0 || sorting is not null) return;
        bool descending = column == sortColumn && !sortDescending;
        using var cancellation = new CancellationTokenSource();
        sorting = cancellation;
        var from = source;
        UseWaitCursor = true;
        try
        {
            var sorted = await Task.Run(() => QueryResultSort.Sort(from, column, descending, out _, cancellation.Token));
            if (cancellation.IsCancellationRequested || !ReferenceEquals(from, source)) { sorted.Dispose(); return; }
            if (!ReferenceEquals(Result, source)) Result?.Dispose();
            Result = sorted;
            sortColumn = column;
            sortDescending = descending;
            foreach (DataGridViewColumn each in Columns) each.HeaderCell.SortGlyphDirection = SortOrder.None;
            Columns[column].HeaderCell.SortGlyphDirection = descending ? SortOrder.Descending : SortOrder.Ascending;
            Invalidate();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ShowSortError(ex); }
        finally { sorting = null; UseWaitCursor = false; }
    }

    private void ShowSortError(Exception error)
    {
        if (FindForm() is { } form) Dialogs.ErrorDialog.ShowError(form, "結果を並べ替えできませんでした。", error);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData is (Keys.Control | Keys.C) or (Keys.Control | Keys.Shift | Keys.C))
        {
            CopySelection(keyData.HasFlag(Keys.Shift));
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Copies the rectangle around the selected cells as tab-separated text; cells inside it that
    /// are not selected stay blank. A selection of whole columns always carries their names.
    /// </summary>
    internal void CopySelection(bool headers)
    {
        if (Result is null || SelectedCells.Count == 0) return;
        var cells = SelectedCells.Cast<DataGridViewCell>().ToArray();
        int top = cells.Min(c => c.RowIndex), bottom = cells.Max(c => c.RowIndex), left = cells.Min(c => c.ColumnIndex), right = cells.Max(c => c.ColumnIndex);
        var selected = cells.Select(c => (c.RowIndex, c.ColumnIndex)).ToHashSet();
        headers |= top == 0 && bottom == RowCount - 1 && selected.Count == (bottom + 1) * (right - left + 1);
        Clipboard.SetText(ResultClipboard.Build(Result, top, bottom, left, right, headers, (row, column) => selected.Contains((row, column))));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Show(null);
        base.Dispose(disposing);
    }
}
