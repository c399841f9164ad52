/*
 * Provides shared S3 helpers and tests the S3 settings dialog, the folder picker and the browser
 * through the UI. NewBucket creates a uniquely named bucket with access-key settings read from the
 * environment, falling back to test values, and uploads each key with its own name as the body.
 * ObjectKeys lists the whole bucket. Field, Find and Click locate and press controls. Answering
 * closes message boxes from a timer while the body runs.
 */
using Amazon.S3.Model;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class S3Tests
{
    /// <summary>Access-key settings for a new bucket of the moto stand-in holding the given keys.</summary>
    internal static S3Settings NewBucket(params string[] keys)
    {
        var settings = new S3Settings
        {
            Bucket = "t" + Guid.NewGuid().ToString("N")[..12], Region = "us-east-1", UseAccessKeys = true,
            AccessKeyId = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID") ?? "test",
            SecretAccessKey = Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY") ?? "test",
        };
        using var client = S3ListingService.CreateClient(settings);
        client.PutBucketAsync(settings.Bucket).GetAwaiter().GetResult();
        // The uploads run concurrently, and the method waits for all of them before returning.
        Task.WaitAll(keys.Select(key => client.PutObjectAsync(new PutObjectRequest { BucketName = settings.Bucket, Key = key, ContentBody = key })).ToArray());
        return settings;
    }

    internal static string[] ObjectKeys(S3Settings settings)
    {
        using var client = S3ListingService.CreateClient(settings);
        // The prefix is cleared so the listing covers the whole bucket.
        return S3ListingService.ReadAsync(client, settings with { Prefix = "" }, null, default).GetAwaiter().GetResult().Items.Select(item => item.Key).ToArray();
    }

    internal static Control Field(Form form, string name) => form.Controls.Find(name, true).Single();
    internal static void Click(Form form, string name) => ((Button)Field(form, name)).PerformClick();
    /// <summary>
    /// An empty text matches the first control of that type; the search goes depth-first with each
    /// parent before its children.
    /// </summary>
    internal static T Find<T>(Form form, string text = "") where T : Control => All(form).OfType<T>().First(c => text.Length == 0 || c.Text == text);
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>Answers every message box opened while the body runs; returns how many were answered.</summary>
    internal static int Answering(DialogResult answer, Action body)
    {
        // Each box is answered once, and the size of the set is the returned count.
        var answered = new HashSet<Form>();
        // A WinForms timer ticks on the UI thread, so it only fires while body lets the message
        // loop run.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Message boxes are recognized by their runtime type name, and setting DialogResult
            // closes the modal box.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible && answered.Add(f)).ToArray()) box.DialogResult = answer;
        };
        timer.Start();
        body();
        return answered.Count;
    }

    private static void Type(Form dialog, S3Settings settings, bool useKeys = true)
    {
        // The fields for both credential modes are always filled; the radio button decides which
        // ones apply.
        foreach (var (name, value) in new[] { ("bucket", settings.Bucket), ("prefix", settings.Prefix), ("region", settings.Region), ("profile", "lab"), ("accessKeyId", settings.AccessKeyId), ("secret", settings.SecretAccessKey) })
            Field(dialog, name).Text = value;
        ((RadioButton)Field(dialog, useKeys ? "useKeys" : "useProfile")).Checked = true;
    }

    [Theory, InlineData(true), InlineData(false)]
    public void SavesAProfileAndReloadsItWithTheSecretOnlyForAccessKeys(bool useKeys)
    {
        var catalog = new ProfileCatalog(".rss3");
        string name = "test-" + Guid.NewGuid().ToString("N")[..8];
        var typed = new S3Settings { Bucket = "rslab-bucket", Prefix = "in/", Region = "ap-northeast-1", AccessKeyId = "AKIAEXAMPLE", SecretAccessKey = "s3cret" };
        try
        {
            Ui.WithWindow(window =>
            {
                Ui.Dialog<S3SettingsForm>(() => Ui.Command(window, "s3"), dialog =>
                {
                    // An invalid bucket name is typed first, so the save must be refused.
                    Type(dialog, typed with { Bucket = "Bad_Bucket" }, useKeys);
                    Field(dialog, "profiles").Text = name;
                    // Validate's message is shown and nothing is written.
                    Assert.Equal(1, Answering(DialogResult.OK, () => { Click(dialog, "save"); Ui.Pump(300); }));
                    Assert.False(File.Exists(catalog.PathFor(name)));
                    Field(dialog, "bucket").Text = typed.Bucket;
                    Click(dialog, "save");
                    dialog.Close();
                });
                // The window hands the saved settings to the next dialog; choosing the profile reloads it over edits.
                Ui.Dialog<S3SettingsForm>(() => Ui.Command(window, "s3"), dialog =>
                {
                    Assert.Equal(typed.Bucket, Field(dialog, "bucket").Text);
                    Type(dialog, new S3Settings { Bucket = "other", AccessKeyId = "x", SecretAccessKey = "y" });
                    var profiles = (ComboBox)Field(dialog, "profiles");
                    profiles.SelectedItem = profiles.Items.OfType<SavedProfile>().Single(p => p.Name == name);
                    // The secret comes back only for access-key profiles; a profile-based one
                    // reloads with an empty secret.
                    Assert.Equal((typed.Bucket, typed.Prefix, useKeys ? "s3cret" : "", useKeys), (Field(dialog, "bucket").Text, Field(dialog, "prefix").Text, Field(dialog, "secret").Text, ((RadioButton)Field(dialog, "useKeys")).Checked));
                    Assert.Equal(typed with { UseAccessKeys = useKeys, Profile = "lab", SecretAccessKey = useKeys ? "s3cret" : "" }, dialog.Settings);
                    dialog.Close();
                });
            });
        }
        finally { catalog.Delete(name); }
    }

    [Fact]
    public void PicksAFolderListsItsFilesAndDeletesOne()
    {
        // Two files and a subfolder sit under in/, and top.csv lies outside it.
        var s3 = NewBucket("in/a.csv", "in/b.csv", "in/sub/c.csv", "top.csv");
        Ui.WithWindow(window => Ui.Dialog<S3SettingsForm>(() => Ui.Command(window, "s3"), dialog =>
        {
            // A wrong region is replaced by the bucket's own once the folder is picked.
            Type(dialog, s3 with { Region = "ap-northeast-1" });
            Ui.Dialog<S3FolderForm>(() => Click(dialog, "pickFolder"), folder =>
            {
                var grid = Find<DataGridView>(folder);
                string Names() => string.Join(" ", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
                Ui.Until(() => folder.Connected && grid.Rows.Count > 0);
                Find<TextBox>(folder).Text = $"s3://{s3.Bucket}/in";
                Find<Button>(folder, "移動").PerformClick();
                // Moving into in lists the subfolder first, then its files, with neither top.csv
                // nor deeper keys.
                Ui.Until(() => Names() == "sub/ a.csv b.csv");
                grid.ClearSelection(); grid.Rows[2].Selected = true;
                // Deleting row 2, b.csv, answers two message boxes, and the list then drops it.
                Assert.Equal(2, Answering(DialogResult.Yes, () => { grid.ContextMenuStrip!.Items[0].PerformClick(); Ui.Until(() => Names() == "sub/ a.csv"); }));
                Find<Button>(folder, "このフォルダーを選択").PerformClick();
            });
            // Choosing the folder fills in the bucket and prefix, and the bucket's real region
            // replaces the wrong one.
            Assert.Equal((s3.Bucket, "in/", "us-east-1"), (Field(dialog, "bucket").Text, Field(dialog, "prefix").Text, Field(dialog, "region").Text));
            Ui.Dialog<S3BrowserForm>(() => Click(dialog, "browse"), browser =>
            {
                var grid = Find<DataGridView>(browser);
                Answering(DialogResult.OK, () => { Find<Button>(browser, "先頭から更新").PerformClick(); Ui.Until(() => grid.Rows.Count == 2); });
                // The browser lists every key under in/, including the one in the subfolder.
                Assert.Equal(["in/a.csv", "in/sub/c.csv"], grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
                browser.Close();
            });
            dialog.Close();
        }));
        // Only b.csv was removed from the bucket.
        Assert.Equal(["in/a.csv", "in/sub/c.csv", "top.csv"], ObjectKeys(s3));
    }
}
