/*
 * Builds a fixed-size about dialog that stacks a title, the assembly version, a description, a
 * homepage link and a close button in one column. The caller supplies the action the link runs, so
 * the dialog itself opens nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RedshiftSQLab.Controls;

namespace RedshiftSQLab.Dialogs
{
    internal sealed class AboutForm : ReferenceForm
    {
        internal AboutForm(Action homepage)
        {
            Text = "バージョン";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(25, 22, 25, 20)
            };
            // Percent rows share the padded height by weight. These sum to 190, so the title row
            // gets 50/190, about 26 percent.
            foreach (float weight in new float[] { 50, 30, 35, 35, 40 })
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, weight));

            layout.Controls.Add(new Label
            {
                Text = "RedshiftSQLab",
                Font = new Font(Font.FontFamily, 18, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            }, 0, 0);
            layout.Controls.Add(new Label
            {
                Text = $"バージョン {GetType().Assembly.GetName().Version?.ToString(3)}",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            }, 0, 1);
            layout.Controls.Add(new Label
            {
                Text = "Amazon Redshift 専用 SQL エディタ",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            }, 0, 2);

            var link = new LinkLabel
            {
                Text = "作者のHPへ（https://author.example）",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Each click calls the caller's action again.
            link.LinkClicked += (_, _) => homepage();
            layout.Controls.Add(link, 0, 3);

            // Anchor None centres the button in its cell instead of stretching it. Clicking it
            // closes a modal dialog with OK.
            var close = new ReferenceButton
            {
                Text = "閉じる",
                Size = new Size(100, 32),
                Anchor = AnchorStyles.None,
                DialogResult = DialogResult.OK
            };
            layout.Controls.Add(close, 0, 4);

            // Escape also presses this button, so it too returns OK.
            CancelButton = close;
            Controls.Add(layout);
        }
    }
}
