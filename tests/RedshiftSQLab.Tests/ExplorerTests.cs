/*
 * Runs the object explorer against a schema that exists only for one test. WithSchema creates a
 * parent table, a child table with a named primary key and foreign key, a view and a materialized
 * view. It then runs the body in a connected window and drops the schema with CASCADE even when
 * the body fails. Explorer nodes load asynchronously, so Node polls the tree by key, and Listing
 * flattens one schema's folders into a string to compare.
 */
using RedshiftSQLab.Controls;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class ExplorerTests
{
    /// <summary>Runs the body in a connected window beside a schema of its own, which is dropped afterwards.</summary>
    private static void WithSchema(Action<Form1, ObjectExplorer, string> body)
    {
        // Eight hex characters from a fresh GUID keep parallel or repeated runs from sharing a
        // schema.
        string schema = "ex_" + Guid.NewGuid().ToString("N")[..8];
        Sql($"""
            CREATE SCHEMA {schema};
            CREATE TABLE {schema}.parent (id int PRIMARY KEY, name varchar(20));
            CREATE TABLE {schema}.tbl (id int CONSTRAINT tbl_key PRIMARY KEY, parent_id int CONSTRAINT tbl_parent REFERENCES {schema}.parent (id), note varchar(10));
            GRANT SELECT ON {schema}.tbl TO PUBLIC;
            CREATE VIEW {schema}.v AS SELECT id, note FROM {schema}.tbl;
            CREATE MATERIALIZED VIEW {schema}.mv AS SELECT id FROM {schema}.tbl;
            """);
        try { Ui.WithWindow(window => { Ui.Connect(window); body(window, window.Explorer, schema); }); }
        finally { Sql($"DROP SCHEMA {schema} CASCADE"); }
    }

    private static void Sql(string sql)
    {
        // Opens a separate connection of its own, so setup and cleanup work apart from the
        // window's connection.
        using var connection = RedshiftConnectionService.OpenAsync(Ui.Warehouse, Ui.Warehouse.Password).Result;
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static TreeNode Node(TreeView tree, string name)
    {
        TreeNode? node = null;
        // Find with true searches every level of the tree. Polling continues until the lazily
        // loaded node appears.
        Ui.Until(() => (node = tree.Nodes.Find(name, true).FirstOrDefault()) is not null);
        return node!;
    }

    private static string Listing(TreeView tree, string schema) => string.Join(" ", tree.Nodes.Find(schema, false).SelectMany(s => s.Nodes.Cast<TreeNode>())
        .Select(folder => folder.Text + ":" + string.Join(",", folder.Nodes.Cast<TreeNode>().Select(o => o.Text))));

    [Fact]
    public void TreeListsObjectsByKindFiltersAndWritesSelects() => WithSchema((window, explorer, schema) =>
    {
        var tree = Ui.All<TreeView>(explorer).First();
        Node(tree, schema).Expand();
        Ui.Until(() => Listing(tree, schema) == "テーブル (2):parent,tbl ビュー (1):v マテリアライズドビュー (1):mv 外部テーブル (0):");
        // The filter "TB" matches tbl regardless of case, and the folder counts drop to the
        // filtered totals.
        Ui.All<HintTextBox>(explorer).First().Text = "TB";
        Assert.Equal("テーブル (1):tbl ビュー (0): マテリアライズドビュー (0): 外部テーブル (0):", Listing(tree, schema));
        // Node keys join the schema, the folder index and the object name with newlines; tables
        // are folder 0.
        tree.SelectedNode = Node(tree, schema + "\n0\ntbl");
        var items = tree.ContextMenuStrip!.Items;
        items[0].PerformClick();
        items[1].PerformClick();
        var editor = window.ActiveDocument!.Editor;
        // The first menu item writes a quoted SELECT * with LIMIT 100. The second writes a
        // formatted column list, which needs the columns loaded, so the test waits for its closing
        // ";\n".
        Ui.Until(() => editor.Text.EndsWith(";\n"));
        Assert.Equal($"SELECT * FROM \"{schema}\".\"tbl\" LIMIT 100;SELECT\n    id,\n    parent_id,\n    note\nFROM\n    {schema}.tbl;\n", editor.Text);
    });

    [Fact]
    public void TableDetailsShowKeysAndTheNamedPrimaryKeyInDdl() => WithSchema((window, explorer, schema) =>
    {
        var tree = Ui.All<TreeView>(explorer).First();
        Node(tree, schema).Expand();
        tree.SelectedNode = Node(tree, schema + "\n0\ntbl");
        var tabs = Ui.All<TabControl>(explorer).First();
        // Selects the tab with the given title and waits until its status label holds text other
        // than the loading text. It returns the tab's text box if it has one, otherwise the grid
        // rows as space-joined cells on separate lines.
        string Page(string title)
        {
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == title);
            var status = tabs.SelectedTab.Controls.OfType<Label>().Single();
            Ui.Until(() => status.Text is { Length: > 0 } text && text != "読み込み中…");
            return tabs.SelectedTab.Controls.OfType<TextBox>().FirstOrDefault()?.Text
                ?? string.Join("\n", tabs.SelectedTab.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
        }
        // Constraint row: name, kind, column and position. The foreign-key row adds the referenced
        // schema, table and column, and the database.
        Assert.Equal("tbl_key 主キー id 1", Page("制約"));
        Assert.Equal($"tbl_parent parent_id {schema} parent id 1 dev", Page("参照制約"));
        Assert.Contains("CONSTRAINT tbl_key PRIMARY KEY (id)", Page("DDL"));
    });

    [Fact]
    public void CompletionAfterAnAliasOffersTheTablesColumns() => WithSchema((window, explorer, schema) =>
    {
        var editor = window.ActiveDocument!.Editor;
        editor.Text = $"SELECT t. FROM {schema}.tbl t";
        // The caret goes right after "t." at position 9. The alias resolves to tbl, and its
        // columns are offered in alphabetical order.
        editor.SetSelection(9, 9);
        editor.Focus();
        Ui.Command(window, "complete");
        Ui.Until(() => editor.AutoCActive);
        Assert.Equal(["id", "note", "parent_id"], window.Controls.OfType<ListBox>().Single(list => list.Visible).Items.Cast<string>());
        // "FROM schema." offers the schema's objects.
        Ui.Until(() => explorer.Schemas.Contains(schema));
        editor.Text = $"SELECT * FROM {schema}.";
        editor.SetSelection(editor.TextLength, editor.TextLength);
        Ui.Command(window, "complete");
        Ui.Until(() => editor.AutoCActive);
        Assert.Equal(["mv", "parent", "tbl", "v"], window.Controls.OfType<ListBox>().Single(list => list.Visible).Items.Cast<string>());
    });
}
