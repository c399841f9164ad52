using RedshiftSQLab.Controls;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Dialogs;

/// <summary>Lists the SQL history newest first; OK returns the chosen entry's SQL in SelectedSql.</summary>
internal sealed class HistoryForm : ReferenceForm
{
    private readonly List<SqlHistoryEntry> entries = [];
    private readonly HintTextBox search = new() { Dock = DockStyle.Fill, AccessibleName = "履歴の検索", PlaceholderText = "SQL・接続先・結果で絞り込み" };
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox preview = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "SQL" };
    private readonly ReferenceButton open = new() { Text = "開く", AutoSize = true, MinimumSize = new Size(100, 30), Enabled = false };

    internal string? SelectedSql { get; private set; }

    internal HistoryForm(string path)
    {
        Text = "RedshiftSQLab — SQL履歴"; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Font; ClientSize = new(900, 560); MinimumSize = new(600, 400);
        Exception? error = null;
        try { entries = SqlHistoryStore.Load(path); }
        catch (Exception ex) when (SqlHistoryStore.IsStorageError(ex) || ex is InvalidDataException) { error = ex; }
        var close = new ReferenceButton { Text = "閉じる", AutoSize = true, MinimumSize = new Size(100, 30), DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([close, open]);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(10), ColumnCount = 2, RowCount = 4 };
        layout.ColumnStyles.Add(new(SizeType.AutoSize)); layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Percent, 60)); layout.RowStyles.Add(new(SizeType.Percent, 40)); layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = "検索", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0); layout.Controls.Add(search, 1, 0);
        layout.Controls.Add(grid, 0, 1); layout.SetColumnSpan(grid, 2);
        layout.Controls.Add(preview, 0, 2); layout.SetColumnSpan(preview, 2);
        layout.Controls.Add(buttons, 0, 3); layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        grid.Columns.Add("started", "開始日時"); grid.Columns.Add("connection", "接続先"); grid.Columns.Add("outcome", "結果"); grid.Columns.Add("seconds", "秒"); grid.Columns.Add("sql", "SQL");
        grid.Columns[0].FillWeight = 17; grid.Columns[1].FillWeight = 18; grid.Columns[2].FillWeight = 17; grid.Columns[3].FillWeight = 8; grid.Columns[4].FillWeight = 40;
        grid.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        search.TextChanged += (_, _) => Fill();
        grid.SelectionChanged += (_, _) => ShowSelected();
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenSelected(); };
        // Enter in the grid opens the entry instead of moving to the next row.
        grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; OpenSelected(); } };
        open.Click += (_, _) => OpenSelected();
        AcceptButton = open; CancelButton = close;
        Load += (_, _) => { if (error is not null) ShowError(error, "SQL履歴を読み込めませんでした。"); };
        Fill();
    }

    private SqlHistoryEntry? Selected => grid.CurrentRow?.Tag as SqlHistoryEntry;

    private void Fill()
    {
        grid.Rows.Clear();
        foreach (var entry in entries.Where(e => SqlHistoryStore.Matches(e, search.Text)))
        {
            // The grid shows the SQL on one line; the preview below shows it whole.
            string sql = string.Join(" ", entry.Sql.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            int row = grid.Rows.Add(entry.StartedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"), entry.Connection, entry.Outcome, entry.Seconds.ToString("0.000"), sql.Length > 200 ? sql[..200] + "…" : sql);
            grid.Rows[row].Tag = entry;
        }
        // The newest match is selected after each filter, as Mono raises no selection change here.
        if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[0];
        ShowSelected();
    }

    private void ShowSelected()
    {
        preview.Text = Selected?.Sql.Replace("\r\n", "\n").Replace("\n", "\r\n") ?? "";
        open.Enabled = Selected is not null;
    }

    private void OpenSelected()
    {
        if (Selected is not { } entry) return;
        SelectedSql = entry.Sql;
        DialogResult = DialogResult.OK;
    }
}
