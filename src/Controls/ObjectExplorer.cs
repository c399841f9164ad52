using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Controls;

/// <summary>
/// The connected database's schemas and objects in a filterable tree above the selection's details;
/// it also gives the editors the names it has loaded for completion.
/// </summary>
internal sealed class ObjectExplorer : UserControl
{
    private readonly Func<MetadataRequest, Task<QueryResult>> readMetadata;
    private readonly HintTextBox filter = new() { Dock = DockStyle.Top, PlaceholderText = "名前で絞り込み", AccessibleName = "オブジェクトの絞り込み" };
    private readonly TreeView tree = new() { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true, AccessibleName = "オブジェクト一覧" };
    private readonly SplitContainer split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    private readonly ObjectDetailsView details;
    // Node names (schema, schema\nkind) that the user expanded, kept across rebuilds of the tree.
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
    private string[] schemas = [];
    // Loads are kept as tasks so concurrent requests share one query; Clear replaces the maps, so a
    // late result of a closed connection lands in a map no longer used.
    private Dictionary<string, Task<DatabaseObject[]>> objectLoads = new(StringComparer.Ordinal);
    private Dictionary<(string? Schema, string Table), Task<string[]>> columnLoads = [];
    private int generation;
    private bool rebuilding;

    internal event Action<string>? InsertSql;
    internal IEnumerable<string> Schemas => schemas;
    internal string? SelectedSchema => Root(tree.SelectedNode)?.Tag as string;
    /// <summary>Words SelectColumns quotes; null uses the built-in list.</summary>
    internal IEnumerable<string>? ReservedWords { get; set; }

    internal ObjectExplorer(Func<MetadataRequest, Task<QueryResult>> readMetadata)
    {
        this.readMetadata = readMetadata;
        details = new ObjectDetailsView(readMetadata) { Dock = DockStyle.Fill };
        details.InsertSql += sql => InsertSql?.Invoke(sql);
        var menu = new ContextMenuStrip();
        var sample = menu.Items.Add("SELECT文を挿入（100行）", null, (_, _) => { if (tree.SelectedNode?.Tag is DatabaseObject item) InsertSql?.Invoke(MetadataQueries.SelectSample(item.Schema, item.Name)); });
        var columns = menu.Items.Add("列を列挙したSELECT文を挿入", null, async (_, _) => { if (tree.SelectedNode?.Tag is DatabaseObject item) await InsertSelectColumnsAsync(item); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("最新の情報に更新", null, (_, _) => { if (details.Database.Length > 0) _ = LoadAsync(details.Database); });
        menu.Opening += (_, _) => sample.Enabled = columns.Enabled = tree.SelectedNode?.Tag is DatabaseObject;
        tree.ContextMenuStrip = menu;
        // A right click selects the node before the menu opens, so the menu acts on the node under the cursor.
        tree.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right && tree.GetNodeAt(e.Location) is { } node) tree.SelectedNode = node; };
        tree.AfterSelect += (_, e) => { if (!rebuilding) details.ShowDetails(SelectedSchema, e.Node?.Tag as DatabaseObject); };
        tree.BeforeExpand += async (_, e) =>
        {
            if (e.Node.Tag is not string schema || objectLoads.ContainsKey(schema)) return;
            int current = generation;
            try { await LoadObjectsAsync(schema); }
            catch (Exception ex) when (current == generation)
            {
                expanded.Remove(schema);
                Rebuild();
                ErrorDialog.ShowError(FindForm(), $"スキーマ {schema} のオブジェクト一覧を取得できませんでした。", ex);
            }
        };
        tree.AfterExpand += (_, e) => { if (!rebuilding) expanded.Add(e.Node.Name); };
        tree.AfterCollapse += (_, e) => { if (!rebuilding) expanded.Remove(e.Node.Name); };
        filter.TextChanged += (_, _) => Rebuild();
        split.Panel1.Controls.Add(tree);
        split.Panel1.Controls.Add(filter);
        split.Panel2.Controls.Add(details);
        Controls.Add(split);
        Load += (_, _) => split.SplitterDistance = split.Height * 45 / 100;
    }

    /// <summary>Lists the database's schemas; their objects load when a schema is expanded.</summary>
    internal async Task LoadAsync(string database)
    {
        Clear();
        details.Database = database;
        int current = generation;
        try
        {
            var result = await readMetadata(MetadataQueries.Schemas());
            if (current != generation) return;
            schemas = result.Rows.Select(row => row[0]).OfType<string>().ToArray();
            Rebuild();
        }
        catch (Exception ex) when (current == generation) { ErrorDialog.ShowError(FindForm(), "スキーマ一覧を取得できませんでした。", ex); }
    }

    internal void Clear()
    {
        generation++;
        schemas = [];
        objectLoads = new(StringComparer.Ordinal);
        columnLoads = [];
        expanded.Clear();
        details.Database = "";
        Rebuild();
    }

    /// <summary>
    /// Loads a schema's objects once and shows them; a failed load is forgotten so the next request
    /// retries.
    /// </summary>
    private async Task LoadObjectsAsync(string schema)
    {
        var loads = objectLoads;
        if (loads.TryGetValue(schema, out var load)) { await load; return; }
        loads[schema] = load = ReadObjectsAsync(schema);
        try { await load; }
        catch { if (loads.TryGetValue(schema, out var same) && same == load) loads.Remove(schema); throw; }
        if (loads == objectLoads) Rebuild();
    }

    private async Task<DatabaseObject[]> ReadObjectsAsync(string schema)
    {
        var results = new QueryResult[4];
        for (int kind = 0; kind < results.Length; kind++) results[kind] = await readMetadata(MetadataQueries.Objects(schema, kind));
        // Materialized views are also listed among tables or views, so they are taken out there.
        return [.. results.SelectMany((result, kind) => (kind is SqlSourceKind.Table or SqlSourceKind.View ? MetadataQueries.ExcludeMaterializedViews(result, results[SqlSourceKind.MaterializedView]) : result.Rows)
            .Where(row => row[0] is not null).Select(row => new DatabaseObject(schema, row[0], kind, row.Length > 1 ? row[1] : null)))];
    }

    /// <summary>
    /// Rebuilds the tree from the loaded names: a schema matching the filter shows all its objects,
    /// otherwise only matching objects; a schema not yet loaded stays listed.
    /// </summary>
    private void Rebuild()
    {
        rebuilding = true;
        var selected = tree.SelectedNode?.Name;
        string text = filter.Text.Trim();
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            foreach (var schema in schemas)
            {
                bool all = MetadataQueries.Matches(schema, text);
                var objects = objectLoads.TryGetValue(schema, out var load) && load.Status == TaskStatus.RanToCompletion
                    ? load.Result.Where(o => all || MetadataQueries.Matches(o.Name, text)).ToArray() : null;
                if (!all && objects is { Length: 0 }) continue;
                var node = tree.Nodes.Add(schema, schema);
                node.Tag = schema;
                // The placeholder gives an unloaded schema its expand button; the filter does not load it.
                if (objects is null) { node.Nodes.Add("読み込み中…"); if (expanded.Contains(schema)) node.Expand(); continue; }
                for (int kind = 0; kind < ObjectDetailsView.KindNames.Length; kind++)
                {
                    var ofKind = objects.Where(o => o.Kind == kind).ToArray();
                    var folder = node.Nodes.Add(schema + "\n" + kind, $"{ObjectDetailsView.KindNames[kind]} ({ofKind.Length:N0})");
                    foreach (var item in ofKind) folder.Nodes.Add(new TreeNode(item.Name) { Name = folder.Name + "\n" + item.Name, Tag = item, ToolTipText = item.Remarks ?? "" });
                    if (expanded.Contains(folder.Name) || text.Length > 0 && ofKind.Length > 0) folder.Expand();
                }
                if (expanded.Contains(schema) || text.Length > 0) node.Expand();
            }
            tree.SelectedNode = selected is null ? null : tree.Nodes.Find(selected, true).FirstOrDefault();
        }
        finally
        {
            tree.EndUpdate();
            rebuilding = false;
        }
        details.ShowDetails(SelectedSchema, tree.SelectedNode?.Tag as DatabaseObject);
    }

    private static TreeNode? Root(TreeNode? node)
    {
        while (node?.Parent is not null) node = node.Parent;
        return node;
    }

    private async Task InsertSelectColumnsAsync(DatabaseObject item)
    {
        try { InsertSql?.Invoke(MetadataQueries.SelectColumns(item.Schema, item.Name, await readMetadata(MetadataQueries.ShowColumns(item.Schema, item.Name)), ReservedWords)); }
        catch (Exception ex) { ErrorDialog.ShowError(FindForm(), "列を列挙したSELECT文を作成できませんでした。", ex); }
    }

    /// <summary>Schemas, objects of loaded schemas and loaded columns; a bare table's columns have no schema.</summary>
    internal IEnumerable<SqlCompletionItem> CompletionItems()
    {
        var objects = objectLoads.Values.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result);
        var columns = columnLoads.Where(pair => pair.Value.Status == TaskStatus.RanToCompletion)
            .SelectMany(pair => pair.Value.Result.Select(name => Item("列", name, pair.Key.Schema, pair.Key.Table)));
        return [.. schemas.Select(name => Item("スキーマ", name, null, null)), .. objects.Select(o => Item("オブジェクト", o.Name, o.Schema, null)), .. columns];
    }

    private static SqlCompletionItem Item(string kind, string name, string? schema, string? table) => new(kind, name, null, schema, table, name, MetadataQueries.MinimalIdentifier(name));

    /// <summary>
    /// Before a qualified completion: loads the columns of the relation that "alias." or
    /// "schema.table." names, or the objects of a schema that "schema." names. Failures only leave
    /// names out, since this runs while the user types.
    /// </summary>
    internal async Task PrepareCompletionsAsync(string sql, int prefixStart)
    {
        if (details.Database.Length == 0) return;
        try
        {
            if (QualifiedCompletions.Reference(sql, prefixStart, CompletionItems()) is { } reference)
            {
                var loads = columnLoads;
                var key = ((string?)reference.Schema, reference.Table);
                if (!loads.TryGetValue(key, out var load)) loads[key] = load = ReadColumnsAsync(reference.Schema, reference.Table);
                try { await load; }
                catch { if (loads.TryGetValue(key, out var same) && same == load) loads.Remove(key); throw; }
            }
            else if (SqlTokens.Read(sql[..prefixStart]) is { Count: >= 2 } before && before[^1].Text == "." && schemas.Contains(before[^2].Name))
                await LoadObjectsAsync(before[^2].Name);
        }
        catch (Exception) { }
    }

    /// <summary>A table named without a schema is the one the search path makes visible.</summary>
    private async Task<string[]> ReadColumnsAsync(string? schema, string table)
    {
        schema ??= (await readMetadata(MetadataQueries.VisibleSchema(table))).Rows.FirstOrDefault()?[0];
        if (schema is null) return [];
        var result = await readMetadata(MetadataQueries.Columns(schema, table));
        return [.. result.Rows.Select(row => row[0]).OfType<string>()];
    }
}
