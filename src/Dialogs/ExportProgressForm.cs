/*
 * Progress window for an export: the exporter calls Report with row counts, and every cancel
 * request, whether from the button, Esc or closing the window, goes to the requestCancel callback.
 */
using RedshiftSQLab.Controls;
using System.Drawing;

namespace RedshiftSQLab.Dialogs;

internal sealed class ExportProgressForm : ReferenceForm
{
    private readonly Label status;
    private readonly ProgressBar bar;
    private readonly ReferenceButton cancel;

    internal ExportProgressForm(string format, Action requestCancel)
    {
        status = new() { AutoSize = true, Dock = DockStyle.Top };
        bar = new() { Dock = DockStyle.Top, Maximum = 1000, Height = 20 };
        cancel = new() { Text = "中止", AutoSize = true, MinimumSize = new Size(100,30) };
        Text = format + "出力"; StartPosition = FormStartPosition.CenterParent; ClientSize = new(460,135); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), ColumnCount=1, RowCount=3 };
        layout.ColumnStyles.Add(new(SizeType.Percent,100));
        layout.Controls.Add(status,0,0); layout.Controls.Add(bar,0,1); layout.Controls.Add(cancel,0,2);
        cancel.Anchor = AnchorStyles.Right; Controls.Add(layout);
        cancel.Click += (_,_)=>{ requestCancel(); cancel.Enabled=false; status.Text="中止しています…"; };
        // Closing never proceeds from this handler; each attempt becomes a cancel request instead.
        FormClosing += (_, e) =>
        {
            e.Cancel = true;
            requestCancel();
            cancel.Enabled = false;
            status.Text = "中止しています…";
        };
        CancelButton = cancel;
        status.Text = "出力を準備しています…";
    }

    internal void Report(long written, long total, string phase)
    {
        // Once cancelling has begun, the disabled button freezes the display so that later reports
        // don't overwrite the cancelling message.
        if (IsDisposed || !cancel.Enabled) return;
        status.Text = $"{phase}：{written:N0} / {total:N0} 行";
        // Maps progress onto 0–1000, so 250 of 1,000 rows gives 250; a zero total shows a full
        // bar, and the clamp covers written exceeding total.
        bar.Value = total == 0 ? 1000 : (int)Math.Clamp(written * 1000d / total, 0, 1000);
    }
}
