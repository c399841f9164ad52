/*
 * Subclasses an input control's native window so the control is clipped to a rounded region and a
 * rounded border is drawn over its whole window area. Apply attaches at most one instance to each
 * control. The constructor hooks handle, size, enabled, colour, focus and disposal events. Handle
 * creation attaches the subclass and builds the region. Resizing rebuilds the region, and state
 * changes redraw the border. In high-contrast mode the region is removed and no border is drawn.
 * Disposal of the control unhooks every event and frees the region.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RedshiftSQLab.Controls;

internal sealed class RoundedInputBorder : NativeWindow
{
    /// <summary>
    /// The table is keyed weakly on the control, and GetValue returns the existing instance, so
    /// calling Apply twice on one control never adds a second set of handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, RoundedInputBorder> Borders = new();
    private readonly Control input;
    /// <summary>
    /// This is the region currently assigned to input.Region. It is null before the first shape, in
    /// high contrast, and after disposal.
    /// </summary>
    private Region? roundedRegion;

    private RoundedInputBorder(Control input)
    {
        this.input = input;
        input.HandleCreated += HandleCreated;
        input.HandleDestroyed += HandleDestroyed;
        input.SizeChanged += RefreshShape;
        input.EnabledChanged += RefreshBorder;
        input.BackColorChanged += RefreshBorder;
        input.Enter += RefreshBorder;
        input.Leave += RefreshBorder;
        input.Disposed += Disposed;
        // When the handle already exists, HandleCreated will not fire for it, so the subclass is
        // attached immediately.
        if (input.IsHandleCreated) Attach();
    }

    internal static void Apply(Control input) =>
        Borders.GetValue(input, static control => new RoundedInputBorder(control));
    private void HandleCreated(object? sender, EventArgs e) => Attach();

    private void Attach()
    {
        AssignHandle(input.Handle);
        UpdateShape();
    }

    /// <summary>
    /// Releasing on destroy detaches the subclass. A re-created handle is attached again through
    /// HandleCreated.
    /// </summary>
    private void HandleDestroyed(object? sender, EventArgs e) => ReleaseHandle();
    private void RefreshShape(object? sender, EventArgs e)
    {
        UpdateShape();
        input.Invalidate();
    }

    private void RefreshBorder(object? sender, EventArgs e)
    {
        if (input.IsHandleCreated)
        {
            input.Invalidate();
            DrawBorder();
        }
    }

    private static GraphicsPath Outline(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        // The diameter is clamped to the shorter side so the corner arcs cannot overrun the
        // bounds. For example, radius 4.5 gives diameter 9, but on a 6-pixel-high box it becomes
        // 6.
        float diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private void UpdateShape()
    {
        // Controls under 8 pixels in either dimension keep whatever region they already had.
        if (input.Width < 8 || input.Height < 8) return;
        var previous = roundedRegion;
        if (SystemInformation.HighContrast)
        {
            roundedRegion = null;
        }
        else
        {
            // The corner radius scales with DPI: 3 pixels at 96 DPI and 6 pixels at 192 DPI.
            using var path = Outline(new RectangleF(0, 0, input.Width, input.Height), 3 * PlatformGaps.SystemDpi / 96.0f);
            roundedRegion = new Region(path);
        }
        input.Region = roundedRegion;
        // The old region is disposed only after the new one is assigned, so the control never
        // holds a disposed region.
        previous?.Dispose();
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // The border is drawn after the base handler so the control's own painting cannot cover
        // it.
        if (m.Msg is 0x000f or 0x0085) DrawBorder();
    }

    private void DrawBorder()
    {
        if (!input.IsHandleCreated || input.IsDisposed || input.Width < 8 || input.Height < 8) return;
        if (SystemInformation.HighContrast)
        {
            // If high contrast was turned on while a region exists, UpdateShape clears it.
            if (roundedRegion is not null) UpdateShape();
            return;
        }
        // The region can be null here if an earlier shape was skipped or high contrast was just
        // turned off.
        if (roundedRegion is null) UpdateShape();
        nint dc = GetWindowDC(input.Handle);
        if (dc == nint.Zero) return;
        try
        {
            using var graphics = Graphics.FromHdc(dc);
            float deviceScale = PlatformGaps.SystemDpi / 96.0f;
            float border = Math.Max(1, deviceScale);
            // A pen of width 2×border centred on a rectangle inset by border paints the outer band
            // with the control's BackColor, covering whatever was there before the rounded outline
            // is drawn.
            using (var background = new Pen(input.BackColor, border * 2))
                graphics.DrawRectangle(background, border, border, input.Width - border * 2, input.Height - border * 2);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset places a 1-pixel antialiased stroke on whole pixels inside the
            // clip region.
            using var path = Outline(new RectangleF(.5f, .5f, input.Width - 1, input.Height - 1), 3f * deviceScale);
            // A disabled control gets light grey, a focused control gets blue, and any other state
            // gets neutral grey.
            using var color = new Pen(input.Enabled
                ? input.ContainsFocus ? Color.FromArgb(61, 121, 212) : Color.FromArgb(169, 178, 190)
                : Color.FromArgb(190, 197, 207), Math.Max(1, deviceScale));
            graphics.DrawPath(color, path);
        }
        finally { ReleaseDC(input.Handle, dc); }
    }

    private void Disposed(object? sender, EventArgs e)
    {
        input.HandleCreated -= HandleCreated;
        input.HandleDestroyed -= HandleDestroyed;
        input.SizeChanged -= RefreshShape;
        input.EnabledChanged -= RefreshBorder;
        input.BackColorChanged -= RefreshBorder;
        input.Enter -= RefreshBorder;
        input.Leave -= RefreshBorder;
        input.Disposed -= Disposed;
        ReleaseHandle();
        roundedRegion?.Dispose();
        roundedRegion = null;
    }

    [DllImport("user32.dll")]
    private static extern nint GetWindowDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint dc);
}
