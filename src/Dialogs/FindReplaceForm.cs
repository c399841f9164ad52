/*
 * Find-and-replace window over a SQL editor. The Find and Replace tabs share one layout panel,
 * which UpdateMode moves to the selected tab, and only the Replace tab shows the replacement row
 * and replace buttons. The query, replacement and case option are written straight into the shared
 * SqlSearchSettings as the user edits them. Each action fetches the current editor from getEditor
 * and passes it to SqlSearchService with those settings. Prepare reopens the window in a chosen
 * mode, seeded with the editor's selection.
 */
using System.Windows.Forms;
using RedshiftSQLab.Controls;
using RedshiftSQLab.Services;
using System.Drawing;
namespace RedshiftSQLab.Dialogs;

internal sealed class FindReplaceForm : ReferenceForm
{
    private readonly Func<SqlEditor?> getEditor;
    private readonly SqlSearchSettings settings;
    private readonly TextBox queryBox = new() { Dock = DockStyle.Fill, AccessibleName = "検索する文字列" };
    private readonly TextBox replacementBox = new() { Dock = DockStyle.Fill, AccessibleName = "置換後の文字列" };
    /// <summary>
    /// Holds the four buttons made by MakeButton, which UpdateAvailability enables together; the
    /// close button is not in this list.
    /// </summary>
    private readonly List<Button> actionButtons = [];
    private readonly TabControl modes = new() { Dock = DockStyle.Fill };
    private readonly TableLayoutPanel layout = new() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(16, 12, 16, 6), ColumnCount = 2 };
    private readonly Label replacementLabel = new() { Text = "置換後の文字列", AutoSize = true, Anchor = AnchorStyles.Left };
    /// <summary>
    /// Both are assigned in the constructor before the first UpdateMode call, which sets their
    /// visibility.
    /// </summary>
    private Button replaceOneButton = null!;
    private Button replaceAllButton = null!;
    internal FindReplaceForm(Func<SqlEditor?> getEditor, SqlSearchSettings settings)
    {
        this.getEditor = getEditor;
        this.settings = settings;
        // Every construction forces wrapping on and whole-word matching off, overriding whatever
        // the shared settings held; this window has no control for either.
        settings.Wrap = true;
        settings.WholeWord = false;
        Text = "RedshiftSQLab — 検索・置換";
        Name = "FindReplaceWindow";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Font;
        MinimumSize = new Size(720, 0);
        ClientSize = new Size(720, 230);
        modes.TabPages.Add(new TabPage("検索"));
        modes.TabPages.Add(new TabPage("置換"));

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label { Text = "検索する文字列", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(queryBox, 1, 0);
        layout.Controls.Add(replacementLabel, 0, 1);
        layout.Controls.Add(replacementBox, 1, 1);
        queryBox.Text = settings.Query;
        replacementBox.Text = settings.Replacement;
        // Editing the query re-evaluates button availability, since an empty query disables every
        // action.
        queryBox.TextChanged += (_, _) => { settings.Query = queryBox.Text; UpdateAvailability(); };
        replacementBox.TextChanged += (_, _) => settings.Replacement = replacementBox.Text;

        var options = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 8, 0, 8) };
        CheckBox matchCase = new() { Text = "大文字／小文字を区別", AutoSize = true, Checked = settings.MatchCase };
        matchCase.CheckedChanged += (_, _) => settings.MatchCase = matchCase.Checked;
        options.Controls.Add(matchCase);
        layout.Controls.Add(options, 0, 2); layout.SetColumnSpan(options, 2);
        var actions = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.None, WrapContents = false, Margin = Padding.Empty };
        actions.Controls.Add(MakeButton("前を検索", () => Find(true)));
        var nextButton = MakeButton("次を検索", () => Find(false));
        actions.Controls.Add(nextButton);
        replaceOneButton = MakeButton("置換して次へ", ReplaceOne);
        replaceAllButton = MakeButton("すべて置換", ReplaceAll);
        actions.Controls.Add(replaceOneButton); actions.Controls.Add(replaceAllButton);
        ReferenceButton closeButton = new() { Text = "閉じる", AutoSize = true, MinimumSize = new Size(70, 34), DialogResult = DialogResult.Cancel };
        closeButton.Click += (_, _) => Close();
        actions.Controls.Add(closeButton);
        AcceptButton = nextButton; CancelButton = closeButton;
        layout.Controls.Add(actions, 0, 3); layout.SetColumnSpan(actions, 2);
        modes.TabPages[0].Controls.Add(layout);
        Controls.Add(modes);
        modes.SelectedIndexChanged += (_, _) => UpdateMode();
        Shown += (_, _) => { UpdateMode(); CenterToParent(); };
        KeyPreview = true;
        // KeyPreview lets F3 reach the form from any child control: F3 searches forward, Shift+F3
        // backward.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F3) { Find(e.Shift); e.Handled = e.SuppressKeyPress = true; } };
        UpdateMode(); RefreshTarget();
    }
    private void UpdateMode()
    {
        // Returns early while the form or tab control is being torn down.
        if (IsDisposed || Disposing || modes.IsDisposed || modes.TabPages.Count == 0) return;
        bool replace = modes.SelectedIndex == 1;
        var page = modes.SelectedTab ?? modes.TabPages[0];
        // The single layout panel is re-parented into whichever tab is selected, so both tabs show
        // the same boxes.
        if (!ReferenceEquals(layout.Parent, page)) page.Controls.Add(layout);
        replacementLabel.Visible = replacementBox.Visible = replace;
        replaceOneButton.Visible = replaceAllButton.Visible = replace;
        layout.PerformLayout();
        var preferred = layout.GetPreferredSize(new Size(Math.Max(1, ClientSize.Width - 8), 0));
        // Sizes the window to the layout's height at the current width, plus the tab header and a
        // 12-pixel margin, so hiding the replacement row in Find mode shrinks the window.
        ClientSize = new Size(ClientSize.Width, preferred.Height + modes.ItemSize.Height + 12);
    }

    private Button MakeButton(string text, Action action)
    {
        ReferenceButton button = new() { Text = text, AutoSize = true, MinimumSize = new Size(98, 34) };
        button.Click += (_, _) => action();
        actionButtons.Add(button);
        return button;
    }
    internal void Prepare(bool replaceMode, string selectedText)
    {
        // The selection becomes the query only when it is 1 to 512 characters on a single line;
        // otherwise the previous query is kept.
        if (!string.IsNullOrEmpty(selectedText) && selectedText.Length <= 512 && !selectedText.Contains('\n') && !selectedText.Contains('\r'))
            queryBox.Text = selectedText;
        modes.SelectedIndex = replaceMode ? 1 : 0;
        UpdateMode();
        RefreshTarget();
        Activate();
        // When a query is already filled in, replace mode focuses the replacement box; otherwise
        // the query box gets focus, with its text selected.
        var focus = replaceMode && queryBox.Text.Length > 0 ? replacementBox : queryBox;
        focus.Focus(); focus.SelectAll();
    }
    internal void RefreshTarget() => UpdateAvailability();
    private void UpdateAvailability()
    {
        // Actions need both an editor from getEditor and a non-empty query.
        bool ready = getEditor() != null && settings.Query.Length > 0;
        foreach (var button in actionButtons) button.Enabled = ready;
    }
    internal void Find(bool backwards)
    {
        // Repeats the availability check because F3 reaches this method even when the buttons are
        // disabled.
        var editor = getEditor(); if (editor == null || settings.Query.Length == 0) return;
        SqlSearchService.Find(editor, settings, backwards);
    }

    private void ReplaceOne()
    {
        var editor = getEditor(); if (editor == null || settings.Query.Length == 0) return;
        SqlSearchService.ReplaceCurrent(editor, settings);
        // Replaces the current match, then searches forward for the next one; a notice appears
        // when no further match is found.
        if (!SqlSearchService.Find(editor, settings, false).Found) ShowNotice("対象がありません。");
    }

    private void ReplaceAll()
    {
        var editor = getEditor(); if (editor == null || settings.Query.Length == 0) return;
        int count = SqlSearchService.ReplaceAll(editor, settings);
        // The notice reports either that nothing matched or the number of replacements made.
        ShowNotice(count == 0 ? "一致する文字列が見つかりません。" : $"{count:N0}件置換しました。Ctrl+Zでまとめて元に戻せます。");
    }
}
