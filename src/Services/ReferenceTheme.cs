/*
 * Applies a fixed light colour scheme to a WinForms control tree and keeps it in step with control
 * state. Apply walks the tree recursively, sets colours by control type, hands grids to Grid and
 * tool strips to a custom renderer, and wires state-change handlers that recolour inputs and
 * enable or disable the label beside each input. Tabs owner-draws tab headers with an optional
 * close glyph, and TabCloseBounds supplies that glyph's rectangle, so hit-testing can use the same
 * bounds. When high contrast is on, most colouring is skipped so the system colours stay.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RedshiftSQLab.Services;

/// <summary>表示だけに適用する配色テーマ。送信される SQL は変更しない。</summary>
internal static class ReferenceTheme
{
    /// <summary>
    /// Parses an HTML colour string such as "#f3f3f3" into a Color.
    /// </summary>
    internal static Color C(string value) => ColorTranslator.FromHtml(value);

    /// <summary>
    /// Call on the top control of a tree. A high-contrast return here skips the whole subtree,
    /// because recursion only happens further down.
    /// </summary>
    internal static void Apply(Control root)
    {
        if (SystemInformation.HighContrast) return;
        if (root is not ScintillaNET.Scintilla) root.ForeColor = C("#233c61");
        if (root is Form or GroupBox or TableLayoutPanel or FlowLayoutPanel or SplitContainer) root.BackColor = C("#f3f3f3");
        // Mono rebuilds a TextBox's window when its border changes after the handle exists and leaves
        // the old scroll bars' windows behind, unpainted over the first line; with the bars off
        // meanwhile none are left.
        if (root is TextBox textBox) { var bars = textBox.ScrollBars; textBox.ScrollBars = ScrollBars.None; textBox.BorderStyle = BorderStyle.FixedSingle; textBox.ScrollBars = bars; }
        if (root is TextBoxBase or ComboBox or NumericUpDown)
        {
            // Removing the handler before adding it keeps one subscription even when Apply runs
            // again over the same tree.
            root.EnabledChanged -= InputStateChanged;
            root.EnabledChanged += InputStateChanged;
            var textInput = root as TextBoxBase;
            if (textInput != null) { textInput.ReadOnlyChanged -= InputStateChanged; textInput.ReadOnlyChanged += InputStateChanged; }
            // Sets the starting colours now, because the handlers only fire on later changes.
            UpdateInputColors(root);
            // A parent of type UpDownBase means this is the edit box inside an up-down control, so
            // the outer control's border is used instead.
            if (root.Parent is not UpDownBase) Controls.RoundedInputBorder.Apply(root);
        }
        // QueryResultView grids get the results palette and all other grids get the plain one.
        if (root is DataGridView grid) Grid(grid, root is Controls.QueryResultView);
        if (root is ToolStrip strip)
        {
            strip.Renderer = new ToolStripProfessionalRenderer(new ReferenceColors());
            strip.BackColor = C("#edf2fa");
            strip.ForeColor = C("#244775");
        }
        // Label enabling below runs only after the children have been styled. CheckBox is added to
        // that step, although it gets no input colouring.
        foreach (Control child in root.Controls) Apply(child);
        if (root is TextBoxBase or ComboBox or NumericUpDown or CheckBox)
        {
            root.EnabledChanged -= InputLabelStateChanged;
            root.EnabledChanged += InputLabelStateChanged;
            UpdateInputLabel(root);
        }
    }

    private static void InputLabelStateChanged(object? sender, EventArgs e)
    {
        if (sender is Control input) UpdateInputLabel(input);
    }

    /// <summary>
    /// Finds the label for an input in its TableLayoutPanel: the cell to the left in the same row
    /// or, in a one-column table, the cell above. For example, an input at column 2, row 3 checks
    /// (1,3), and one at row 4 of a one-column table checks (0,3). An input in column 0 of a wider
    /// table has no label.
    /// </summary>
    private static void UpdateInputLabel(Control input)
    {
        if (input.Parent is not TableLayoutPanel table) return;
        int column = table.GetColumn(input), row = table.GetRow(input);
        Control? candidate = column > 0 ? table.GetControlFromPosition(column - 1, row)
            : table.ColumnCount == 1 && row > 0 ? table.GetControlFromPosition(0, row - 1) : null;
        // A label that spans several cells is left alone, since it may belong to more than one
        // input.
        if (candidate is Label label && table.GetColumnSpan(label) == 1 && table.GetRowSpan(label) == 1)
            label.Enabled = input.Enabled;
    }

    private static void InputStateChanged(object? sender, EventArgs e)
    {
        if (sender is Control control) UpdateInputColors(control);
    }

    /// <summary>
    /// Disabled inputs get the darkest background and GrayText, read-only text inputs a lighter
    /// grey, and editable inputs near-white. The high-contrast check is repeated because this also
    /// runs from event handlers.
    /// </summary>
    private static void UpdateInputColors(Control control)
    {
        if (SystemInformation.HighContrast) return;
        var textInput = control as TextBoxBase;
        bool readOnlyInput = textInput is not null && textInput.ReadOnly;
        control.BackColor = !control.Enabled ? C("#e3e3e3") : readOnlyInput ? C("#f3f3f3") : C("#fcfcfc");
        control.ForeColor = control.Enabled ? C("#233c61") : SystemColors.GrayText;
    }

    /// <summary>
    /// Turning off header visual styles is needed for the header colours below to show. The results
    /// flag switches the grid lines, alternating rows and headers to the results palette.
    /// </summary>
    internal static void Grid(DataGridView grid, bool results = false)
    {
        grid.EnableHeadersVisualStyles = false; grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.GridColor = C(results ? "#cde3e7" : "#d3ceef");
        grid.DefaultCellStyle.BackColor = Color.White;
        grid.DefaultCellStyle.ForeColor = C("#244775");
        grid.AlternatingRowsDefaultCellStyle.BackColor = C(results ? "#eef7f7" : "#f5f4ff");
        grid.DefaultCellStyle.SelectionBackColor = C("#d0e1fb");
        grid.DefaultCellStyle.SelectionForeColor = C("#233c61");
        grid.ColumnHeadersDefaultCellStyle.BackColor = C(results ? "#214e5a" : "#ffffff");
        grid.ColumnHeadersDefaultCellStyle.ForeColor = results ? Color.White : C("#244775");
        grid.RowHeadersDefaultCellStyle.BackColor = C("#e8f2f0");
        grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
    }

    /// <summary>
    /// Builds a square of 16 pixels at 96 DPI, scaled by the system DPI, set 4 pixels in from the
    /// tab's right edge and centred vertically. For example, at 144 DPI the size is 24, so a tab
    /// with Right 200, Top 0 and Height 30 gives (172, 3, 24, 24).
    /// </summary>
    internal static Rectangle TabCloseBounds(TabControl tabs, int index)
    {
        var bounds = tabs.GetTabRect(index);
        int size = (int)Math.Round(16 * PlatformGaps.SystemDpi / 96.0);
        return new Rectangle(bounds.Right - size - 4, bounds.Top + (bounds.Height - size) / 2, size, size);
    }

    /// <summary>
    /// Each call adds new DrawItem and SelectedIndexChanged handlers and never removes them, so
    /// call it once per TabControl.
    /// </summary>
    internal static void Tabs(TabControl tabs, string selected, string idle, bool closable = false)
    {
        // Closable tabs are owner-drawn even in high contrast, because the close glyph exists only
        // in this drawing.
        if (SystemInformation.HighContrast && !closable) return;
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        // The wider horizontal padding on closable tabs leaves room for the glyph.
        tabs.Padding = new Point(closable ? 20 : 9, 5);
        tabs.DrawItem += (_, e) =>
        {
            bool current = e.Index == tabs.SelectedIndex;
            using var brush = new SolidBrush(C(current ? selected : idle));
            e.Graphics.FillRectangle(brush, e.Bounds);
            var labelBounds = e.Bounds;
            if (closable)
            {
                var close = TabCloseBounds(tabs, e.Index);
                // The caption is centred only in the area left of the glyph, and the width is
                // clamped to zero so it never goes negative.
                labelBounds.Width = Math.Max(0, close.Left - labelBounds.Left);
                TextRenderer.DrawText(e.Graphics, "×", tabs.Font, close, current ? Color.White : C(selected), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, labelBounds,
                current ? Color.White : C(selected), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        // Repaints every tab on a selection change, so the old tab loses its selected colour.
        tabs.SelectedIndexChanged += (_, _) => tabs.Invalidate();
    }

    internal static GroupBox Group(string title, Control child) => new GroupBox
    {
        Text = title,
        Dock = DockStyle.Fill,
        Padding = new Padding(10, 18, 10, 10),
        AutoSize = true,
        Controls = { child },
    };

    /// <summary>
    /// Only these members are overridden. Every other colour comes from the ProfessionalColorTable
    /// defaults.
    /// </summary>
    private sealed class ReferenceColors : ProfessionalColorTable
    {
        public override Color MenuStripGradientBegin => C("#f5f8fd");
        public override Color MenuStripGradientEnd => C("#dce6f5");
        public override Color ToolStripGradientBegin => C("#edf2fa");
        public override Color ToolStripGradientMiddle => C("#edf2fa");
        public override Color ToolStripGradientEnd => C("#edf2fa");
        public override Color StatusStripGradientBegin => C("#edf2fa");
        public override Color StatusStripGradientEnd => C("#edf2fa");
        public override Color ToolStripDropDownBackground => C("#f8faff");
        public override Color ImageMarginGradientBegin => C("#f8faff");
        public override Color ImageMarginGradientMiddle => C("#f8faff");
        public override Color ImageMarginGradientEnd => C("#f8faff");
        public override Color MenuItemSelected => C("#d0e1fb");
        public override Color ButtonSelectedHighlight => C("#d7e7ff");
        public override Color SeparatorDark => C("#c7d5e9");
    }
}
