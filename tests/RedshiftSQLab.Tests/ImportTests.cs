/*
 * Runs whole imports through the main window's import dialog against the warehouse and a real
 * bucket. WithImport creates a table, a bucket and a saved S3 profile, then opens and connects the
 * window. Afterwards it always deletes the profile and drops the table. Import fills the dialog's
 * private controls in the order a user would, waiting after each choice for the dialog to finish
 * loading. Controls and state are reached by private field name through reflection, so renaming
 * those fields breaks these tests.
 */
using System.Reflection;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;
using static RedshiftSQLab.Tests.S3Tests;

namespace RedshiftSQLab.Tests;

public class ImportTests
{
    /// <summary>
    /// Opens a fresh connection for each call and returns the first column of the first row, so it
    /// serves both DDL statements and count queries.
    /// </summary>
    internal static object? Sql(string sql)
    {
        using var connection = RedshiftConnectionService.OpenAsync(Ui.Warehouse, Ui.Warehouse.Password).Result;
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    internal static string Csv(string text)
    {
        // A GUID file name keeps concurrent tests from writing the same file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// If the field is missing, GetField returns null and the null-forgiving call fails with a
    /// NullReferenceException instead of a clearer error.
    /// </summary>
    private static T Private<T>(Form form, string name) => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Opens the import dialog on a saved S3 profile, the CSV and public.table, as a user picks them.</summary>
    private static void Import(Form1 window, string profile, string csv, string table, Action<CsvPreviewForm> body) => Ui.Dialog<CsvPreviewForm>(() => Ui.Command(window, "import"), dialog =>
    {
        var profiles = Private<ComboBox>(dialog, "s3Profiles");
        ComboBox schemas = Private<ComboBox>(dialog, "schema"), tables = Private<ComboBox>(dialog, "table");
        // Profiles and tables load in the background, so nothing is selected until the lists are
        // filled and enabled.
        Ui.Until(() => profiles.Items.Count > 0 && tables.Enabled);
        profiles.SelectedItem = profiles.Items.OfType<SavedProfile>().Single(p => p.Name == profile);
        schemas.SelectedItem = "public";
        // Choosing the schema reloads the table list, so the test waits again for the new table to
        // appear.
        Ui.Until(() => tables.Enabled && tables.Items.Contains(table));
        tables.SelectedItem = table;
        var path = Private<TextBox>(dialog, "sourcePath");
        path.Text = csv;
        // OnKeyDown is protected, so reflection raises Enter on the path box the way a keypress
        // would. The next wait expects the column summary and the ready status that follow.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(path, [new KeyEventArgs(Keys.Enter)]);
        Ui.Until(() => tables.Enabled && Private<Label>(dialog, "columnSummary").Text.Length > 0 && Private<Label>(dialog, "status").Text == "準備完了");
        body(dialog);
        dialog.Close();
    });

    private static void WithImport(Action<Form1, string, string, S3Settings> body)
    {
        var s3 = NewBucket();
        // The profile name embeds the table name, so both stay unique to this run.
        string table = "import_" + Guid.NewGuid().ToString("N")[..8], profile = "import-" + table;
        var catalog = new ProfileCatalog(".rss3");
        Sql($"CREATE TABLE public.{table} (id int, note varchar(100))");
        catalog.Save(profile, s3, S3SettingsStore.Save);
        try
        {
            Ui.WithWindow(window =>
            {
                Ui.Connect(window);
                Ui.Until(() => window.Explorer.Schemas.Contains("public"));
                body(window, profile, table, s3);
            });
        }
        finally { catalog.Delete(profile); Sql($"DROP TABLE public.{table}"); }
    }

    [Fact]
    public void ImportsACsvByAppendThenReplaceAndTheRowsReadBack() => WithImport((window, profile, table, s3) =>
    {
        // A quoted comma and a quoted LF inside an otherwise CRLF file check that the data comes
        // back unchanged after upload and COPY.
        string csv = Csv("id,note\r\n1,\"a,b\"\r\n2,\"line1\nline2\"\r\n3,plain\r\n");
        // The first pass appends into the empty table and the second replaces its contents, so
        // reading back three rows rather than six shows the replace removed the first load.
        foreach (var replace in new[] { false, true })
            Import(window, profile, csv, table, dialog =>
            {
                var status = Private<Label>(dialog, "status");
                // Only the first pass runs the connection check, which answers exactly one message
                // box; pending becoming null marks the end of the check.
                if (!replace) Assert.Equal(1, Answering(DialogResult.OK, () => { Find<Button>(dialog, "接続チェック").PerformClick(); Ui.Until(() => Private<object?>(dialog, "pending") is null, 60); }));
                Find<RadioButton>(dialog, replace ? "総入替" : "追記").Checked = true;
                // The wait also ends on the failure status, so a failed import fails the assertion
                // below instead of timing out.
                Answering(DialogResult.Yes, () => { Find<Button>(dialog, "インポート開始").PerformClick(); Ui.Until(() => status.Text.StartsWith("インポート完了") || status.Text == "インポートに失敗しました。", 120); });
                Assert.Equal("インポート完了：3行", status.Text);
            });
        window.ActiveDocument!.Editor.Text = $"SELECT id, note FROM public.{table} ORDER BY id";
        Ui.Command(window, "execute");
        Ui.Until(() => window.ActiveDocument.ResultGrid.Result is not null, 60);
        Assert.Equal(["1|a,b", "2|line1\nline2", "3|plain"], window.ActiveDocument.ResultGrid.Result!.Rows.Select(r => string.Join("|", r)));
        // The connection check leaves an object whose key contains RedshiftSQLab_check_ in the
        // bucket.
        Assert.Contains(ObjectKeys(s3), key => key.Contains("RedshiftSQLab_check_"));
        // Importing records the profile that was used as the selected one.
        Assert.Equal(profile, CsvImportState.Load().Selected);
    });

    [Fact]
    public void ACsvWithAnotherColumnCountIsRefusedBeforeUpload() => WithImport((window, profile, table, s3) =>
    {
        string csv = Csv("id,note,extra\n1,a,b\n");
        Import(window, profile, csv, table, dialog =>
        {
            Assert.Equal("CSV：3列 ／ テーブル：2列（列数が一致していません）", Private<Label>(dialog, "columnSummary").Text);
            Assert.False(Find<Button>(dialog, "インポート開始").Enabled);
        });
        using var snapshot = CsvImportSnapshot.Create(csv, true, default);
        // RunAsync refuses the column mismatch on its own, not just through the dialog, and it
        // does so before uploading anything, as the empty bucket shows.
        Assert.Throws<ArgumentException>(() => CsvImportOperation.RunAsync(Ui.Warehouse, s3, snapshot, "public", table, ["id", "note"], false, false, "", new Progress<string>(), default).GetAwaiter().GetResult());
        Assert.Empty(ObjectKeys(s3));
    });
}
