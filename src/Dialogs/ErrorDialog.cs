/*
 * Presents an exception in a modal dialog: the caller's context text sits above a read-only,
 * scrollable box holding the text ErrorDetails.Format produces, with a close button below.
 * ShowError creates, shows and disposes the dialog, and turns off the owner's wait cursor while it
 * is open.
 */
using System.Windows.Forms;
using RedshiftSQLab.Controls;
using RedshiftSQLab.Services;
using System.Drawing;
namespace RedshiftSQLab.Dialogs;

internal sealed class ErrorDialog : ReferenceForm
{
    private ErrorDialog(string context, Exception error)
    {
        Text = "エラー詳細"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(800, 450); MinimumSize = new Size(500, 300); MinimizeBox = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var explanation = new Label { Text = context, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0,0,0,10) };
        // Capping the width lets the AutoSize label wrap long context text rather than widen the
        // form; 100 pixels is the floor.
        layout.SizeChanged += (_, _) => explanation.MaximumSize = new Size(Math.Max(100, layout.ClientSize.Width - layout.Padding.Horizontal), 0);
        layout.Controls.Add(explanation, 0, 0);
        var details = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = ErrorDetails.Format(error) };
        details.KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.A) { details.SelectAll(); e.SuppressKeyPress = true; } };
        layout.Controls.Add(details, 0, 1);
        ReferenceButton close = new() { Text = "閉じる", AutoSize = true, MinimumSize = new Size(100,30), DialogResult = DialogResult.OK };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(close); buttons.Controls.Add(new Label { Text = "Ctrl+A：すべて選択　Ctrl+C：コピー", AutoSize = true, Margin = new Padding(3, 10, 12, 3) });
        layout.Controls.Add(buttons, 0, 2);
        // Close is both the accept and the cancel button, so Enter and Esc both dismiss the
        // dialog; on show the caret sits at the start with nothing selected.
        Controls.Add(layout); AcceptButton = CancelButton = close; Shown += (_, _) => { details.Focus(); details.Select(0,0); };
    }

    internal static void ShowError(IWin32Window owner, string context, Exception error)
    {
        var ownerControl = owner as Control;
        // Only a Control owner has a wait cursor to suspend; its previous state is kept for the
        // finally block.
        var waitCursor = ownerControl?.UseWaitCursor == true;
        if (ownerControl != null)
            ownerControl.UseWaitCursor = false;
        try
        {
            using var dialog = new ErrorDialog(context, error);
            dialog.ShowDialog(owner);
        }
        finally
        {
            // Skips restoring if the owner was disposed while the dialog was open.
            if (ownerControl != null && !ownerControl.IsDisposed)
                ownerControl.UseWaitCursor = waitCursor;
        }
    }
}
