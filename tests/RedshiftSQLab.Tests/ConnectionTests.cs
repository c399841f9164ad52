/*
 * Runs against the live warehouse in Ui.Warehouse. It checks connecting and disconnecting through
 * the window's title, and that a wrong password leaves no connection and shows a message without
 * the word password.
 */
using System.Data;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class ConnectionTests
{
    [Fact]
    public void ConnectsWithTypedSettingsAndDisconnects() => Ui.WithWindow(window =>
    {
        Ui.Connect(window);
        Assert.Equal(ConnectionState.Open, window.Connection!.State);
        Assert.Contains($"{Ui.Warehouse.User}@127.0.0.1:5439/dev", window.Text);
        Ui.Command(window, "disconnect");
        Assert.Null(window.Connection);
        Assert.Equal("RedshiftSQLab", window.Text);
    });

    [Fact]
    public void AWrongPasswordIsRefusedWithSafeErrorsText()
    {
        var wrong = Ui.Warehouse with { Password = "wrong-password" };
        // The service's own exception is captured first, so the window's message can be compared
        // with SafeError of the same failure.
        var refused = Assert.ThrowsAny<Exception>(() => RedshiftConnectionService.OpenAsync(wrong, wrong.Password).GetAwaiter().GetResult());
        Ui.WithWindow(window =>
        {
            var shown = Assert.ThrowsAny<Exception>(() => Ui.Connect(window, wrong));
            Assert.Contains(RedshiftConnectionService.SafeError(refused), shown.Message);
            // Only the text before the first stack-frame marker is searched, so method names in
            // the trace cannot trip the check.
            Assert.DoesNotContain("password", shown.Message.Split(["   at "], StringSplitOptions.None)[0], StringComparison.OrdinalIgnoreCase);
            Assert.Null(window.Connection);
        });
    }
}
