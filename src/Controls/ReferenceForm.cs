/*
 * Base form that gives each derived form a shared font, background colour and application icon,
 * and applies the reference theme on load. It also offers helpers for 16-pixel command icons,
 * error dialogs and information boxes, and it owns one CommandIcons instance for its lifetime.
 */
using System.Drawing;
using System.Windows.Forms;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Controls;

internal class ReferenceForm : Form
{
    /// <summary>
    /// This icon set is owned by the form and disposed only after the base form has released its
    /// controls.
    /// </summary>
    private readonly CommandIcons icons = new();

    protected ReferenceForm()
    {
        Font = new Font("Yu Gothic UI", 9f);
        BackColor = ReferenceTheme.C("#f3f3f3");
        Icon = icons.ApplicationIcon;
    }

    protected Image ButtonIcon(string command) => icons.Get(command, 16);
    protected void ShowError(Exception error, string context = "処理を完了できませんでした。")
    {
        ErrorDialog.ShowError(this, context, error);
    }

    protected void ShowNotice(string message)
    {
        if (string.IsNullOrWhiteSpace(message) || IsDisposed) return;
        // The wait cursor is cleared while the modal box is open, then restored unless the form
        // was disposed during the dialog.
        bool busy = UseWaitCursor;
        UseWaitCursor = false;
        try { MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        finally { if (!IsDisposed) UseWaitCursor = busy; }
    }

    protected override void OnLoad(EventArgs e)
    {
        // The theme is applied before base.OnLoad, so Load handlers already see themed controls.
        ReferenceTheme.Apply(this);
        base.OnLoad(e);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) icons.Dispose();
    }
}
