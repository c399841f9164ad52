using System.Data.Odbc;
using RedshiftSQLab.Services;

// Mono's Windows Forms keeps one X connection for the process, so UI tests never run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RedshiftSQLab.Tests;

/// <summary>Runs window tests on a thread of their own with a Windows Forms message loop.</summary>
internal static class Ui
{
    // Mono's WindowsFormsSynchronizationContext posts through a control of the first UI thread, so
    // awaits on any later UI thread never resume: every test body runs on this one thread.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> work = [];

    static Ui()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var next in work.GetConsumingEnumerable()) next();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void Run(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { failure = ex; }
            finally
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
                done.Set();
            }
        });
        done.Wait();
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    /// <summary>Opens the main window as the program does and runs the body against it.</summary>
    internal static void WithWindow(Action<Form1> body) => Run(() =>
    {
        using var window = new Form1();
        window.Show();
        Pump();
        body(window);
        // Tests leave unsaved text behind; the window is closed without asking.
        foreach (var document in window.Documents) document.Editor.SetSavePoint();
    });

    /// <summary>Processes window messages until the condition holds; fails after the timeout.</summary>
    internal static void Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("条件が満たされませんでした。");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    internal static void Pump(int milliseconds = 50) { var end = DateTime.UtcNow.AddMilliseconds(milliseconds); while (DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(5); } }

    /// <summary>
    /// Runs the trigger, which opens a modal window of type T, and drives that window with the
    /// handler while it is shown. Message boxes opened meanwhile are answered by the answer.
    /// </summary>
    internal static void Dialog<T>(Action trigger, Action<T> handler, Func<T, bool>? which = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        Exception? failure = null;
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which is null || which(f))) is not { } dialog) return;
            timer.Stop();
            try { handler(dialog); }
            catch (Exception ex) { failure = ex; if (!dialog.IsDisposed) dialog.Close(); }
        };
        timer.Start();
        try { trigger(); }
        finally { timer.Dispose(); }
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    /// <summary>Every control of type T under the root, at any depth.</summary>
    internal static IEnumerable<T> All<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => All<Control>(child).Prepend(child)).OfType<T>();

    /// <summary>Runs the trigger and answers the message box it opens.</summary>
    internal static void Answer(Action trigger, DialogResult answer) =>
        Dialog<Form>(trigger, box => box.DialogResult = answer, box => box.GetType().Name == "MessageBoxForm");

    /// <summary>Runs a menu command as a click on its menu item.</summary>
    // Mono's Items.Find does not search drop-down items, so the menus are walked here.
    internal static void Command(Form1 window, string command) => window.MainMenuStrip!.Items.OfType<ToolStripMenuItem>()
        .SelectMany(menu => menu.DropDownItems.OfType<ToolStripMenuItem>()).Single(item => item.Name == command).PerformClick();

    /// <summary>
    /// Connects through the connection dialog with the settings typed into its fields; a refused
    /// connection throws with the text the dialog shows.
    /// </summary>
    internal static void Connect(Form1 window, ConnectionSettings? settings = null) => Dialog<Dialogs.ConnectionForm>(() => Command(window, "connect"), dialog =>
    {
        var typed = settings ?? Warehouse;
        Control Field(string name) => dialog.Controls.Find(name, true).Single();
        Field("driver").Text = typed.Driver;
        Field("endpoint").Text = $"{typed.Host}:{typed.Port}/{typed.Database}";
        Field("user").Text = typed.User;
        Field("password").Text = typed.Password;
        ((CheckBox)Field("iam")).Checked = false;
        ((ComboBox)Field("sslMode")).SelectedItem = typed.SslMode;
        ((Button)Field("connect")).PerformClick();
        Until(() => dialog.DialogResult == DialogResult.OK || Field("connect").Enabled);
        if (dialog.DialogResult != DialogResult.OK) throw new InvalidOperationException(Field("status").Text);
    });

    /// <summary>The stand-in warehouse that .ci/run starts (stubs/start).</summary>
    internal static ConnectionSettings Warehouse => new()
    {
        Host = "127.0.0.1", Port = 5439, Database = "dev", SslMode = "require",
        User = Environment.GetEnvironmentVariable("REDSHIFT_USER") ?? "awsuser",
        Password = Environment.GetEnvironmentVariable("REDSHIFT_PASSWORD") ?? "Redshift-Lab1",
    };
}
