using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Controls;

/// <summary>An object of the explorer tree; Kind numbers as SqlSourceKind does.</summary>
internal sealed record DatabaseObject(string Schema, string Name, int Kind, string? Remarks);

/// <summary>
/// Tabs with the selected object's details, or a schema's object list; a tab reads its catalog
/// queries only when it is shown, once per selection.
/// </summary>
internal sealed class ObjectDetailsView : UserControl
{
    internal static readonly string[] KindNames = ["テーブル", "ビュー", "マテリアライズドビュー", "外部テーブル"];
    private static readonly string[] Titles = ["列", "プロパティ", "統計", "キー", "制約", "参照制約", "権限", "DDL"];
    private readonly Func<MetadataRequest, Task<QueryResult>> readMetadata;
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill, AccessibleName = "オブジェクトの詳細" };
    private readonly DataGridView[] grids = new DataGridView[Titles.Length - 1];
    private readonly Label[] statuses = new Label[Titles.Length];
    private readonly bool[] loaded = new bool[Titles.Length];
    private readonly TextBox ddl = new() { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f), AccessibleName = "DDL" };
    private readonly ReferenceButton insertDdl = new() { Text = "DDLをエディタに挿入", Accent = "primary", Dock = DockStyle.Bottom, Height = 30, Enabled = false };
    private string? schema;
    private DatabaseObject? item;
    private int request;

    internal event Action<string>? InsertSql;
    internal string Database { get; set; } = "";

    internal ObjectDetailsView(Func<MetadataRequest, Task<QueryResult>> readMetadata)
    {
        this.readMetadata = readMetadata;
        for (int page = 0; page < Titles.Length; page++)
        {
            var tab = new TabPage(Titles[page]);
            var status = statuses[page] = new Label { Dock = DockStyle.Bottom, AutoSize = false, Padding = new Padding(2) };
            // The status line wraps, so its height follows the text at the panel's width.
            EventHandler fit = (_, _) => status.Height = TextRenderer.MeasureText(status.Text, status.Font, new Size(Math.Max(1, status.Width - 4), 0), TextFormatFlags.WordBreak).Height + 6;
            status.TextChanged += fit;
            status.SizeChanged += fit;
            if (page < grids.Length)
            {
                grids[page] = new DataGridView
                {
                    Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                    RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, AccessibleName = Titles[page],
                };
                tab.Controls.Add(grids[page]);
            }
            else tab.Controls.AddRange([ddl, insertDdl]);
            tab.Controls.Add(statuses[page]);
            tabs.TabPages.Add(tab);
        }
        // The box shows CRLF line ends; the editor keeps LF.
        insertDdl.Click += (_, _) => InsertSql?.Invoke(ddl.Text.Replace("\r\n", "\n"));
        ReferenceTheme.Tabs(tabs, "#315ca8", "#e6ecf5");
        tabs.SelectedIndexChanged += (_, _) => _ = LoadPageAsync();
        Controls.Add(tabs);
        ShowDetails(null, null);
    }

    /// <summary>Shows an object's details, a schema's object list when item is null, or nothing.</summary>
    internal void ShowDetails(string? schema, DatabaseObject? item)
    {
        if (schema is not null && schema == this.schema && Equals(item, this.item)) return;
        (this.schema, this.item) = (schema, item);
        request++;
        Array.Clear(loaded, 0, loaded.Length);
        foreach (var grid in grids) { grid.Rows.Clear(); grid.Columns.Clear(); }
        for (int page = 0; page < Titles.Length; page++)
            statuses[page].Text = schema is null ? "オブジェクトを選択してください。" : item is null && page != 1 ? "スキーマの一覧は「プロパティ」に表示します。" : "";
        ddl.Text = "";
        insertDdl.Enabled = false;
        _ = LoadPageAsync();
    }

    private async Task LoadPageAsync()
    {
        int page = tabs.SelectedIndex, current = request;
        if (page < 0 || loaded[page] || schema is not { } shownSchema || item is null && page != 1) return;
        loaded[page] = true;
        statuses[page].Text = "読み込み中…";
        try
        {
            if (item is { } shown && page == Titles.Length - 1)
            {
                var text = await DdlAsync(shown);
                if (current != request) return;
                ddl.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
                (insertDdl.Enabled, statuses[page].Text) = (true, $"{text.TrimEnd().Split('\n').Length:N0} 行");
                return;
            }
            var (headers, rows, status) = item is null ? await SchemaObjectsAsync(shownSchema) : await PageAsync(page, item);
            if (current != request) return;
            Fill(grids[page], headers, rows);
            statuses[page].Text = status;
        }
        catch (Exception ex)
        {
            if (current != request) return;
            loaded[page] = false;
            // Refusals of the first-commit rules explain themselves; a failed query gets the full error.
            bool refusal = ex is InvalidDataException or ArgumentException;
            statuses[page].Text = refusal ? ex.Message : $"{Titles[page]}を取得できませんでした。";
            if (!refusal) ErrorDialog.ShowError(FindForm(), $"{Titles[page]}を取得できませんでした。", ex);
        }
    }

    private async Task<(string[] Headers, IEnumerable<object?[]> Rows, string Status)> PageAsync(int page, DatabaseObject item)
    {
        string s = item.Schema, t = item.Name;
        switch (page)
        {
            case 0:
                var columns = await readMetadata(MetadataQueries.Columns(s, t));
                return (["列名", "データ型", "長さ", "精度", "位取り", "NULL許可", "既定値", "コメント"],
                    columns.Rows.Select(r => new object?[] { r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[8] }), Count(columns));
            case 1:
                var properties = await readMetadata(MetadataQueries.Properties(Database, s, t));
                var row = properties.Rows.FirstOrDefault(r => MetadataQueries.Value(properties, r, "table_name") == t) ?? throw new InvalidDataException("プロパティを取得できませんでした。");
                return (["項目", "値"], new[] { new object?[] { "種類", KindNames[MetadataQueries.ObjectKind(properties, row)] } }
                    .Concat(MetadataQueries.PropertyFields.Select(f => new object?[] { f.Label, MetadataQueries.Value(properties, row, f.Column) })), "");
            case 2:
                var statistics = await readMetadata(MetadataQueries.Statistics(s, t));
                if (statistics.Rows.Count == 0) return (["項目", "値"], [], "統計情報はありません（テーブルのみ）。");
                return (["項目", "値"], MetadataQueries.StatisticFields.Select(f => new object?[] { f.Label, MetadataQueries.Value(statistics, statistics.Rows[0], f.Column) }), "");
            case 3:
                var keys = TableDefinition.KeyColumns(await readMetadata(TableDefinition.Keys(s, t)));
                return (["列名", "エンコード", "分散キー", "ソート順", "ソート種別"],
                    keys.Select(k => new object?[] { k.Column, k.Encoding, k.DistKey ? "はい" : "いいえ", k.SortOrder, TableDefinition.SortKind(k, keys) }), $"{keys.Length:N0} 列");
            case 4:
                QueryResult primary = await readMetadata(RelationDetails.PrimaryKeys(s, t)), unique = await readMetadata(RelationDetails.UniqueKeys(s, t));
                var both = primary with { Rows = [.. primary.Rows, .. unique.Rows], Truncated = primary.Truncated || unique.Truncated };
                return (["制約名", "種類", "列名", "順序"], RelationDetails.Map(primary, "制約").Concat(RelationDetails.Map(unique, "一意制約")), RelationDetails.Status(both, "制約"));
            case 5:
                var foreign = await readMetadata(RelationDetails.ForeignKeys(s, t));
                return (["制約名", "列名", "参照先スキーマ", "参照先テーブル", "参照先列", "順序", "参照先データベース"], RelationDetails.Map(foreign, "参照制約"), RelationDetails.Status(foreign, "参照制約"));
            default:
                var grants = await readMetadata(RelationDetails.Privileges(s, t));
                return (["付与先", "付与先の種類", "権限", "再付与可"], RelationDetails.Map(grants, "権限"), RelationDetails.Status(grants, "権限"));
        }
    }

    /// <summary>
    /// Every object of a schema with its properties, read in the batches PropertyBatches splits the
    /// names into.
    /// </summary>
    private async Task<(string[], IEnumerable<object?[]>, string)> SchemaObjectsAsync(string schema)
    {
        var all = await readMetadata(MetadataQueries.AllObjects(schema));
        var rows = new List<object?[]>();
        bool truncated = all.Truncated;
        foreach (var batch in MetadataQueries.PropertyBatches(Database, schema, all.Rows.Select(r => r[0]).OfType<string>()))
        {
            var result = await readMetadata(batch);
            truncated |= result.Truncated;
            rows.AddRange(result.Rows.Select(r => new object?[] { MetadataQueries.Value(result, r, "table_name"), KindNames[MetadataQueries.ObjectKind(result, r)] }
                .Concat(MetadataQueries.PropertyFields.Select(f => MetadataQueries.Value(result, r, f.Column))).ToArray()));
        }
        return (["名前", "種類", .. MetadataQueries.PropertyFields.Select(f => f.Label)], rows, $"{rows.Count:N0} 件{(truncated ? "（取得上限あり）" : "")}");
    }

    /// <summary>
    /// The server's definition completed into a creation script: a late-binding view keeps WITH NO
    /// SCHEMA BINDING, and a table's primary key gets its server name.
    /// </summary>
    private async Task<string> DdlAsync(DatabaseObject item)
    {
        string s = item.Schema, t = item.Name;
        var definition = TableDefinition.DdlText(await readMetadata(TableDefinition.Ddl(s, t, item.Kind)));
        bool lateBinding = item.Kind == SqlSourceKind.View && (await readMetadata(TableDefinition.LateBinding(s, t))).Rows.Count > 0;
        // A view's bare SELECT is wrapped with its column list, which only SHOW COLUMNS gives in order.
        var columns = item.Kind == SqlSourceKind.Table ? null : await readMetadata(MetadataQueries.ShowColumns(s, t));
        var primaryNames = item.Kind == SqlSourceKind.Table ? RelationDetails.Map(await readMetadata(RelationDetails.PrimaryKeys(s, t)), "制約").Select(r => (string)r[0]!) : [];
        return DdlBuilder.Build(definition, s, t, item.Kind, columns, lateBinding, primaryNames);
    }

    private static string Count(QueryResult result) => $"{result.Rows.Count:N0} 行{(result.Truncated ? "（取得上限あり）" : "")}";

    private static void Fill(DataGridView grid, string[] headers, IEnumerable<object?[]> rows)
    {
        grid.Rows.Clear();
        grid.Columns.Clear();
        foreach (var header in headers) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var row in rows) grid.Rows.Add(row);
        grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
    }
}
