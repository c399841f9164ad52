/*
 * Drives the main window as a user would, through Ui commands and answered dialogs. Type replaces
 * the active editor's text and pumps messages so that styling and state handlers run before any
 * assert. Append inserts at the end through the selection, as typing does. The tests cover startup
 * through Program.Main, file encoding and line endings, edits as single undo steps, find and
 * replace, formatting, colouring, completion, the version dialog, and SqlSearchService called
 * directly on a bare Scintilla.
 */
using System.Reflection;
using System.Text;
using RedshiftSQLab.Controls;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;
using ScintillaNET;

namespace RedshiftSQLab.Tests;

/// <summary>The editing jobs through the main window, as a user drives them.</summary>
public class EditorTests
{
    /// <summary>
    /// Returns the editor, so callers can set selections on the same control later.
    /// </summary>
    private static SqlEditor Type(Form1 window, string text)
    {
        var editor = window.ActiveDocument!.Editor;
        editor.Text = text;
        Ui.Pump();
        return editor;
    }

    private static void Append(SqlEditor editor, string text)
    {
        // Puts the caret at the end with an empty selection; replacing that selection is an
        // insertion that goes through the undo history.
        editor.SetEmptySelection(editor.TextLength);
        editor.ReplaceSelection(text);
    }

    [Fact]
    public void ProgramStartsTheMainWindowAndClearsStaleResults()
    {
        // A result folder holding owner.lock, backdated two days, must be deleted by startup.
        var stale = Path.Combine(DiskResultRows.DefaultRoot, "result-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stale);
        File.WriteAllText(Path.Combine(stale, "owner.lock"), "");
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
        string? title = null;
        ToolStripMenuItem[] items = [];
        Ui.Run(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // Main blocks while it runs the message loop. This timer waits for the window to
            // become visible, records the first tab title and every menu's drop-down items, then
            // closes the window so Main returns.
            timer.Tick += (_, _) => { if (Application.OpenForms.OfType<Form1>().FirstOrDefault() is { Visible: true } window) { title = window.ActiveDocument?.Text; items = [.. window.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>())]; timer.Stop(); window.Close(); } };
            timer.Start();
            // Main is non-public and static, so it is found and invoked by reflection.
            typeof(Form1).Assembly.GetType("RedshiftSQLab.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        });
        Assert.False(Directory.Exists(stale));
        Assert.Equal("SQL 1", title);
        // All 34 drop-down items across the menus must carry an image.
        Assert.Equal(34, items.Length);
        Assert.All(items, item => Assert.NotNull(item.Image));
    }

    [Fact]
    public void FilesOpenSaveAndRefuseToOverwriteAChangeOnDisk()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
        // Code page 932 with CRLF endings. The editor shows LF only, and saving writes both the
        // encoding and the CRLF endings back.
        File.WriteAllBytes(path, Encoding.GetEncoding(932).GetBytes("SELECT '日本';\r\n"));
        Ui.WithWindow(window =>
        {
            window.OpenFile(path);
            var document = window.ActiveDocument!;
            Assert.Equal("SELECT '日本';\n", document.Editor.Text);
            Append(document.Editor, "SELECT 2;\n");
            // A trailing asterisk on the tab title marks unsaved changes.
            Assert.EndsWith(" *", document.Text);
            Ui.Command(window, "save");
            Assert.Equal("SELECT '日本';\r\nSELECT 2;\r\n", File.ReadAllText(path, Encoding.GetEncoding(932)));
            Assert.False(document.IsDirty);
            // Once the file is changed on disk after a save, the next save asks first; answering
            // No leaves the disk text alone.
            File.WriteAllText(path, "changed elsewhere");
            Append(document.Editor, "SELECT 3;\n");
            Ui.Answer(() => Ui.Command(window, "save"), DialogResult.No);
            Assert.Equal("changed elsewhere", File.ReadAllText(path));
            // Closing the changed tab asks first; cancelling keeps it open.
            Ui.Answer(() => Ui.Command(window, "close"), DialogResult.Cancel);
            Assert.Same(document, window.ActiveDocument);
            Ui.Command(window, "new");
            Assert.Equal(2, window.Documents.Count());
        });
    }

    [Fact]
    public void EditCommandsActOnTheActiveEditorAsUndoSteps()
    {
        Ui.WithWindow(window =>
        {
            var editor = Type(window, "select a from t");
            // SetSelection takes the caret, then the anchor. Positions 6 and 0 select the first
            // word, "select".
            editor.SetSelection(6, 0);
            Ui.Command(window, "upper");
            Assert.Equal("SELECT a from t", editor.Text);
            Ui.Command(window, "undo");
            Assert.Equal("select a from t", editor.Text);
            Ui.Command(window, "redo");
            Ui.Command(window, "selectAll");
            Ui.Command(window, "lower");
            Assert.Equal("select a from t", editor.Text);
            // Positions 8 and 7 select the single "a". Cutting it and pasting twice yields "aa".
            // Positions 9 and 7 then select both letters for delete, which leaves two spaces.
            editor.SetSelection(8, 7);
            Ui.Command(window, "cut");
            Ui.Command(window, "paste");
            Ui.Command(window, "paste");
            Assert.Equal("select aa from t", editor.Text);
            editor.SetSelection(9, 7);
            Ui.Command(window, "delete");
            Assert.Equal("select  from t", editor.Text);
            // A selection that ends at a line end, with more lines after it, is replaced too.
            Type(window, "select alpha, beta from gamma;\nwhere delta = 1;");
            // Positions 30 and 7 select "alpha, beta from gamma;" up to the line end. The two-line
            // paste replaces it and leaves the caret at 7 plus 5, which is 12.
            editor.SetSelection(30, 7);
            Clipboard.SetText("x1\nx2");
            Ui.Command(window, "paste");
            Assert.Equal(("select x1\nx2\nwhere delta = 1;", 12), (editor.Text, editor.CurrentPosition));
            Ui.Command(window, "undo");
            Assert.Equal("select alpha, beta from gamma;\nwhere delta = 1;", editor.Text);
        });
    }

    [Fact]
    public void FindAndReplaceGoThroughTheDialog()
    {
        Ui.WithWindow(window =>
        {
            var editor = Type(window, "select id from a; select id from b;");
            // Selects the first "id" before opening the dialog. findNext then moves to the second
            // "id" at position 25, after "select id from a; select ".
            editor.SetSelection(9, 7);
            Ui.Command(window, "replace");
            var dialog = Application.OpenForms.OfType<FindReplaceForm>().Single();
            Ui.All<TextBox>(dialog).Single(box => box.AccessibleName == "置換後の文字列").Text = "code";
            Ui.Command(window, "findNext");
            Assert.Equal(25, editor.SelectionStart);
            var replaceAll = Ui.All<Button>(dialog).Single(button => button.Text == "すべて置換");
            // Replace-all shows a notice, which is answered OK. Both matches are replaced.
            Ui.Answer(() => replaceAll.PerformClick(), DialogResult.OK);
            Assert.Equal("select code from a; select code from b;", editor.Text);
        });
    }

    [Fact]
    public void FormatRewritesTheSelectionOrTheWholeText()
    {
        Ui.WithWindow(window =>
        {
            var editor = Type(window, "select a,b from t where x=1 and y=2");
            Ui.Command(window, "format");
            // With no selection, the whole text is formatted. Each clause keyword gets its own
            // line, its items are indented four spaces, and "and" starts a new indented line.
            Assert.Equal("select\n    a,\n    b\nfrom\n    t\nwhere\n    x=1\n    and y=2", editor.Text);
            Ui.Command(window, "undo");
            Assert.Equal("select a,b from t where x=1 and y=2", editor.Text);
            Type(window, "select a, b\nfrom t where x = 1 and y = 2\norder by a;");
            // Positions 40 and 19 select "where x = 1 and y = 2", from the start of "where" to the
            // line end. Only that span is reformatted, and one undo restores both the text and the
            // caret at 40.
            editor.SetSelection(40, 19);
            Ui.Command(window, "format");
            Assert.Equal("select a, b\nfrom t where\n    x = 1\n    and y = 2\norder by a;", editor.Text);
            Ui.Command(window, "undo");
            Assert.Equal(("select a, b\nfrom t where x = 1 and y = 2\norder by a;", 40), (editor.Text, editor.CurrentPosition));
            Type(window, "select 'open");
            // An unterminated string literal makes format show a notice and leave the text
            // unchanged.
            Ui.Answer(() => Ui.Command(window, "format"), DialogResult.OK);
            Assert.Equal("select 'open", editor.Text);
        });
    }

    [Fact]
    public void TypedSqlIsColouredAndBracesMatch()
    {
        Ui.WithWindow(window =>
        {
            var editor = Type(window, "SELECT count(*) -- note\nFROM t /* a\nb */ WHERE s = 'x'");
            // The caret sits just after the open bracket at 12, so brace matching pairs it with
            // the close bracket at 14.
            editor.SetEmptySelection(13);
            Ui.Pump();
            Assert.Equal((int)SqlStyle.Keyword, editor.GetStyleAt(0));
            // Position 7 is "count", styled as a function. Position 18 lies inside the line
            // comment.
            Assert.Equal((int)SqlStyle.Function, editor.GetStyleAt(7));
            Assert.Equal((int)SqlStyle.Comment, editor.GetStyleAt(18));
            // The block comment runs across the line break. WHERE after it is a keyword again.
            Assert.Equal((int)SqlStyle.Comment, editor.GetStyleAt(editor.Text.IndexOf("b */")));
            Assert.Equal((int)SqlStyle.Keyword, editor.GetStyleAt(editor.Text.IndexOf("WHERE")));
            Assert.Equal((int)SqlStyle.String, editor.GetStyleAt(editor.Text.IndexOf("'x'")));
            Assert.Equal(14, editor.BraceMatch(12));
        });
    }

    [Fact]
    public void CompletionOffersKeywordsAndInsertsTheChoice()
    {
        Ui.WithWindow(window =>
        {
            var editor = Type(window, "sel");
            editor.SetEmptySelection(3);
            // The editor needs focus for the list to open. AutoCComplete accepts the first offer
            // and replaces the typed prefix "sel" with upper-case SELECT.
            editor.Focus();
            Ui.Command(window, "complete");
            Ui.Until(() => editor.AutoCActive);
            editor.AutoCComplete();
            Assert.Equal("SELECT", editor.Text);
        });
    }

    [Fact]
    public void VersionDialogShowsTheAssemblyVersion()
    {
        Ui.WithWindow(window => Ui.Dialog<AboutForm>(() => Ui.Command(window, "version"), dialog =>
        {
            Assert.Contains(Ui.All<Label>(dialog), label => label.Text == "バージョン 1.0.0");
            dialog.Close();
        }));
    }

    /// <summary>
    /// The columns are text, caret, backwards, wrap, match case, expected selection start (-1 for
    /// none) and wrapped. Searching forward from the end of "a b a" finds position 0 only when wrap
    /// is on. Searching backward from 0 in "xa b A" with match case wraps past "A" and lands on the
    /// "a" at 1. Searching backward from 3 without wrap finds position 1 directly.
    /// </summary>
    [Theory]
    [InlineData("a b a", 5, false, true, false, 0, true)]
    [InlineData("a b a", 5, false, false, false, -1, false)]
    [InlineData("xa b A", 0, true, true, true, 1, true)]
    [InlineData("xa b A", 3, true, false, false, 1, false)]
    public void SearchWrapsOnlyWhenAsked(string text, int caret, bool backwards, bool wrap, bool matchCase, int found, bool wrapped)
    {
        Ui.Run(() =>
        {
            using var editor = new Scintilla { Text = text };
            editor.SetEmptySelection(caret);
            var result = SqlSearchService.Find(editor, new SqlSearchSettings { Query = "a", Wrap = wrap, MatchCase = matchCase }, backwards);
            Assert.Equal((found >= 0, wrapped), (result.Found, result.Wrapped));
            if (found >= 0) Assert.Equal(found, editor.SelectionStart);
        });
    }

    [Fact]
    public void ReplaceAllDoesNotReplaceItsOwnOutputAndUndoesAsOneStep()
    {
        Ui.Run(() =>
        {
            using var editor = new Scintilla { Text = "ab ab" };
            // Clearing the undo history first means the single Undo below must revert the whole
            // replace-all.
            editor.EmptyUndoBuffer();
            // The replacement contains the query. A count of 2 and the result text show that
            // inserted text is never searched again.
            Assert.Equal(2, SqlSearchService.ReplaceAll(editor, new SqlSearchSettings { Query = "ab", Replacement = "abab" }));
            Assert.Equal("abab abab", editor.Text);
            editor.Undo();
            Assert.Equal("ab ab", editor.Text);
        });
    }
}
