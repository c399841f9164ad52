/*
 * Tab page holding one SQL editor, the file state behind it, and a separate ResultSurface panel
 * with result and log tabs plus a stop button. The dirty state comes from the editor's save point,
 * which LoadFile and MarkSaved reset; RefreshTitle turns that state into the tab caption. Text
 * inserted from the result grid is placed at the editor's selection.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Controls;

internal sealed class SqlDocument : TabPage
{
    /// <summary>
    /// Only the newest 40 entries are kept, so the 41st append drops the oldest. Each append
    /// rewrites the whole text box.
    /// </summary>
    private readonly Queue<string> logEntries = [];
    private readonly TextBox queryLog = new()
    {
        Name = "queryLog",
        AccessibleName = "実行ログ",
        Multiline = true,
        ReadOnly = true,
        Dock = DockStyle.Fill,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
    };

    internal SqlEditor Editor { get; }
    internal QueryResultView ResultGrid { get; } = new();

    internal void AppendLog(string message)
    {
        logEntries.Enqueue($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}");
        while (logEntries.Count > 40) logEntries.Dequeue();
        queryLog.Text = string.Join(Environment.NewLine, logEntries);
        // The caret is moved to the end and scrolled so the newest entry stays visible.
        queryLog.SelectionStart = queryLog.TextLength;
        queryLog.ScrollToCaret();
    }
    internal Panel ResultSurface { get; } = new() { Dock = DockStyle.Fill };
    internal ReferenceButton StopButton { get; } = new()
    {
        Text = "中止",
        Accent = "danger",
        Enabled = false,
        AccessibleName = "SQL実行を中止",
    };
    internal TabControl Results { get; } = new()
    {
        Dock = DockStyle.Fill,
        AccessibleName = "SQL実行結果とログ",
    };
    internal string UntitledName { get; }
    internal string? FilePath { get; private set; }
    /// <summary>
    /// A new document uses NewFileEncoding and CRLF until a file is loaded into it.
    /// </summary>
    internal Encoding FileEncoding { get; private set; } = SqlFileService.NewFileEncoding;
    internal string FileNewLine { get; private set; } = "\r\n";
    /// <summary>
    /// This is the digest supplied when the file was loaded or saved. It is null for a document
    /// that has never been loaded or saved.
    /// </summary>
    internal byte[]? FileDigest { get; private set; }
    internal bool IsDirty => Editor.Modified;
    internal string DisplayName => FilePath is not null ? Path.GetFileName(FilePath) : UntitledName;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    internal string ExecutionStatus { get; set; } = "実行結果：未実行";

    internal SqlDocument(int number, SqlSyntaxDefinition syntax)
    {
        Editor = new SqlEditor(syntax);
        // Empty text is ignored. Otherwise the text replaces the selection, and focus returns to
        // the editor with the caret scrolled into view.
        ResultGrid.InsertText += text =>
        {
            if (text.Length == 0) return;
            Editor.ReplaceSelection(text);
            Editor.Focus();
            Editor.ScrollCaret();
        };
        UntitledName = $"SQL {number}";
        Name = $"sqlDocument{number}";
        Text = UntitledName;
        Padding = new Padding(0);
        Controls.Add(Editor);
        Editor.AccessibleName = $"{UntitledName} SQL入力欄";
        var resultsTab = new TabPage("実行結果") { BackColor = Color.White };
        resultsTab.Controls.Add(ResultGrid);
        var logTab = new TabPage("ログ");
        logTab.Controls.Add(queryLog);
        Results.TabPages.AddRange([resultsTab, logTab]);
        ReferenceTheme.Apply(Results);
        ReferenceTheme.Tabs(Results, "#008b87", "#e8f2f0", false);
        ResultSurface.Controls.Add(Results);
        ResultSurface.Controls.Add(StopButton);
        // The stop button's position depends on the panel width, so it is laid out again on every
        // resize.
        ResultSurface.SizeChanged += (_, _) => LayoutResultToolbar();
        LayoutResultToolbar();
    }

    internal void LoadFile(SqlFileContent file)
    {
        Editor.Text = file.Text;
        // The undo history is cleared so undo cannot bring back the previous text. The save point
        // set afterwards marks the loaded text as unmodified.
        Editor.EmptyUndoBuffer();
        FilePath = file.Path;
        FileEncoding = file.Encoding;
        FileNewLine = file.NewLine;
        FileDigest = file.Digest;
        Editor.SetSavePoint();
        RefreshTitle();
    }

    internal void MarkSaved(string path, byte[] digest)
    {
        FilePath = Path.GetFullPath(path);
        FileDigest = digest;
        Editor.SetSavePoint();
        RefreshTitle();
    }

    internal void RefreshTitle()
    {
        // A modified document shows a trailing marker, for example "query.sql *". The tooltip
        // falls back to a fixed text when there is no path.
        Text = DisplayName + (IsDirty ? " *" : "");
        ToolTipText = FilePath ?? "未保存のSQL";
    }

    protected override void Dispose(bool disposing)
    {
        // ResultSurface is disposed here explicitly, and it takes Results and StopButton with it.
        if (disposing) ResultSurface.Dispose();
        base.Dispose(disposing);
    }

    private void LayoutResultToolbar()
    {
        float scale = PlatformGaps.SystemDpi / 96.0f;
        // The tab height is 34 pixels at 96 DPI, or 51 pixels at 144 DPI. ItemSize is assigned
        // only when it differs, which avoids needless relayout.
        int tabHeight = (int)Math.Ceiling(34 * scale);
        if (Results.ItemSize.Height != tabHeight)
            Results.ItemSize = new Size(80, tabHeight);
        var preferred = StopButton.GetPreferredSize(Size.Empty);
        // The button is right-aligned with a 6-pixel margin, and x is clamped at 0 for narrow
        // panels. For example, with width 500, a preferred width of 60 and scale 1, the bounds are
        // x 434, y 2, height 30.
        StopButton.SetBounds(
            Math.Max(0, ResultSurface.ClientSize.Width - preferred.Width - (int)(6 * scale)),
            (int)(2 * scale),
            preferred.Width,
            tabHeight - (int)(4 * scale));
        // Results fills the panel, so the button is brought to front to stay visible over its tab
        // strip.
        StopButton.BringToFront();
    }
}
