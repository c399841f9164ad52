/*
 * A Scintilla editor for SQL that colors text with its own line lexer and offers keyword and
 * metadata completions. Styling is incremental: lineStates caches the lexer state at the start of
 * each line, and edits cut that cache back to the edited line. StyleThrough then rescans from the
 * first unstyled line up to a given position. Typing starts a short timer for an automatic popup,
 * and Ctrl+Space shows one at once. A request counter and a text revision let a slow
 * PrepareCompletions result be dropped if the user typed, moved or left before it finished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RedshiftSQLab.Services;
using ScintillaNET;

namespace RedshiftSQLab.Controls;

internal sealed class SqlEditor : Scintilla
{
    private readonly SqlSyntaxDefinition syntax;
    private readonly List<SqlLexState> lineStates = [default];
    private readonly string[] completionWords;
    private bool styling;
    private readonly System.Windows.Forms.Timer completionTimer = new() { Interval = 180 };
    /// <summary>
    /// Bumped on every text change so an awaited completion can tell whether the text changed
    /// meanwhile.
    /// </summary>
    private int textRevision;
    /// <summary>
    /// Each request takes the next number, and key presses and Leave also bump it, so an older
    /// in-flight request sees a mismatch and gives up.
    /// </summary>
    private int completionRequest;
    private bool insertingCompletion;
    /// <summary>
    /// -2 differs from the -1 that means "no brace", so the first UpdateBraceHighlight call always
    /// applies its result.
    /// </summary>
    private int lastBrace = -2;
    private int lastMatch = -2;
    /// <summary>
    /// Maps each label shown in the popup to the text actually inserted; it is rebuilt by every
    /// ShowCompletions call.
    /// </summary>
    private Dictionary<string, string> activeCompletions = new(StringComparer.Ordinal);

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<string, int, Task>? PrepareCompletions { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<IEnumerable<SqlCompletionItem>>? MetadataCompletions { get; set; }

    internal SqlEditor(SqlSyntaxDefinition syntax)
    {
        this.syntax = syntax;
        // Duplicate words are removed ignoring case, so a word listed both as a keyword and as a
        // function appears once.
        completionWords = syntax.Keywords.Concat(syntax.Types).Concat(syntax.Functions).Concat(syntax.BareFunctions)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToArray();

        Dock = DockStyle.Fill;
        BorderStyle = ScintillaNET.BorderStyle.None;
        LexerName = string.Empty;
        EolMode = Eol.Lf;
        TabWidth = 4;
        UseTabs = false;
        TabIndents = true;
        WrapMode = WrapMode.None;
        MultipleSelection = false;
        // Adding '$' lets names containing it be treated as one word for word bounds and
        // completion prefixes.
        WordChars += "$";
        UsePopup(false);

        Styles[Style.Default].Font = "Consolas";
        Styles[Style.Default].Size = 11;
        Styles[Style.Default].BackColor = Color.White;
        Styles[Style.Default].ForeColor = ColorTranslator.FromHtml(syntax.Colors["identifier"]);
        // StyleClearAll copies the default font and colors into every style, so it must run before
        // the per-style colors below.
        StyleClearAll();
        SetColor(SqlStyle.Keyword, "keyword");
        SetColor(SqlStyle.Function, "function");
        SetColor(SqlStyle.Type, "type");
        SetColor(SqlStyle.String, "string");
        SetColor(SqlStyle.Number, "number");
        SetColor(SqlStyle.Comment, "comment");
        SetColor(SqlStyle.Identifier, "identifier");
        Styles[Style.LineNumber].BackColor = Color.FromArgb(242, 245, 250);
        Styles[Style.LineNumber].ForeColor = Color.FromArgb(100, 116, 139);
        Styles[Style.BraceLight].BackColor = Color.FromArgb(190, 222, 255);
        Styles[Style.BraceLight].ForeColor = Color.FromArgb(20, 65, 120);
        Styles[Style.BraceBad].BackColor = Color.FromArgb(255, 219, 219);
        Styles[Style.BraceBad].ForeColor = Color.DarkRed;

        CaretForeColor = Color.FromArgb(30, 41, 59);
        CaretLineBackColor = Color.FromArgb(242, 247, 255);
        SelectionBackColor = Color.FromArgb(197, 220, 252);
        Margins[0].Type = MarginType.Number;
        Margins[0].Sensitive = false;
        Margins[1].Width = 0;
        Margins[2].Width = 0;

        AutoCIgnoreCase = true;
        AutoCMaxHeight = 8;
        AutoCMaxWidth = 40;
        AutoCChooseSingle = false;
        AutoCDropRestOfWord = true;
        AutoCSeparator = '|';
        AutoCOrder = Order.PerformSort;
        // Only labels from activeCompletions are handled. The span from where the word starts to
        // the end of the word at the caret is replaced by the insert text as one undo step. The
        // insertingCompletion flag keeps that replacement from scheduling another popup.
        AutoCSelection += (_, e) =>
        {
            if (!activeCompletions.TryGetValue(e.Text, out var insertText)) return;
            completionTimer.Stop();
            insertingCompletion = true;
            var replaceStart = e.Position;
            var replaceEnd = WordEndPosition(CurrentPosition, true);
            AutoCCancel();
            BeginUndoAction();
            try
            {
                SetSelection(replaceEnd, replaceStart);
                ReplaceSelection(insertText);
            }
            finally
            {
                EndUndoAction();
                insertingCompletion = false;
            }
        };
        // Clears Scintilla's own Ctrl+Space binding so the KeyDown handler below owns that
        // shortcut.
        ClearCmdKey(Keys.Control | Keys.Space);
        Insert += (_, e) => InvalidateLineStates(e.Position);
        Delete += (_, e) => InvalidateLineStates(e.Position);
        StyleNeeded += (_, e) => StyleThrough(e.Position);
        UpdateUI += (_, _) => UpdateBraceHighlight();
        ZoomChanged += (_, _) => UpdateLineNumberWidth();
        KeyDown += (_, e) =>
        {
            completionTimer.Stop();
            completionRequest++;
            if (e.KeyData != (Keys.Control | Keys.Space)) return;
            ShowCompletions();
            e.Handled = true;
            e.SuppressKeyPress = true;
        };
        TextChanged += (_, _) =>
        {
            textRevision++;
            completionTimer.Stop();
        };
        // A typed character or a Backspace release restarts the 180 ms timer, so the popup appears
        // only after a pause in typing.
        CharAdded += (_, _) => ScheduleCompletion();
        KeyUp += (_, e) =>
        {
            if (e.KeyCode == Keys.Back) ScheduleCompletion();
        };
        Leave += (_, _) =>
        {
            completionRequest++;
            completionTimer.Stop();
            AutoCCancel();
        };
        completionTimer.Tick += (_, _) =>
        {
            completionTimer.Stop();
            ShowCompletions(true);
        };
        UpdateLineNumberWidth();
    }

    private void ScheduleCompletion()
    {
        // No automatic popup while read-only, unfocused, inserting a completion, or while Ctrl or
        // Alt is held.
        if (ReadOnly || !Focused || insertingCompletion || (Control.ModifierKeys & (Keys.Control | Keys.Alt)) != 0) return;
        completionTimer.Stop();
        completionTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) completionTimer.Dispose();
        base.Dispose(disposing);
    }

    private void SetColor(SqlStyle style, string key) => Styles[(int)style].ForeColor = ColorTranslator.FromHtml(syntax.Colors[key]);

    private void InvalidateLineStates(int position)
    {
        var line = LineFromPosition(Math.Clamp(position, 0, TextLength));
        if (lineStates.Count > line + 1) lineStates.RemoveRange(line + 1, lineStates.Count - line - 1);
        lastBrace = -2;
        UpdateLineNumberWidth();
    }

    private void UpdateLineNumberWidth()
    {
        // Sized for at least three digits. With 1200 lines it measures "9999" and adds 14 pixels
        // at 96 DPI, or 21 at 144 DPI.
        var digits = Math.Max(3, Lines.Count.ToString().Length);
        var width = TextWidth(Style.LineNumber, new string('9', digits)) + (14 * PlatformGaps.SystemDpi / 96);
        if (Margins[0].Width != width) Margins[0].Width = width;
    }

    internal void StyleThrough(int position)
    {
        // The styling flag makes nested calls return at once instead of lexing the same lines
        // twice.
        if (styling) return;
        styling = true;
        try
        {
        var firstLine = Math.Min(LineFromPosition(GetEndStyled()), lineStates.Count - 1);
        var lastLine = LineFromPosition(Math.Clamp(position, 0, TextLength));
        var state = lineStates[firstLine];
        for (var line = firstLine; line <= lastLine; line++)
        {
            var lexed = SqlSyntaxLexer.ScanLine(Lines[line].Text, state, syntax);
            StartStyling(Lines[line].Position);
            foreach (var run in lexed.Runs) SetStyling(run.Length, (int)run.Style);
            state = lexed.EndState;
            // Appends or overwrites the next line's start state, so the cache grows one line at a
            // time as lines are scanned.
            if (lineStates.Count == line + 1) lineStates.Add(state);
            else lineStates[line + 1] = state;
        }
        }
        finally { styling = false; }
    }

    private void UpdateBraceHighlight()
    {
        if (styling) return;
        var caret = CurrentPosition;
        StyleThrough(caret);
        var brace = -1;
        // The character before the caret is checked before the one at it. Only characters styled
        // as Operator count, so brackets inside strings and comments are ignored.
        foreach (var candidate in new[] { caret - 1, caret })
            if (candidate >= 0 && candidate < TextLength && GetStyleAt(candidate) == (int)SqlStyle.Operator && "()[]{}".Contains(GetCharAt(candidate)))
            { brace = candidate; break; }
        var match = brace < 0 ? -1 : BraceMatch(brace);
        // Skips redrawing when the highlighted pair has not changed since the last call.
        if (brace == lastBrace && match == lastMatch) return;
        lastBrace = brace;
        lastMatch = match;
        if (brace >= 0 && match < 0) BraceBadLight(brace);
        else BraceHighlight(brace, match);
    }

    internal async void ShowCompletions(bool automatic = false)
    {
        var request = ++completionRequest;
        AutoCCancel();
        activeCompletions.Clear();
        if (ReadOnly || SelectionStart != SelectionEnd) return;
        var caret = CurrentPosition;
        StyleThrough(caret);
        // No completions inside strings or comments. The text is styled up to the caret first, so
        // the style read here is current.
        if (caret > 0 && GetStyleAt(caret - 1) is (int)SqlStyle.String or (int)SqlStyle.Comment) return;
        // Never provide completions inside a delimited identifier.
        var start = WordStartPosition(caret, true);
        if (start > 0 && GetCharAt(start - 1) == '"') return;
        var prefix = GetTextRange(start, caret - start);
        // A dot before the word means a qualified name, which is looked up by QualifiedCompletions
        // instead of the keyword list.
        var qualified = start > 0 && GetCharAt(start - 1) == '.';
        // An automatic popup needs focus and either a dot or at least one typed character.
        // Ctrl+Space works even with an empty prefix.
        if (automatic && (!Focused || (!qualified && prefix.Length == 0))) return;
        // Texts over MaxSqlLength characters are not sent for qualified lookup.
        if (qualified && TextLength <= QualifiedCompletions.MaxSqlLength && PrepareCompletions is not null)
        {
            var revision = textRevision;
            await PrepareCompletions(Text, start);
            // Drops the result if anything changed during the await: a newer request, lost focus,
            // edited text, a moved caret or a selection.
            if (IsDisposed || request != completionRequest || !Focused || textRevision != revision
                || CurrentPosition != caret || SelectionStart != SelectionEnd) return;
        }
        var metadata = MetadataCompletions?.Invoke() ?? [];
        // Qualified lookups on text over the length limit give no suggestions.
        var suggestions = qualified
            ? TextLength <= QualifiedCompletions.MaxSqlLength ? QualifiedCompletions.Find(Text, start, prefix, metadata) : []
            : SqlCompletions.Find(prefix, completionWords, metadata);
        activeCompletions = suggestions.ToDictionary(s => s.Label, s => s.InsertText, StringComparer.Ordinal);
        // The length caret - start tells Scintilla how many typed characters the chosen item
        // replaces.
        if (suggestions.Length != 0) AutoCShow(caret - start, string.Join('|', suggestions.Select(s => s.Label)));
    }
}
