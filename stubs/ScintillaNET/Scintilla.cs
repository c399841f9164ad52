// Stand-in for the ScintillaNET editor control: a RichTextBox with Scintilla's positions, styling, undo, search and completion list.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ScintillaNET;

public enum BorderStyle { None, FixedSingle, Fixed3D }
public enum Eol { CrLf, Cr, Lf }
public enum WrapMode { None, Word, Char, Whitespace }
public enum MarginType { Symbol, Number }
public enum Order { Presorted, PerformSort, Custom }
[Flags] public enum SearchFlags { None = 0, WholeWord = 2, MatchCase = 4 }

public sealed class ModificationEventArgs(int position, string text) : EventArgs { public int Position { get; } = position; public string Text { get; } = text; }
public sealed class StyleNeededEventArgs(int position) : EventArgs { public int Position { get; } = position; }
/// <summary>
/// Carries no Change flags, unlike ScintillaNET's UpdateUIEventArgs, so handlers cannot tell what
/// changed.
/// </summary>
public sealed class UpdateUIEventArgs : EventArgs { }
public sealed class CharAddedEventArgs(int ch) : EventArgs { public int Char { get; } = ch; }
public sealed class AutoCSelectionEventArgs(string text, int position) : EventArgs { public string Text { get; } = text; public int Position { get; } = position; }

public sealed class Style
{
    public const int Default = 32, LineNumber = 33, BraceLight = 34, BraceBad = 35;
    private readonly Scintilla owner;
    private Color fore = Color.Black, back = Color.White;
    private string font = "Consolas";
    private int size = 10;
    internal Style(Scintilla owner) => this.owner = owner;
    public Color ForeColor { get => fore; set { fore = value; owner.OnStyleSet(this); } }
    public Color BackColor { get => back; set { back = value; owner.OnStyleSet(this); } }
    public string Font { get => font; set { font = value; owner.OnStyleSet(this); } }
    public int Size { get => size; set { size = value; owner.OnStyleSet(this); } }
    internal void CopyFrom(Style s) { fore = s.fore; back = s.back; font = s.font; size = s.size; }
}

public sealed class Margin { public MarginType Type { get; set; } public bool Sensitive { get; set; } public int Width { get; set; } }

/// <summary>A line's Text includes its "\n", as Scintilla's does.</summary>
public sealed class Line(Scintilla owner, int index)
{
    public int Position => owner.LineStart(index);
    public int EndPosition => index + 1 < owner.Lines.Count ? owner.LineStart(index + 1) : owner.TextLength;
    public string Text => owner.GetTextRange(Position, EndPosition - Position);
}

public sealed class LineCollection(Scintilla owner)
{
    public int Count => owner.LineCount;
    public Line this[int index] => new(owner, index);
}

public class Scintilla : RichTextBox
{
    private sealed class Change(int pos, string removed, string inserted) { public int Pos = pos; public string Removed = removed, Inserted = inserted; }
    // Clicks on the list must not take focus from the editor, which cancels the list on Leave.
    private sealed class PopupList : ListBox { public PopupList() { SetStyle(ControlStyles.Selectable, false); TabStop = false; IntegralHeight = false; Visible = false; } }

    // Mono scrolls to the caret on every Select; its own scroll bars (private fields) put the view back after painting.
    private static readonly FieldInfo?[] ScrollFields = [.. new[] { "hscroll", "vscroll" }.Select(n => typeof(TextBoxBase).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance))];
    // Mirror of the control's text ("\n" line ends) with one style and the colour shown (0 unknown) per character.
    private string text = "";
    private readonly List<byte> styles = [];
    private readonly List<int> shown = [];
    private List<int>? lineStarts;
    private readonly List<List<Change>> steps = [];
    private int undoPos, savePoint, undoLevel, busy, endStyled, stylingPos, changes, autoStart, braceStyle;
    private int braceA = -1, braceB = -1, caretHint = -1, anchorHint = -1;
    private bool groupOpen, undoing, lastTyped, suppressKeyPress, repaintPending;
    private char typed;
    private readonly HashSet<Keys> clearedKeys = [];
    private PopupList? popup;
    private Form? focusTakenBy;
    private string[] autoItems = [];

    public Scintilla()
    {
        Styles = [.. Enumerable.Range(0, 256).Select(_ => new Style(this))];
        Lines = new LineCollection(this);
        base.WordWrap = false;
        DetectUrls = false;
        HideSelection = false;
        AcceptsTab = true;
    }

    public Style[] Styles { get; }
    /// <summary>
    /// Margins only hold their settings and nothing reads them, so no line numbers or symbols are
    /// drawn, unlike ScintillaNET, which shows its margins.
    /// </summary>
    public Margin[] Margins { get; } = [new(), new(), new(), new(), new()];
    public new LineCollection Lines { get; }
    public new BorderStyle BorderStyle { get => (BorderStyle)base.BorderStyle; set => base.BorderStyle = (System.Windows.Forms.BorderStyle)value; }
    /// <summary>
    /// Only stored: no lexer runs in this stub, so text gets styles only from StyleNeeded handlers.
    /// In ScintillaNET, a named lexer styles the text itself.
    /// </summary>
    public string LexerName { get; set; } = "";
    /// <summary>
    /// EolMode is never read here, and Normalize turns every incoming text into "\n" line ends.
    /// Scintilla keeps the line ends it is given and uses EolMode for new lines.
    /// </summary>
    public Eol EolMode { get; set; } = Eol.Lf;
    public int TabWidth { get; set; } = 8;
    public bool UseTabs { get; set; } = true;
    /// <summary>
    /// TabIndents and MultipleSelection are only stored and change nothing in this stub. In
    /// ScintillaNET, they change how Tab in indentation and selections behave.
    /// </summary>
    public bool TabIndents { get; set; }
    public bool MultipleSelection { get; set; }
    /// <summary>
    /// Char and Whitespace both turn on the RichTextBox's word wrapping, so here they wrap like
    /// Word. Scintilla can instead break lines between any characters or at whitespace.
    /// </summary>
    public WrapMode WrapMode { get => base.WordWrap ? WrapMode.Word : WrapMode.None; set => base.WordWrap = value != WrapMode.None; }
    /// <summary>
    /// CaretForeColor, CaretLineBackColor and SelectionBackColor are only stored and never drawn in
    /// this stub, while ScintillaNET applies them to the editor.
    /// </summary>
    public Color CaretForeColor { get; set; }
    public Color CaretLineBackColor { get; set; }
    public new Color SelectionBackColor { get; set; }
    public string WordChars { get; set; } = "_0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
    public SearchFlags SearchFlags { get; set; }
    public int TargetStart { get; set; }
    public int TargetEnd { get; set; }
    public bool AutoCIgnoreCase { get; set; }
    public int AutoCMaxHeight { get; set; } = 5;
    public int AutoCMaxWidth { get; set; }
    /// <summary>
    /// AutoCChooseSingle is never read, so a list of one item is still shown. Scintilla would
    /// insert that item at once without a list.
    /// </summary>
    public bool AutoCChooseSingle { get; set; }
    public bool AutoCDropRestOfWord { get; set; }
    public char AutoCSeparator { get; set; } = ' ';
    public Order AutoCOrder { get; set; }
    public bool AutoCActive => popup is { Visible: true };

    public event EventHandler<ModificationEventArgs>? Insert, Delete;
    public event EventHandler<StyleNeededEventArgs>? StyleNeeded;
    public event EventHandler<UpdateUIEventArgs>? UpdateUI;
    public event EventHandler<CharAddedEventArgs>? CharAdded;
    public event EventHandler<AutoCSelectionEventArgs>? AutoCSelection;
    // The stand-in has no zoom, so this never fires.
    public event EventHandler<EventArgs> ZoomChanged { add { } remove { } }

    public override string Text
    {
        get => base.Text;
        set => Run(() => { BeginUndoAction(); try { base.Text = Normalize(value); } finally { EndUndoAction(); } });
    }
    public new int TextLength => text.Length;
    // Mono counts each "\n" inside the selection twice in SelectionLength, but not in SelectedText.
    public new int SelectionLength { get => SelectedText.Length; set => Select(SelectionStart, value); }
    public int SelectionEnd => SelectionStart + SelectionLength;
    public int CurrentPosition => SelectionStart == Math.Min(caretHint, anchorHint) && SelectionEnd == Math.Max(caretHint, anchorHint) ? caretHint : SelectionEnd;
    public new bool Modified => undoPos != savePoint;
    public new bool CanUndo => undoPos > 0;
    public new bool CanRedo => undoPos < steps.Count;
    internal int LineCount => Starts().Count;
    internal int LineStart(int line) => Starts()[line];

    public char GetCharAt(int position) => position >= 0 && position < text.Length ? text[position] : '\0';
    public int GetStyleAt(int position) => position >= 0 && position < text.Length ? styles[position] : 0;
    public string GetTextRange(int position, int length)
    {
        var start = Clamp(position);
        return text.Substring(start, Clamp(start + length) - start);
    }
    public int LineFromPosition(int position)
    {
        var index = Starts().BinarySearch(Clamp(position));
        return index >= 0 ? index : ~index - 1;
    }
    public int TextWidth(int style, string text) => TextRenderer.MeasureText(text, StyleFont(Styles[style])).Width;
    /// <summary>
    /// Ignores its argument, while in ScintillaNET this turns Scintilla's own context menu on or
    /// off.
    /// </summary>
    public void UsePopup(bool enablePopup) { }
    public void ClearCmdKey(Keys keyDefinition) => clearedKeys.Add(keyDefinition);
    public void ScrollCaret() => ScrollToCaret();

    public void SetSelection(int caret, int anchor)
    {
        caret = Clamp(caret); anchor = Clamp(anchor);
        Run(() => Select(Math.Min(caret, anchor), Math.Abs(caret - anchor)));
        caretHint = caret; anchorHint = anchor;
    }
    public void SetEmptySelection(int pos) => SetSelection(pos, pos);
    public void ReplaceSelection(string text) { var start = SelectionStart; Edit(start, SelectionLength, text); SetEmptySelection(start + Normalize(text).Length); }
    public new void Clear() { if (SelectionLength > 0) ReplaceSelection(""); else if (SelectionStart < text.Length) Edit(SelectionStart, 1, ""); }
    public new void Copy() { if (SelectionLength > 0) Clipboard.SetText(SelectedText); }
    public new void Cut() { Copy(); if (SelectionLength > 0) ReplaceSelection(""); }
    public new void Paste() { if (!ReadOnly && Clipboard.ContainsText()) ReplaceSelection(Clipboard.GetText()); }

    public void SetTargetRange(int start, int end) { TargetStart = Clamp(start); TargetEnd = Clamp(end); }
    /// <summary>Finds the first match inside the target, or the last one when TargetStart is after TargetEnd.</summary>
    public int SearchInTarget(string query)
    {
        if (string.IsNullOrEmpty(query)) return -1;
        int lo = Clamp(Math.Min(TargetStart, TargetEnd)), hi = Clamp(Math.Max(TargetStart, TargetEnd)), found = -1;
        var comparison = (SearchFlags & SearchFlags.MatchCase) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var whole = (SearchFlags & SearchFlags.WholeWord) != 0;
        for (var i = text.IndexOf(query, lo, comparison); i >= 0 && i + query.Length <= hi; i = text.IndexOf(query, i + 1, comparison))
        {
            if (whole && !(WordEdge(i) && WordEdge(i + query.Length))) continue;
            found = i;
            if (TargetStart <= TargetEnd) break;
        }
        if (found < 0) return -1;
        TargetStart = found;
        TargetEnd = found + query.Length;
        return found;
    }
    public int ReplaceTarget(string text)
    {
        int start = Clamp(Math.Min(TargetStart, TargetEnd)), end = Clamp(Math.Max(TargetStart, TargetEnd));
        text = Normalize(text);
        int caret = CurrentPosition, anchor = caret == SelectionStart ? SelectionEnd : SelectionStart;
        // Positions after the target move with it, as Scintilla keeps the selection across the change.
        int Shift(int p) => p < start ? p : p >= end ? p + text.Length - (end - start) : start;
        Edit(start, end - start, text);
        SetSelection(Shift(caret), Shift(anchor));
        TargetStart = start;
        TargetEnd = start + text.Length;
        return text.Length;
    }

    public int WordStartPosition(int position, bool onlyWordCharacters)
    {
        var p = Clamp(position);
        var kind = p == 0 || onlyWordCharacters ? 1 : Kind(text[p - 1]);
        while (p > 0 && Kind(text[p - 1]) == kind) p--;
        return p;
    }
    public int WordEndPosition(int position, bool onlyWordCharacters)
    {
        var p = Clamp(position);
        var kind = p == text.Length || onlyWordCharacters ? 1 : Kind(text[p]);
        while (p < text.Length && Kind(text[p]) == kind) p++;
        return p;
    }

    public void BeginUndoAction() => undoLevel++;
    public void EndUndoAction() { if (undoLevel > 0 && --undoLevel == 0) groupOpen = false; }
    public void EmptyUndoBuffer() { steps.Clear(); savePoint = savePoint == undoPos ? 0 : -1; undoPos = 0; groupOpen = lastTyped = false; }
    public void SetSavePoint() { savePoint = undoPos; groupOpen = lastTyped = false; }
    public new void Undo()
    {
        if (!CanUndo || ReadOnly) return;
        var step = steps[--undoPos];
        Replay(() => { for (var i = step.Count - 1; i >= 0; i--) Edit(step[i].Pos, step[i].Inserted.Length, step[i].Removed); });
        SetEmptySelection(step[0].Pos + step[0].Removed.Length);
    }
    public new void Redo()
    {
        if (!CanRedo || ReadOnly) return;
        var step = steps[undoPos++];
        Replay(() => { foreach (var c in step) Edit(c.Pos, c.Removed.Length, c.Inserted); });
        SetEmptySelection(step[step.Count - 1].Pos + step[step.Count - 1].Inserted.Length);
    }

    public int GetEndStyled() => endStyled;
    public void StartStyling(int position) => stylingPos = Clamp(position);
    public void SetStyling(int length, int style)
    {
        var end = Clamp(stylingPos + length);
        for (var i = stylingPos; i < end; i++) styles[i] = (byte)style;
        stylingPos = endStyled = end;
        RepaintLater();
    }
    public void StyleClearAll()
    {
        for (var i = 0; i < 256; i++) if (i != Style.Default) Styles[i].CopyFrom(Styles[Style.Default]);
        OnStyleSet(Styles[Style.Default]);
    }
    public void BraceHighlight(int position1, int position2) => SetBraces(position1, position2, Style.BraceLight);
    public void BraceBadLight(int position) => SetBraces(position, -1, Style.BraceBad);
    private void SetBraces(int a, int b, int style)
    {
        braceA = a; braceB = b; braceStyle = style;
        Invalidate();
        RepaintLater();
    }
    /// <summary>Finds the bracket matching the one at position among brackets of the same style.</summary>
    public int BraceMatch(int position)
    {
        // Angle brackets are not matched in this stub, though Scintilla's BraceMatch pairs < and >
        // as well.
        const string pairs = "()[]{}";
        var index = pairs.IndexOf(GetCharAt(position));
        if (index < 0) return -1;
        char open = pairs[index], close = pairs[index ^ 1];
        int step = index % 2 == 0 ? 1 : -1, depth = 0, style = GetStyleAt(position);
        for (var p = position; p >= 0 && p < text.Length; p += step)
        {
            if (styles[p] != style) continue;
            if (text[p] == open) depth++;
            else if (text[p] == close && --depth == 0) return p;
        }
        return -1;
    }

    public void AutoCShow(int lenEntered, string itemList)
    {
        var items = itemList.Split(AutoCSeparator).Where(s => s.Length > 0);
        if (AutoCOrder == Order.PerformSort) items = items.OrderBy(s => s, AutoCIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        autoItems = items.ToArray();
        autoStart = Math.Max(0, CurrentPosition - lenEntered);
        if (autoItems.Length == 0) return;
        var host = (Control?)FindForm() ?? this;
        if (popup is null || popup.Parent != host)
        {
            popup?.Dispose();
            popup = new PopupList();
            popup.DoubleClick += (_, _) => AutoCChoose();
            popup.MouseUp += (_, _) => Focus();
            host.Controls.Add(popup);
        }
        popup.Font = Font;
        FillPopup(false);
        var charWidth = TextRenderer.MeasureText("W", Font).Width;
        var width = autoItems.Max(s => TextRenderer.MeasureText(s, Font).Width) + SystemInformation.VerticalScrollBarWidth + 8;
        if (AutoCMaxWidth > 0) width = Math.Min(width, AutoCMaxWidth * charWidth);
        popup.Size = new Size(width, Math.Min(autoItems.Length, Math.Max(1, AutoCMaxHeight)) * popup.ItemHeight + 4);
        var at = host.PointToClient(PointToScreen(GetPositionFromCharIndex(autoStart)));
        var below = at.Y + Font.Height + 2;
        popup.Location = new Point(Math.Max(0, Math.Min(at.X, host.ClientSize.Width - width)),
            below + popup.Height > host.ClientSize.Height && at.Y > popup.Height ? at.Y - popup.Height : below);
        popup.Visible = true;
        popup.BringToFront();
    }
    public void AutoCComplete() => AutoCChoose();
    public void AutoCCancel() { if (popup is not null) popup.Visible = false; }

    internal void OnStyleSet(Style style)
    {
        if (style == Styles[Style.Default])
        {
            base.Font = StyleFont(style);
            base.BackColor = style.BackColor;
            base.ForeColor = style.ForeColor;
        }
        RepaintAll();
    }

    // Mono gives every character the control's colour when it changes, as ReferenceTheme's colours for disabled boxes do.
    protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); RepaintAll(); }

    private void RepaintAll()
    {
        for (var i = 0; i < shown.Count; i++) shown[i] = 0;
        RepaintLater();
    }

    // Mono leaves no control focused once a dialog or another of the program's windows closes. The editor that lost focus to such
    // a window takes it back when its own window is enabled again after a dialog, unless that window stays open beside it (the
    // find dialog), as on Windows.
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        focusTakenBy = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != FindForm() && form.ContainsFocus);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        if (Enabled && focusTakenBy is not null) BeginInvoke(new Action(() =>
        {
            if (focusTakenBy is null or { IsDisposed: false, Visible: true, Modal: false }) return;
            focusTakenBy = null;
            Focus();
        }));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Colours set before the handle exists are lost, so everything is painted again now.
        for (var i = 0; i < shown.Count; i++) shown[i] = 0;
        Settle();
    }

    protected override void OnTextChanged(EventArgs e) => Sync();

    // Mono moves the caret before it reports a change, so selection events sync the mirror too.
    private void Sync()
    {
        var now = base.Text;
        if (now == text) return;
        int p = 0, max = Math.Min(now.Length, text.Length), s = 0;
        while (p < max && now[p] == text[p]) p++;
        while (s < max - p && now[now.Length - 1 - s] == text[text.Length - 1 - s]) s++;
        var removed = text.Substring(p, text.Length - s - p);
        var inserted = now.Substring(p, now.Length - s - p);
        text = now;
        lineStarts = null;
        changes++;
        styles.RemoveRange(p, removed.Length);
        styles.InsertRange(p, new byte[inserted.Length]);
        shown.RemoveRange(p, removed.Length);
        shown.InsertRange(p, new int[inserted.Length]);
        // Mono files a character typed at a line's end under the tag before the last character's, moving that colour onto it; both are painted again.
        if (p > 0 && inserted.Length > 0) shown[p - 1] = 0;
        endStyled = Math.Min(endStyled, p);
        braceA = braceB = -1;
        var typedChar = typed != '\0' && inserted == (typed == '\r' ? "\n" : typed.ToString());
        typed = '\0';
        Record(p, removed, inserted, typedChar);
        if (removed.Length > 0) Delete?.Invoke(this, new(p, removed));
        if (inserted.Length > 0) Insert?.Invoke(this, new(p, inserted));
        base.OnTextChanged(EventArgs.Empty);
        if (typedChar) CharAdded?.Invoke(this, new(inserted[0]));
        if (busy == 0) Settle();
    }

    protected override void OnSelectionChanged(EventArgs e)
    {
        if (busy > 0) return;
        Sync();
        base.OnSelectionChanged(e);
        Settle();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        typed = '\0';
        base.OnKeyDown(e);
        // Mono's DoEvents skips ProcessCmdKey, so keys not taken there arrive here.
        if (!e.Handled && !clearedKeys.Contains(e.KeyData) && Command(e.KeyData)) e.Handled = e.SuppressKeyPress = true;
        suppressKeyPress = e.SuppressKeyPress;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (suppressKeyPress) e.Handled = true;
        base.OnKeyPress(e);
        // The character is inserted after KeyPress returns; OnTextChanged then raises CharAdded.
        typed = e.Handled || ReadOnly || (e.KeyChar < ' ' && e.KeyChar != '\r') ? '\0' : e.KeyChar;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        !clearedKeys.Contains(keyData) && Command(keyData) || base.ProcessCmdKey(ref msg, keyData);

    private bool Command(Keys keyData)
    {
        if (AutoCActive)
            switch (keyData)
            {
                case Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown:
                    var page = Math.Max(1, AutoCMaxHeight - 1);
                    var delta = keyData switch { Keys.Up => -1, Keys.Down => 1, Keys.PageUp => -page, _ => page };
                    popup!.SelectedIndex = Math.Max(0, Math.Min(popup.Items.Count - 1, popup.SelectedIndex + delta));
                    return true;
                case Keys.Enter or Keys.Tab: AutoCChoose(); return true;
                case Keys.Escape: AutoCCancel(); return true;
            }
        switch (keyData)
        {
            case Keys.Control | Keys.Z: Undo(); return true;
            case Keys.Control | Keys.Y or Keys.Control | Keys.Shift | Keys.Z: Redo(); return true;
            case Keys.Control | Keys.X or Keys.Shift | Keys.Delete: Cut(); return true;
            case Keys.Control | Keys.C or Keys.Control | Keys.Insert: Copy(); return true;
            case Keys.Control | Keys.V or Keys.Shift | Keys.Insert: Paste(); return true;
            case Keys.Tab when !ReadOnly:
                var column = SelectionStart - LineStart(LineFromPosition(SelectionStart));
                // Tab always replaces the selection with one indent here. In Scintilla, Tab with a
                // selection over several lines indents each of those lines instead.
                ReplaceSelection(UseTabs ? "\t" : new string(' ', TabWidth - column % Math.Max(1, TabWidth)));
                return true;
        }
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) popup?.Dispose();
        base.Dispose(disposing);
    }

    private static string Normalize(string? s) => (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
    private int Clamp(int position) => Math.Max(0, Math.Min(position, text.Length));
    private int Kind(char c) => c is ' ' or '\t' or '\n' or '\r' ? 0 : c >= 0x80 || WordChars.IndexOf(c) >= 0 ? 1 : 2;
    private bool WordEdge(int p) => p == 0 || p == text.Length || Kind(text[p - 1]) != Kind(text[p]);
    private static Font StyleFont(Style style) => new(style.Font, style.Size);

    private List<int> Starts()
    {
        if (lineStarts is not null) return lineStarts;
        lineStarts = [0];
        for (var i = text.IndexOf('\n'); i >= 0; i = text.IndexOf('\n', i + 1)) lineStarts.Add(i + 1);
        return lineStarts;
    }

    // Every change made by the control or the stand-in passes here through OnTextChanged.
    // Mono lays out a replacement with the caret still at the selection's end, past a line end that the new text moved,
    // and fails; so the selection is removed first and the text inserted at a caret where it starts.
    private void Edit(int pos, int length, string s) => Run(() =>
    {
        BeginUndoAction();
        try
        {
            if (length > 0) { Select(pos, length); SelectedText = ""; }
            Select(pos, 0);
            SelectedText = Normalize(s);
        }
        finally { EndUndoAction(); }
    });

    private void Replay(Action action)
    {
        undoing = true;
        try { Run(action); }
        finally { undoing = false; lastTyped = groupOpen = false; }
    }

    private void Run(Action action)
    {
        busy++;
        try { action(); }
        finally { if (--busy == 0) Settle(); }
    }

    private void Record(int pos, string removed, string inserted, bool typedChar)
    {
        if (undoing) return;
        if (undoPos < steps.Count)
        {
            steps.RemoveRange(undoPos, steps.Count - undoPos);
            if (savePoint > undoPos) savePoint = -1;
        }
        var last = undoPos > 0 ? steps[undoPos - 1] : null;
        var previous = last?[last.Count - 1];
        // Consecutive typed characters on one line undo together, as in Scintilla.
        if (typedChar && lastTyped && savePoint != undoPos && previous is not null && removed.Length == 0 && inserted != "\n"
            && previous.Removed.Length == 0 && previous.Pos + previous.Inserted.Length == pos)
            previous.Inserted += inserted;
        else if (groupOpen && last is not null)
        {
            if (savePoint == undoPos) savePoint = -1;
            last.Add(new(pos, removed, inserted));
        }
        else
        {
            steps.Add([new(pos, removed, inserted)]);
            undoPos++;
            groupOpen = undoLevel > 0;
        }
        lastTyped = typedChar;
    }

    // Raised after each change or caret move: styling, UpdateUI, completion list and colours.
    private void Settle()
    {
        busy++;
        try
        {
            // StyleNeeded always asks for styling up to the end of the text, whereas Scintilla
            // asks only as far as the lines about to be shown.
            if (endStyled < text.Length) StyleNeeded?.Invoke(this, new(text.Length));
            if (AutoCActive) FillPopup(true);
            UpdateUI?.Invoke(this, new());
        }
        finally { busy--; }
        Repaint();
    }

    private void FillPopup(bool narrow)
    {
        var caret = CurrentPosition;
        var prefix = caret >= autoStart && SelectionLength == 0 ? text.Substring(autoStart, caret - autoStart) : null;
        var comparison = AutoCIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var matching = prefix is null ? [] : autoItems.Where(s => s.StartsWith(prefix, comparison)).ToArray();
        // Further typing narrows the list and closes it when nothing starts with the typed word.
        if (narrow && matching.Length == 0) { AutoCCancel(); return; }
        var items = narrow ? matching : autoItems;
        popup!.BeginUpdate();
        popup.Items.Clear();
        popup.Items.AddRange(items);
        popup.SelectedIndex = Math.Max(0, matching.Length == 0 ? 0 : Array.IndexOf(items, matching[0]));
        popup.EndUpdate();
    }

    private void AutoCChoose()
    {
        if (popup?.SelectedItem is not string label) { AutoCCancel(); return; }
        var before = changes;
        AutoCSelection?.Invoke(this, new(label, autoStart));
        // A handler that cancelled the list or changed the text has done the insertion itself.
        if (!AutoCActive || changes != before) return;
        AutoCCancel();
        var end = AutoCDropRestOfWord ? WordEndPosition(CurrentPosition, true) : CurrentPosition;
        SetSelection(end, autoStart);
        ReplaceSelection(label);
    }

    private int Shown(int i) => i == braceA || i == braceB ? braceStyle : styles[i];
    private int Want(int i) => Styles[Shown(i)].ForeColor.ToArgb();

    // Only the lines on screen and a page either side are painted; a paint that shows others schedules them.
    private (int, int) OnScreen()
    {
        int first = LineFromPosition(GetCharIndexFromPosition(Point.Empty)), last = LineFromPosition(GetCharIndexFromPosition(new Point(ClientSize.Width, ClientSize.Height)));
        int page = last - first + 1, end = last + page + 1;
        return (LineStart(Math.Max(0, first - page)), end < LineCount ? LineStart(end) : text.Length);
    }

    // Styling arrives in many small calls, so painting waits for the message loop unless Settle runs it.
    private void RepaintLater()
    {
        if (repaintPending || busy > 0 || !IsHandleCreated) return;
        repaintPending = true;
        BeginInvoke(new Action(Repaint));
    }

    /// <summary>Paints visible characters whose shown colour differs from their style's, then restores the user's selection.</summary>
    private void Repaint()
    {
        repaintPending = false;
        if (!IsHandleCreated || IsDisposed || busy > 0) return;
        int start = SelectionStart, length = SelectionLength;
        var bars = ScrollFields.Select(f => f?.GetValue(this) as ScrollBar).ToArray();
        var scroll = bars.Select(b => b?.Value ?? 0).ToArray();
        var (from, to) = OnScreen();
        var painted = false;
        busy++;
        try
        {
            for (var i = from; i < to;)
            {
                var want = Want(i);
                if (shown[i] == want) { i++; continue; }
                // A line end shows no colour, and Mono's colouring of a range past one also colours the next line's first character.
                if (text[i] == '\n') { shown[i++] = want; continue; }
                var j = i + 1;
                while (j < to && text[j] != '\n' && Want(j) == want) j++;
                Select(i, j - i);
                SelectionColor = Color.FromArgb(want);
                for (; i < j; i++) shown[i] = want;
                painted = true;
            }
            if (!painted) return;
            Select(start, length);
            for (var i = 0; i < bars.Length; i++) if (bars[i] is { } bar && bar.Value != scroll[i]) bar.Value = scroll[i];
        }
        finally { busy--; }
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != 0x000F || text.Length == 0) return;
        var (from, to) = OnScreen();
        for (var i = from; i < to; i++) if (shown[i] != Want(i)) { RepaintLater(); break; }
        // Mono draws no per-range back colour, so the brace highlight's back colour is laid over after each paint.
        using var g = CreateGraphics();
        var back = Styles[Style.Default].BackColor;
        foreach (var i in new[] { braceA, braceB })
            if (i >= 0 && i < text.Length && Styles[Shown(i)].BackColor != back)
            {
                using var brush = new SolidBrush(Color.FromArgb(120, Styles[Shown(i)].BackColor));
                var at = GetPositionFromCharIndex(i);
                g.FillRectangle(brush, at.X, at.Y, TextRenderer.MeasureText(g, text[i].ToString(), Font, Size.Empty, TextFormatFlags.NoPadding).Width, Font.Height);
            }
    }
}
