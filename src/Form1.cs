/*
 * Builds the main window and sends every menu item and toolbar button through RunCommandAsync by a
 * command name, so both share one handler and one enabled state. Each tab is a SqlDocument. The
 * running map ties a tab to its in-flight QueryOperation, and UpdateCommands reads that map, the
 * connection and the export token after every command. The single OdbcConnection comes from the
 * connect dialog and is shared by tab execution, the explorer's metadata reads and the import
 * dialog, with connectionGate letting one use through at a time. Exports write a retained copy of
 * a result on a worker thread, and each run is appended to the history after the tab is freed.
 */
using System.Data.Odbc;
using System.Diagnostics;
using RedshiftSQLab.Controls;
using RedshiftSQLab.Dialogs;
using RedshiftSQLab.Services;

namespace RedshiftSQLab;

/// <summary>
/// Main window: SQL tabs with their results, the object explorer, menus and toolbar for every
/// command of CommandIcons, and the one warehouse connection all tabs share.
/// </summary>
internal sealed class Form1 : ReferenceForm
{
    /// <summary>
    /// Opened through the shell by the homepage command, which the about dialog also triggers.
    /// </summary>
    internal const string Homepage = "https://author.example";
    private readonly SqlSyntaxDefinition syntax;
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill, AccessibleName = "SQLタブ" };
    private readonly Panel resultHost = new() { Dock = DockStyle.Fill };
    private readonly SplitContainer editorSplit = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    private readonly SplitContainer mainSplit = new() { Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel connectionStatus = new() { Text = "未接続" };
    private readonly ToolStripStatusLabel executionStatus = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Filled by MenuGroup and keyed by command name; the toolbar and UpdateCommands look items up
    /// here, so a name that no menu registered throws KeyNotFoundException while the window is
    /// built.
    /// </summary>
    private readonly Dictionary<string, ToolStripMenuItem> menuItems = [];
    /// <summary>
    /// A tab appears here only while its statement runs, so membership is the busy test;
    /// ExecuteAsync removes it in its finally block.
    /// </summary>
    private readonly Dictionary<SqlDocument, QueryOperation> running = [];
    // One OdbcConnection never runs two commands at once, so every use waits here.
    private readonly SemaphoreSlim connectionGate = new(1, 1);
    /// <summary>
    /// Shared by the find window and the F3 commands, so find next reuses the last query without
    /// reopening the dialog.
    /// </summary>
    private readonly SqlSearchSettings searchSettings = new();
    private FindReplaceForm? findForm;
    /// <summary>
    /// Non-null exactly while an export runs; it blocks a second export and a normal window close.
    /// </summary>
    private CancellationTokenSource? exporting;
    /// <summary>
    /// Replaced by whatever the S3 dialog returns and handed to the import dialog.
    /// </summary>
    private S3Settings s3Settings = new();
    /// <summary>
    /// Incremented before each new tab, so the first tab gets 1 and numbers of closed tabs are
    /// never reused.
    /// </summary>
    private int documentNumber;

    internal ObjectExplorer Explorer { get; }
    internal OdbcConnection? Connection { get; private set; }
    internal ConnectionSettings? CurrentSettings { get; private set; }
    internal SqlDocument? ActiveDocument => tabs.SelectedTab as SqlDocument;
    internal IEnumerable<SqlDocument> Documents => tabs.TabPages.OfType<SqlDocument>();

    internal Form1()
    {
        Text = "RedshiftSQLab";
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(800, 500);
        StartPosition = FormStartPosition.CenterScreen;
        // The syntax must exist before the explorer because the explorer takes its reserved words;
        // a load error is only shown in Load, once the window is visible.
        syntax = LoadSyntax(out var syntaxError);
        // The explorer's catalog queries go through ReadMetadataAsync, so they queue on the same
        // gate as tab execution.
        Explorer = new ObjectExplorer(ReadMetadataAsync) { Dock = DockStyle.Fill, ReservedWords = syntax.ReservedWords };
        Explorer.InsertSql += sql => InsertIntoEditor(sql);

        var menu = new MenuStrip { Dock = DockStyle.Top };
        menu.Items.Add(MenuGroup("ファイル(&F)",
            ("new", "新規(&N)", Keys.Control | Keys.N), ("open", "開く(&O)…", Keys.Control | Keys.O),
            ("save", "保存(&S)", Keys.Control | Keys.S), ("saveAs", "名前を付けて保存(&A)…", Keys.Control | Keys.Shift | Keys.S), null,
            ("close", "閉じる(&C)", Keys.Control | Keys.W), ("closeAll", "すべて閉じる(&L)", Keys.None), null,
            ("exportCsv", "CSVに出力…", Keys.None), ("exportExcel", "Excelに出力…", Keys.None), ("cancelExport", "出力を中止", Keys.None), null,
            ("exit", "終了(&X)", Keys.None)));
        // The editor handles its own clipboard and undo keys, so these items only display them and
        // text boxes elsewhere keep their usual keys.
        menu.Items.Add(MenuGroup("編集(&E)",
            ("undo", "元に戻す(&U)", Keys.None), ("redo", "やり直し(&R)", Keys.None), null,
            ("cut", "切り取り(&T)", Keys.None), ("copy", "コピー(&C)", Keys.None), ("paste", "貼り付け(&P)", Keys.None),
            ("delete", "削除(&D)", Keys.None), ("selectAll", "すべて選択(&A)", Keys.None), null,
            ("find", "検索(&F)…", Keys.Control | Keys.F), ("findNext", "次を検索", Keys.F3), ("findPrevious", "前を検索", Keys.Shift | Keys.F3),
            ("replace", "置換(&H)…", Keys.Control | Keys.H), null,
            ("upper", "大文字に変換", Keys.Control | Keys.Shift | Keys.U), ("lower", "小文字に変換", Keys.Control | Keys.U),
            ("format", "SQLを整形", Keys.Control | Keys.Shift | Keys.F), ("complete", "入力補完", Keys.None)));
        menu.Items.Add(MenuGroup("SQL(&Q)",
            ("connect", "接続(&C)…", Keys.None), ("disconnect", "切断(&D)", Keys.None), null,
            ("execute", "実行(&E)", Keys.F5), ("cancel", "実行を中止", Keys.None), null,
            ("history", "SQL履歴(&H)…", Keys.Control | Keys.Shift | Keys.H)));
        menu.Items.Add(MenuGroup("ツール(&T)", ("s3", "S3設定(&S)…", Keys.None), ("import", "CSVからインポート(&I)…", Keys.None)));
        menu.Items.Add(MenuGroup("ヘルプ(&H)", ("homepage", "作者のHP", Keys.None), ("version", "バージョン情報(&V)", Keys.None)));
        // These items set no ShortcutKeys, so the text is display only; Alt+F4 closes the window
        // on its own and ends in the same FormClosing checks as the exit item.
        foreach (var (command, keys) in new[] { ("undo", "Ctrl+Z"), ("redo", "Ctrl+Y"), ("cut", "Ctrl+X"), ("copy", "Ctrl+C"), ("paste", "Ctrl+V"), ("delete", "Del"), ("selectAll", "Ctrl+A"), ("complete", "Ctrl+Space"), ("exit", "Alt+F4") })
            menuItems[command].ShortcutKeyDisplayString = keys;
        MainMenuStrip = menu;

        var toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(16, 16) };
        // Every name must already be registered by the menus above; a bar becomes a separator.
        foreach (var command in "new open save | undo redo | find replace format | connect disconnect execute cancel | history exportCsv exportExcel | s3 import".Split(' '))
        {
            if (command == "|") { toolbar.Items.Add(new ToolStripSeparator()); continue; }
            var item = menuItems[command];
            // The label is the menu text before the first parenthesis, minus a trailing ellipsis:
            // "開く(&O)…" becomes "開く", "CSVに出力…" becomes "CSVに出力". Clicking calls PerformClick, so
            // the button takes the menu item's path.
            var button = new ToolStripButton(item.Text.Split('(')[0].TrimEnd('…'), item.Image, (_, _) => item.PerformClick()) { Name = "tool_" + command, DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
            // The button only mirrors its menu item, so UpdateCommands never has to touch the
            // toolbar.
            item.EnabledChanged += (_, _) => button.Enabled = item.Enabled;
            toolbar.Items.Add(button);
        }

        var status = new StatusStrip();
        status.Items.AddRange([executionStatus, connectionStatus]);

        ReferenceTheme.Tabs(tabs, "#315ca8", "#e6ecf5", closable: true);
        tabs.MouseDown += (_, e) =>
        {
            // Either the themed close glyph or a middle click on the tab closes it; the loop
            // returns after the first hit because closing shifts the remaining indices.
            for (int index = 0; index < tabs.TabCount; index++)
                if (ReferenceTheme.TabCloseBounds(tabs, index).Contains(e.Location) || e.Button == MouseButtons.Middle && tabs.GetTabRect(index).Contains(e.Location))
                {
                    CloseDocument((SqlDocument)tabs.TabPages[index]);
                    return;
                }
        };
        tabs.SelectedIndexChanged += (_, _) => ShowActiveDocument();
        editorSplit.Panel1.Controls.Add(tabs);
        editorSplit.Panel2.Controls.Add(resultHost);
        mainSplit.Panel1.Controls.Add(Explorer);
        mainSplit.Panel2.Controls.Add(editorSplit);
        Controls.Add(mainSplit);
        Controls.Add(toolbar);
        // Docking runs in reverse order of adding, so the status strip and menu take their edges
        // first, then the toolbar, and the fill split added first gets the rest.
        Controls.Add(menu);
        Controls.Add(status);
        Load += (_, _) =>
        {
            // Sizes are final only at Load; with an editor split 700 pixels high, the tabs get 385
            // and the results the remainder.
            mainSplit.SplitterDistance = 340;
            editorSplit.SplitterDistance = (int)(editorSplit.Height * 0.55);
            if (syntaxError is not null) ShowError(syntaxError, "色分け設定を読み込めませんでした。既定の設定で表示します。");
        };
        Shown += (_, _) => ActiveDocument?.Editor.Focus();
        // An Application.Exit call skips both the export guard and the unsaved-changes prompts.
        FormClosing += (_, e) =>
        {
            // Ending the process during an export would leave its temporary file behind.
            if (exporting is not null && e.CloseReason != CloseReason.ApplicationExitCall) { e.Cancel = true; ShowNotice("出力中です。出力を中止してから終了してください。"); }
            else e.Cancel = e.CloseReason != CloseReason.ApplicationExitCall && !ConfirmCloseAll();
        };
        // The window always keeps at least one tab; closing the last one or closing all adds a
        // fresh blank tab.
        AddDocument();
        UpdateCommands();
    }

    /// <summary>
    /// A missing file gives the defaults silently; an unreadable or invalid file gives the defaults
    /// and hands the exception back, and any other exception escapes the constructor.
    /// </summary>
    private static SqlSyntaxDefinition LoadSyntax(out Exception? error)
    {
        error = null;
        string path = Path.Combine(AppContext.BaseDirectory, "setting", "redshift_syntax.json");
        if (!File.Exists(path)) return SqlSyntaxDefinition.Defaults();
        try { return SqlSyntaxDefinition.Load(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { error = ex; return SqlSyntaxDefinition.Defaults(); }
    }

    private ToolStripMenuItem MenuGroup(string text, params (string Command, string Text, Keys Keys)?[] entries)
    {
        var menu = new ToolStripMenuItem(text);
        foreach (var entry in entries)
        {
            // A null entry becomes a separator; every other entry becomes an item whose Click runs
            // RunCommandAsync with its command name.
            if (entry is not var (command, label, keys)) { menu.DropDownItems.Add(new ToolStripSeparator()); continue; }
            var item = new ToolStripMenuItem(label, ButtonIcon(command)) { Name = command, ShortcutKeys = keys };
            item.Click += async (_, _) => await RunCommandAsync(command);
            // A repeated command name overwrites the earlier entry, leaving the earlier item in
            // its menu but outside UpdateCommands.
            menuItems[command] = item;
            menu.DropDownItems.Add(item);
        }
        return menu;
    }

    /// <summary>Runs one command of CommandIcons; any failure is shown, never thrown.</summary>
    internal async Task RunCommandAsync(string command)
    {
        // Read once, so every editor command acts on the tab that was active when the command
        // started.
        var editor = ActiveDocument?.Editor;
        try
        {
            switch (command)
            {
                case "new": AddDocument(); break;
                case "open": OpenFiles(); break;
                case "save": if (ActiveDocument is { } document) Save(document, false); break;
                case "saveAs": if (ActiveDocument is { } target) Save(target, true); break;
                case "close": if (ActiveDocument is { } closing) CloseDocument(closing); break;
                // Every tab is confirmed before any is removed; one cancel leaves all tabs open,
                // and a blank tab replaces them after removal.
                case "closeAll": if (ConfirmCloseAll()) { foreach (var each in Documents.ToArray()) RemoveDocument(each); AddDocument(); } break;
                case "exit": Close(); break;
                case "undo": editor?.Undo(); break;
                case "redo": editor?.Redo(); break;
                case "cut": editor?.Cut(); break;
                case "copy": editor?.Copy(); break;
                case "paste": editor?.Paste(); break;
                case "delete": editor?.Clear(); break;
                case "selectAll": editor?.SelectAll(); break;
                case "upper" or "lower": if (editor is not null) ConvertCase(editor, command == "upper"); break;
                case "find" or "replace": ShowFind(command == "replace"); break;
                case "findNext" or "findPrevious":
                    if (searchSettings.Query.Length == 0) ShowFind(false);
                    else if (editor is not null && !SqlSearchService.Find(editor, searchSettings, command == "findPrevious").Found) ShowNotice("一致する文字列が見つかりません。");
                    break;
                case "format": if (editor is not null) Format(editor); break;
                case "complete": editor?.ShowCompletions(); break;
                case "connect": Connect(); break;
                case "disconnect": Disconnect(); break;
                case "execute": await ExecuteAsync(); break;
                // Only a request: ExecuteAsync sees the resulting failure and reports it as
                // stopped rather than failed.
                case "cancel": if (ActiveDocument is { } stopping && running.TryGetValue(stopping, out var operation)) await operation.RequestCancelAsync(); break;
                case "history": ShowHistory(); break;
                case "exportCsv" or "exportExcel": await ExportAsync(command == "exportExcel"); break;
                case "cancelExport": exporting?.Cancel(); break;
                case "s3": ShowS3Settings(); break;
                case "import": ShowImport(); break;
                case "homepage": Process.Start(new ProcessStartInfo(Homepage) { UseShellExecute = true }); break;
                // The about dialog's link result is discarded because RunCommandAsync reports its
                // own errors.
                case "version": using (var about = new AboutForm(() => _ = RunCommandAsync("homepage"))) about.ShowDialog(this); break;
            }
        }
        catch (Exception ex) { ShowError(ex); }
        // Runs after failures too, so enabled states follow any change a failed command still
        // made.
        UpdateCommands();
    }

    private void UpdateCommands()
    {
        // Busy is judged for the active tab only, while disconnect waits until no tab anywhere is
        // running.
        bool connected = Connection is not null, busy = ActiveDocument is { } document && running.ContainsKey(document);
        menuItems["connect"].Enabled = menuItems["import"].Enabled = true;
        menuItems["disconnect"].Enabled = connected && running.Count == 0;
        menuItems["execute"].Enabled = !busy;
        menuItems["cancel"].Enabled = busy;
        menuItems["cancelExport"].Enabled = exporting is not null;
        menuItems["exportCsv"].Enabled = menuItems["exportExcel"].Enabled = exporting is null;
    }

    internal SqlDocument AddDocument(string? text = null)
    {
        var document = new SqlDocument(++documentNumber, syntax);
        // Text given here is the tab's starting state, so undo cannot empty it and the editor
        // counts it as unmodified.
        if (text is not null) { document.Editor.Text = text; document.Editor.EmptyUndoBuffer(); document.Editor.SetSavePoint(); }
        document.Editor.TextChanged += (_, _) => document.RefreshTitle();
        document.Editor.MetadataCompletions = Explorer.CompletionItems;
        document.Editor.PrepareCompletions = Explorer.PrepareCompletionsAsync;
        // Each tab's stop button cancels only that tab's own run.
        document.StopButton.Click += async (_, _) => { if (running.TryGetValue(document, out var operation)) await operation.RequestCancelAsync(); };
        tabs.TabPages.Add(document);
        ReferenceTheme.Apply(document);
        tabs.SelectedTab = document;
        ShowActiveDocument();
        document.Editor.Focus();
        return document;
    }

    /// <summary>The active tab's results surface sits under the editor; SqlDocument leaves it to the window.</summary>
    private void ShowActiveDocument()
    {
        var document = ActiveDocument;
        // The check keeps the current surface in place instead of clearing and re-adding it on
        // every refresh.
        if (document is not null && !resultHost.Controls.Contains(document.ResultSurface))
        {
            resultHost.Controls.Clear();
            resultHost.Controls.Add(document.ResultSurface);
        }
        findForm?.RefreshTarget();
        UpdateStatus();
        UpdateCommands();
    }

    private void UpdateStatus()
    {
        executionStatus.Text = ActiveDocument?.ExecutionStatus ?? "";
        connectionStatus.Text = CurrentSettings is null ? "未接続" : "接続中：" + ConnectionName;
        Text = CurrentSettings is null ? "RedshiftSQLab" : $"RedshiftSQLab — {ConnectionName}";
    }

    /// <summary>
    /// Without a saved name the label is built from the fields, for example user u, host h, port
    /// 1234 and database d give "u@h:1234/d".
    /// </summary>
    private string ConnectionName => CurrentSettings is null ? ""
        : CurrentSettings.ConnectionName.Length > 0 ? CurrentSettings.ConnectionName : $"{CurrentSettings.User}@{CurrentSettings.Host}:{CurrentSettings.Port}/{CurrentSettings.Database}";

    private void OpenFiles()
    {
        using var dialog = new OpenFileDialog { Filter = "SQLファイル (*.sql)|*.sql|すべてのファイル (*.*)|*.*", Multiselect = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        foreach (var path in dialog.FileNames) OpenFile(path);
    }

    internal void OpenFile(string path)
    {
        var full = Path.GetFullPath(path);
        // A file already open is brought forward instead of being opened twice.
        if (Documents.FirstOrDefault(d => string.Equals(d.FilePath, full, StringComparison.OrdinalIgnoreCase)) is { } open) { tabs.SelectedTab = open; return; }
        var content = SqlFileService.Read(full);
        // An untitled, unchanged and empty active tab is reused for the file; anything else gets a
        // new tab.
        var document = ActiveDocument is { FilePath: null, IsDirty: false } blank && blank.Editor.TextLength == 0 ? blank : AddDocument();
        document.LoadFile(content);
    }

    /// <summary>Returns false when the user cancelled or the save failed.</summary>
    internal bool Save(SqlDocument document, bool saveAs)
    {
        string? path = document.FilePath;
        if (saveAs || path is null)
        {
            using var dialog = new SaveFileDialog { Filter = "SQLファイル (*.sql)|*.sql|すべてのファイル (*.*)|*.*", FileName = document.DisplayName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase) ? document.DisplayName : document.DisplayName + ".sql" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            path = dialog.FileName;
        }
        // Another program's change since the file was read is never overwritten without asking.
        var expected = string.Equals(Path.GetFullPath(path), document.FilePath, StringComparison.OrdinalIgnoreCase) ? document.FileDigest : null;
        try
        {
            byte[] digest;
            try { digest = SqlFileService.Save(path, document.Editor.Text, document.FileEncoding, document.FileNewLine, expected); }
            catch (SqlFileChangedException changed)
            {
                if (MessageBox.Show(this, changed.Message + "\n上書きしますか？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
                // Passing null skips the change check, so the user's yes overwrites the other
                // program's change.
                digest = SqlFileService.Save(path, document.Editor.Text, document.FileEncoding, document.FileNewLine, null);
            }
            // Records the path and the new digest that the next save compares against.
            document.MarkSaved(path, digest);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ShowError(ex, "保存できませんでした。");
            return false;
        }
    }

    /// <summary>Asks about unsaved changes; false means the user cancelled the close.</summary>
    private bool ConfirmClose(SqlDocument document)
    {
        if (!document.IsDirty) return true;
        // Selecting the tab first shows the user which document the question is about.
        tabs.SelectedTab = document;
        return MessageBox.Show(this, $"{document.DisplayName} の変更を保存しますか？", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) switch
        {
            DialogResult.Yes => Save(document, false),
            DialogResult.No => true,
            _ => false,
        };
    }

    /// <summary>
    /// All stops at the first cancel; tabs asked before it stay saved or declined, and those after
    /// it are never asked.
    /// </summary>
    private bool ConfirmCloseAll() => Documents.ToArray().All(ConfirmClose);

    private void CloseDocument(SqlDocument document)
    {
        if (!ConfirmClose(document)) return;
        RemoveDocument(document);
        if (tabs.TabCount == 0) AddDocument();
    }

    private void RemoveDocument(SqlDocument document)
    {
        // A running tab's query is cancelled without waiting; ExecuteAsync later checks IsDisposed
        // before touching the stop button.
        if (running.TryGetValue(document, out var operation)) _ = operation.RequestCancelAsync();
        // The surface is detached from the shared host before the tab and its controls are
        // disposed.
        resultHost.Controls.Remove(document.ResultSurface);
        // Mono shows no page when a selected tab other than the last is removed, so the next one is selected first, as on Windows.
        if (tabs.SelectedTab == document && tabs.SelectedIndex < tabs.TabCount - 1) tabs.SelectedIndex++;
        tabs.TabPages.Remove(document);
        document.Dispose();
        ShowActiveDocument();
    }

    private static void ConvertCase(SqlEditor editor, bool upper)
    {
        int start = editor.SelectionStart, end = editor.SelectionEnd;
        // An empty selection converts nothing.
        if (start == end) return;
        var text = editor.GetTextRange(start, end - start);
        editor.ReplaceSelection(upper ? text.ToUpperInvariant() : text.ToLowerInvariant());
        // Reselects the converted text with the caret at its end, so the conversion can be
        // repeated or undone at once.
        editor.SetSelection(end, start);
    }

    private void ShowFind(bool replace)
    {
        // One find window is reused; it is rebuilt only after the user closed it.
        if (findForm is null || findForm.IsDisposed)
        {
            findForm = new FindReplaceForm(() => ActiveDocument?.Editor, searchSettings) { Owner = this };
            findForm.Show(this);
        }
        // The window is seeded with the current selection, or with nothing when no tab is active.
        findForm.Prepare(replace, ActiveDocument?.Editor.SelectedText ?? "");
    }

    /// <summary>Formats the selection, or the whole text when nothing is selected, as one undo step.</summary>
    private void Format(SqlEditor editor)
    {
        int start = editor.SelectionStart, length = editor.SelectionEnd - start;
        // With no selection the whole text is formatted: a 120-character text gives start 0 and
        // length 120.
        if (length == 0) { start = 0; length = editor.TextLength; }
        string formatted;
        // The formatter receives the whole text and the range; its InvalidOperationException
        // message is shown as a notice and the text stays untouched.
        try { formatted = SqlFormatter.Format(editor.Text, start, length); }
        catch (InvalidOperationException ex) { ShowNotice(ex.Message); return; }
        editor.BeginUndoAction();
        try
        {
            // Selects the range so ReplaceSelection swaps in the formatted text inside the single
            // undo step.
            editor.SetSelection(start + length, start);
            editor.ReplaceSelection(formatted);
        }
        finally { editor.EndUndoAction(); }
    }

    private void InsertIntoEditor(string text)
    {
        // An explorer insert with no tab open creates one to receive the text.
        var editor = (ActiveDocument ?? AddDocument()).Editor;
        editor.ReplaceSelection(text);
        editor.Focus();
    }

    private void Connect()
    {
        using var dialog = new ConnectionForm();
        // Cancelling the dialog, or a dialog without a connection, leaves the current connection
        // in place.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Connection is null) return;
        // The previous connection and explorer contents are dropped before the new connection is
        // taken.
        Disconnect();
        Connection = dialog.Connection;
        CurrentSettings = dialog.Settings;
        UpdateStatus();
        // The explorer loads in the background; the menu stays usable while catalog queries run.
        _ = Explorer.LoadAsync(CurrentSettings!.Database);
    }

    private void Disconnect()
    {
        // Disposing the connection mid-statement would break the running query, so the disconnect
        // is refused instead.
        if (running.Count > 0) { ShowNotice("実行中のSQLがあります。中止してから切断してください。"); return; }
        Explorer.Clear();
        Connection?.Dispose();
        Connection = null;
        CurrentSettings = null;
        UpdateStatus();
    }

    /// <summary>
    /// Runs a catalog query on the open connection without keeping all rows, so the in-memory
    /// limits and Truncated checks apply.
    /// </summary>
    internal async Task<QueryResult> ReadMetadataAsync(MetadataRequest request)
    {
        // Checked before waiting, so a call without a connection fails at once instead of queuing.
        var connection = Connection ?? throw new InvalidOperationException("接続していません。");
        // Waits behind any running tab statement, since both share the one connection.
        await connectionGate.WaitAsync();
        try { return await new QueryOperation().ExecuteAsync(connection, request.Sql, null, request.Parameters); }
        finally { connectionGate.Release(); }
    }

    /// <summary>
    /// Runs the selection, or the whole tab, off the UI thread; the grid shows the first result set
    /// and every run goes to the log, the status bar and the history.
    /// </summary>
    private async Task ExecuteAsync()
    {
        // A tab already running ignores a repeated execute, so a second F5 does nothing.
        if (ActiveDocument is not { } document || running.ContainsKey(document)) return;
        if (Connection is not { } connection) { ShowNotice("接続していません。接続してから実行してください。"); return; }
        var editor = document.Editor;
        // A non-empty selection runs alone; otherwise the tab's whole text runs.
        string sql = editor.SelectedText.Length > 0 ? editor.SelectedText : editor.Text;
        if (string.IsNullOrWhiteSpace(sql)) { ShowNotice("実行するSQLがありません。"); return; }
        var operation = new QueryOperation();
        // The tab is registered before the first await, so UpdateCommands and a repeated F5 see it
        // as busy at once.
        running[document] = operation;
        document.StopButton.Enabled = true;
        SetExecutionStatus(document, "実行結果：実行中…");
        UpdateCommands();
        var started = DateTimeOffset.Now;
        var watch = Stopwatch.StartNew();
        string outcome;
        try
        {
            // The gate wait sits inside the timing, so time spent queued behind explorer queries
            // counts in the reported seconds.
            await connectionGate.WaitAsync();
            try
            {
                var result = await operation.ExecuteAsync(connection, sql,
                    rows => BeginInvoke(new Action(() => SetExecutionStatus(document, $"実行結果：取得中… {rows:N0}行"))), keepAllRows: true);
                document.ResultGrid.Show(result);
                // psqlODBC also counts a SELECT's rows as affected, so only a statement without a result set reports updates.
                outcome = $"成功：{result.TotalRows:N0}行" + (result.RecordsAffected >= 0 && result.Columns.Length == 0 ? $"／更新 {result.RecordsAffected:N0}行" : "");
            }
            finally { connectionGate.Release(); }
            // Page 0 is shown after success, page 1 after a failure or stop, with the editor
            // keeping focus.
            ShowResultsPage(document, 0);
            document.AppendLog($"{outcome}（{watch.Elapsed.TotalSeconds:0.000}秒）");
            SetExecutionStatus(document, $"実行結果：{outcome}（{watch.Elapsed.TotalSeconds:0.000}秒）");
        }
        catch (Exception ex)
        {
            // The history keeps the statement's own time, not the time the error dialog stays open.
            watch.Stop();
            // A cancelled statement ends in the driver's own error (SQLSTATE 57014), not OperationCanceledException.
            bool cancelled = ex is OperationCanceledException || operation.CancelRequested;
            outcome = (cancelled ? "中止：" : "失敗：") + QueryOperation.ErrorCodes(ex);
            document.AppendLog($"{outcome}（{watch.Elapsed.TotalSeconds:0.000}秒）");
            ShowResultsPage(document, 1);
            SetExecutionStatus(document, "実行結果：" + outcome);
            // A stop the user asked for is logged and shown in the status bar but raises no error
            // dialog.
            if (!cancelled) ShowError(ex, "SQLの実行に失敗しました。");
        }
        finally
        {
            // Always frees the tab, even after failure; a tab closed mid-run is disposed, so its
            // button is left alone.
            running.Remove(document);
            if (!document.IsDisposed) document.StopButton.Enabled = false;
            UpdateCommands();
        }
        // Written after the tab is freed and outside the run's try, so a history problem never
        // turns a successful run into a failure.
        try { SqlHistoryStore.Append(SqlHistoryStore.DefaultPath, new SqlHistoryEntry(Guid.NewGuid(), started, ConnectionName, sql, outcome, watch.Elapsed.TotalSeconds)); }
        // An entry over the caps or an unknown file format throws InvalidDataException, which IsStorageError leaves out.
        catch (Exception ex) when (SqlHistoryStore.IsStorageError(ex) || ex is InvalidDataException) { ShowNotice("SQL履歴を保存できませんでした。\n" + ex.Message); }
    }

    // Mono's TabControl takes focus whenever its page changes; the editor keeps it, as on Windows.
    private static void ShowResultsPage(SqlDocument document, int page)
    {
        // Focus is restored only if the editor had it before the switch.
        bool typing = document.Editor.Focused;
        document.Results.SelectedIndex = page;
        if (typing) document.Editor.Focus();
    }

    private void SetExecutionStatus(SqlDocument document, string status)
    {
        document.ExecutionStatus = status;
        // A background tab keeps its text, which UpdateStatus shows once that tab is selected.
        if (document == ActiveDocument) UpdateStatus();
    }

    private void ShowHistory()
    {
        using var dialog = new HistoryForm(SqlHistoryStore.DefaultPath);
        // A picked history entry opens in a new tab rather than replacing the current one.
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.SelectedSql is { } sql) AddDocument(sql);
    }

    /// <summary>
    /// Writes every row of the active result from a retained copy off the UI thread; the progress
    /// window refuses to close, so it is disposed here once the export ends.
    /// </summary>
    private async Task ExportAsync(bool excel)
    {
        // One export at a time: a second request while exporting returns without asking for a
        // file.
        if (exporting is not null) return;
        if (ActiveDocument?.ResultGrid.Result is not { } shown) { ShowNotice("出力する実行結果がありません。"); return; }
        using var dialog = new SaveFileDialog
        {
            Filter = excel ? "Excelブック (*.xlsx)|*.xlsx" : "CSVファイル (*.csv)|*.csv",
            FileName = (ActiveDocument.FilePath is { } file ? Path.GetFileNameWithoutExtension(file) : "result") + (excel ? ".xlsx" : ".csv")
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string path = dialog.FileName, format = excel ? "Excel" : "CSV";
        // The retained copy is what gets written, and it is disposed only after the awaited worker
        // has finished.
        using var result = shown.Retain();
        using var cancellation = new CancellationTokenSource();
        // Set before the progress window opens so the menus and window close already treat the
        // export as running.
        exporting = cancellation;
        UpdateCommands();
        var progressForm = new ExportProgressForm(format, cancellation.Cancel);
        // Created on the UI thread, so every report from the worker reaches the progress window on
        // that thread.
        var progress = new Progress<(long Written, string Phase)>(p => progressForm.Report(p.Written, result.Rows.Count, p.Phase));
        // Adapts the Progress object to the plain callback the export services take.
        Action<long, string> report = (written, phase) => ((IProgress<(long, string)>)progress).Report((written, phase));
        progressForm.Show(this);
        try
        {
            await Task.Run(() =>
            {
                if (excel) ExcelExportService.Save(path, result, cancellation.Token, report);
                else CsvExportService.Save(path, result, cancellation.Token, report);
            });
            ShowNotice($"{format}に出力しました（{result.Rows.Count:N0}行）。\n{path}");
        }
        catch (OperationCanceledException) { ShowNotice($"{format}出力を中止しました。ファイルは作成していません。"); }
        catch (Exception ex) { ShowError(ex, $"{format}に出力できませんでした。"); }
        finally
        {
            // Cleared before UpdateCommands so the export items are enabled again even after a
            // failure or stop.
            exporting = null;
            progressForm.Dispose();
            UpdateCommands();
        }
    }

    private void ShowS3Settings()
    {
        using var dialog = new S3SettingsForm(s3Settings);
        dialog.ShowDialog(this);
        // The dialog's settings are taken whatever button closed it.
        s3Settings = dialog.Settings;
    }

    private void ShowImport()
    {
        if (Connection is null || CurrentSettings is null) { ShowNotice("接続していません。接続してからインポートしてください。"); return; }
        // The import dialog shares the explorer's schemas and the same gated metadata reader, so
        // its queries queue with everything else.
        using var dialog = new CsvPreviewForm(s3Settings, Explorer.Schemas, Explorer.SelectedSchema, ReadMetadataAsync, CurrentSettings);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Disposes the shared connection and the gate along with the window's controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Connection?.Dispose();
            connectionGate.Dispose();
        }
        base.Dispose(disposing);
    }
}
