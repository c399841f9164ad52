using System.Data.Odbc;
using RedshiftSQLab.Services;

// Mono's Windows Forms keeps one X connection for the process, so UI tests never run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RedshiftSQLab.Tests;

/// <summary>Runs window tests on a thread of their own with a Windows Forms message loop.</summary>
internal static class Ui
{
    internal static void Run(Action body)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { body(); }
            catch (Exception ex) { failure = ex; }
            finally
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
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
    internal static void Dialog<T>(Action trigger, Action<T> handler) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        Exception? failure = null;
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is not { } dialog) return;
            timer.Stop();
            try { handler(dialog); }
            catch (Exception ex) { failure = ex; if (!dialog.IsDisposed) dialog.Close(); }
        };
        timer.Start();
        try { trigger(); }
        finally { timer.Dispose(); }
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    /// <summary>Runs a menu command as a click on its menu item.</summary>
    internal static void Command(Form1 window, string command) =>
        ((ToolStripMenuItem)window.MainMenuStrip!.Items.Find(command, true).Single()).PerformClick();

    /// <summary>The stand-in warehouse that .ci/run starts (stubs/start).</summary>
    internal static ConnectionSettings Warehouse => new()
    {
        Host = "127.0.0.1", Port = 5439, Database = "dev", SslMode = "require",
        User = Environment.GetEnvironmentVariable("REDSHIFT_USER") ?? "awsuser",
        Password = Environment.GetEnvironmentVariable("REDSHIFT_PASSWORD") ?? "Redshift-Lab1",
    };
}
