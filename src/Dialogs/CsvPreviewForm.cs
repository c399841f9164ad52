/*
 * A dialog that reads a local CSV, previews its first rows and copies it into a chosen Redshift
 * table by way of an S3 profile. The user picks an S3 profile, a schema and table, and a CSV file.
 * SelectProfile loads the profile's settings and saved role preference. ReadTablesAsync and then
 * ReadColumnsAsync fill the catalog through the readMetadata callback, and InspectAsync builds a
 * CsvImportSnapshot. UpdatePairs compares the CSV and table column counts, and UpdateAvailability
 * enables the start button only when every input is ready. InspectAsync, CheckS3Async and
 * ImportAsync share the pending cancellation source: each returns at once while another is
 * running, and the cancel button and form closing act on it.
 */
using RedshiftSQLab.Controls;
using RedshiftSQLab.Services;
using System.Threading;
using System.Diagnostics;
using Amazon.S3.Model;

namespace RedshiftSQLab.Dialogs;

internal sealed class CsvPreviewForm : ReferenceForm
{
    /// <summary>
    /// Replaced on every successful profile selection. When the selected item is not a
    /// SavedProfile, it falls back to initialSettings.
    /// </summary>
    private S3Settings s3Settings;
    private readonly ConnectionSettings? connectionSettings;
    /// <summary>
    /// Per-profile auth choices and the last selected profile name. It is loaded in LoadProfiles
    /// and rewritten only after a successful import.
    /// </summary>
    private CsvImportState importState = new();
    /// <summary>
    /// True for replace mode, false for append. It is set only through SetMode.
    /// </summary>
    private bool overwrite;
    /// <summary>
    /// When null, the table and column reads return immediately, so no table can be selected and
    /// the start button stays disabled.
    /// </summary>
    private readonly Func<MetadataRequest, Task<QueryResult>>? readMetadata;
    private readonly ComboBox s3Profiles = Choice(), schema = Choice(), table = Choice();
    private readonly TextBox secret = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill }, role = new HintTextBox() { Dock = DockStyle.Fill, Enabled = false, PlaceholderText = "例：arn:aws:iam::123456789012:role/RedshiftCopyUnload" };
    private readonly TextBox sourcePath = new() { Dock = DockStyle.Fill };
    private readonly CheckBox sameAuth = new() { Text = "S3と同じ認証情報", Checked = true, AutoSize = true }, roleAuth = new() { Text = "IAMロール", AutoSize = true }, header = new() { Text = "1行目は列名", Checked = true, AutoSize = true };
    private readonly ReferenceButton open = Button("CSVを選択"), checkS3 = Button("接続チェック", "success"), start = Button("インポート開始", "success"), cancel = Button("中止", "danger");
    private readonly RadioButton append = ModeButton("追記", true), replace = ModeButton("総入替", false);
    private readonly Label destination = TextLabel(""), modeSummary = TextLabel("既存データを残してCSVを追加します。"), columnSummary = TextLabel(""), status = TextLabel("準備完了"), percent = TextLabel("0%");
    private readonly ProgressBar progress = new() { Dock = DockStyle.Fill, Height = 12, Margin = new(0, 5, 0, 5) };
    private readonly DataGridView preview = Grid(), pairs = Grid();
    private readonly TableLayoutPanel target;
    private readonly Control inputArea;
    /// <summary>
    /// Owned by this form: ClearPreview and Dispose dispose it before dropping it.
    /// </summary>
    private CsvImportSnapshot? snapshot;
    private CsvInspection? inspection;
    private string[] targetColumns = [];
    /// <summary>
    /// Non-null exactly while an inspect, S3 check or import is running. Each of those methods
    /// clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Reentrancy guards. changingAuth stops SetAuth from recursing through CheckedChanged.
    /// loadingCatalog stops the schema and table events while lists are being filled. settingPath
    /// keeps a path set by the file dialog from clearing the preview.
    /// </summary>
    private bool changingAuth, loadingCatalog, settingPath;
    /// <summary>
    /// Starts at -1 so the first real selection always differs and is loaded.
    /// </summary>
    private int profileIndex = -1;
    private readonly S3Settings initialSettings;
    /// <summary>
    /// Compares only column counts, not names. For example, 5 CSV columns and 5 table columns
    /// match, while 5 against 0 never matches because the table columns have not been read.
    /// </summary>
    private bool ColumnsMatch => inspection is not null && targetColumns.Length != 0 && inspection.Columns.Length == targetColumns.Length;

    private static RadioButton ModeButton(string text, bool selected) => new()
    {
        Text = text, Checked = selected, Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, AutoSize = true,
        MinimumSize = new(90, 32), TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty, Padding = new(12, 4, 12, 4), UseVisualStyleBackColor = false
    };

    /// <summary>
    /// Builds the two-pane layout and wires every event. The table list is read only once the form
    /// is shown, after the profiles are loaded.
    /// </summary>
    internal CsvPreviewForm(S3Settings settings, IEnumerable<string>? schemas = null, string? selectedSchema = null, Func<MetadataRequest, Task<QueryResult>>? readMetadata = null, ConnectionSettings? connectionSettings = null)
    {
        this.connectionSettings = connectionSettings; s3Settings = initialSettings = settings; this.readMetadata = readMetadata;
        Text = "RedshiftSQLab — CSVからインポート"; ClientSize = new(1220, 650); MinimumSize = new(1080, 620); StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Font;
        var rows = Rows(4, true); rows.Padding = new(6, 16, 6, 4); rows.RowStyles[0] = new(SizeType.Percent, 100); var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(4, 0, 4, 10), Margin = Padding.Empty }; grid.ColumnStyles.Add(new(SizeType.Percent, 50)); grid.ColumnStyles.Add(new(SizeType.Percent, 50)); inputArea = grid;
        var source = Rows(3, true); source.RowStyles[2] = new(SizeType.Percent, 100);
        var s3 = Rows(2);
        var access = Line(50, 0, 50); access.Controls.Add(s3Profiles, 0, 0); access.Controls.Add(TextLabel("シークレットキー"), 1, 0); access.Controls.Add(secret, 2, 0);
        var targetLine = Line(100, 0); targetLine.Controls.Add(destination, 0, 0); targetLine.Controls.Add(checkS3, 1, 0); Wrap(destination, targetLine);
        s3.Controls.Add(access, 0, 0); s3.Controls.Add(targetLine, 0, 1); source.Controls.Add(Group("S3の選択", s3), 0, 0);
        var auth = Rows(3); var modes = Line(50, 50); modes.Controls.Add(sameAuth, 0, 0); modes.Controls.Add(roleAuth, 1, 0); var details = Line(0, 100); details.Controls.Add(TextLabel("IAMロールARN／default"), 0, 0); details.Controls.Add(role, 1, 0);
        var note = TextLabel("S3からのCOPYによる読み取りは、PCではなくAWS側から行われます。S3にIP制限を設定している場合は、「COPY時の認証」で「IAMロール」を選択し、Redshiftに関連付けたロールを指定してください。また、S3側では、同ロールをIP制限の対象外に設定してください。"); Wrap(note, auth);
        auth.Controls.Add(modes, 0, 0); auth.Controls.Add(details, 0, 1); auth.Controls.Add(note, 0, 2); source.Controls.Add(Group("COPY時の認証", auth), 0, 1);
        var csv = Rows(4, true); csv.RowStyles[3] = new(SizeType.Percent, 100); sourcePath.Dock = DockStyle.None; sourcePath.Anchor = AnchorStyles.Left | AnchorStyles.Right; open.Anchor = AnchorStyles.None; var csvLine = Line(100, 0); csvLine.Controls.Add(sourcePath, 0, 0); csvLine.Controls.Add(open, 1, 0);
        csv.Controls.Add(csvLine, 0, 0); csv.Controls.Add(header, 0, 1); csv.Controls.Add(TextLabel("※最初の100行を表示しています。"), 0, 2); csv.Controls.Add(preview, 0, 3);
        // Virtual mode pulls cells from inspection.Preview on demand. Rows past the preview count
        // are left empty instead of throwing.
        preview.VirtualMode = true; preview.CellValueNeeded += (_, e) => { if (inspection is not null && e.RowIndex < inspection.Preview.Count) e.Value = inspection.Preview[e.RowIndex][e.ColumnIndex]; };
        source.Controls.Add(Group("CSVの設定", csv, true), 0, 2); grid.Controls.Add(source, 0, 0);
        target = Rows(7, true); target.RowStyles[6] = new(SizeType.Percent, 100); var summary = Line(0, 18, 0, 82); summary.Controls.Add(TextLabel("スキーマ"), 0, 0); summary.Controls.Add(schema, 1, 0); summary.Controls.Add(TextLabel("テーブル"), 2, 0); summary.Controls.Add(table, 3, 0);
        var method = Line(0, 0, 0, 100); method.Margin = new(0, 6, 0, 6); method.Controls.Add(TextLabel("取り込み方法"), 0, 0); method.Controls.Add(append, 1, 0); method.Controls.Add(replace, 2, 0); method.Controls.Add(modeSummary, 3, 0);
        Label description = TextLabel("CSVの1列目から、テーブルの1列目へ順番に取り込みます。空欄の文字列は空文字、\\N はNULLとして取り込みます。"), uploadNote = TextLabel("S3にアップロードしたCSV・manifestファイルは、成功・失敗・中止にかかわらず削除しません。必要に応じて削除してください。"); Wrap(description, target); Wrap(uploadNote, target);
        pairs.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CSVの列名", Width = 130, SortMode = DataGridViewColumnSortMode.NotSortable }); pairs.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "取り込み先の列名", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable }); pairs.Visible = columnSummary.Visible = false;
        target.Controls.Add(summary, 0, 0); target.Controls.Add(method, 0, 1); target.Controls.Add(columnSummary, 0, 2); target.Controls.Add(pairs, 0, 3); target.Controls.Add(description, 0, 4); target.Controls.Add(uploadNote, 0, 5); grid.Controls.Add(Group("インポート先", target, true), 1, 0);
        rows.Controls.Add(grid, 0, 0); status.Margin = new(0, 4, 0, 8); rows.Controls.Add(status, 0, 1); var progressLine = Line(100, 0); percent.Margin = new(6, 0, 4, 0); progressLine.Controls.Add(progress, 0, 0); progressLine.Controls.Add(percent, 1, 0); rows.Controls.Add(progressLine, 0, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new(0, 6, 0, 0), Margin = Padding.Empty };
        cancel.MinimumSize = start.MinimumSize = new(100, 30); start.Enabled = cancel.Enabled = false; var close = Button("キャンセル"); close.MinimumSize = new(100, 30); buttons.Controls.AddRange([close, cancel, start]); rows.Controls.Add(buttons, 0, 3); Controls.Add(rows);
        close.Click += (_, _) => Close(); CancelButton = close;
        sameAuth.CheckedChanged += (_, _) => SetAuth(false); roleAuth.CheckedChanged += (_, _) => SetAuth(true);
        // Each handler reacts only to the button becoming checked, so a mode switch, which fires
        // both events, applies SetMode once.
        append.CheckedChanged += (_, _) => { if (append.Checked) SetMode(false); }; replace.CheckedChanged += (_, _) => { if (replace.Checked) SetMode(true); }; SetMode(false);
        // settingPath is raised around the assignment so the TextChanged handler does not clear
        // the preview that InspectAsync is about to rebuild.
        open.Click += async (_, _) => { using var picker = new OpenFileDialog { Filter = "CSVファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*" }; if (picker.ShowDialog(this) == DialogResult.OK) { settingPath = true; sourcePath.Text = picker.FileName; settingPath = false; await InspectAsync(); } };
        // Typing a path by hand invalidates any earlier inspection; the new path is read on Enter.
        sourcePath.TextChanged += (_, _) => { if (!settingPath) ClearPreview(); };
        // Toggling the header flag changes how the file is parsed, so the CSV is inspected again
        // when a path is present.
        sourcePath.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await InspectAsync(); } }; header.CheckedChanged += async (_, _) => { ClearPreview(); if (!string.IsNullOrWhiteSpace(sourcePath.Text)) await InspectAsync(); };
        start.Click += async (_, _) => await ImportAsync();
        role.TextChanged += (_, _) => UpdateAvailability();
        secret.TextChanged += (_, _) => UpdateAvailability();
        s3Profiles.SelectedIndexChanged += (_, _) => SelectProfile();
        checkS3.Click += async (_, _) => await CheckS3Async();
        schema.SelectedIndexChanged += async (_, _) => { if (!loadingCatalog) await ReadTablesAsync(); }; table.SelectedIndexChanged += async (_, _) => { if (!loadingCatalog) await ReadColumnsAsync(); };
        // loadingCatalog is held true so that setting the initial schema does not start a table
        // read before the form is shown.
        loadingCatalog = true; schema.Items.AddRange((schemas ?? []).Cast<object>().ToArray()); if (selectedSchema is not null && schema.Items.Contains(selectedSchema)) schema.SelectedItem = selectedSchema; else if (schema.Items.Count > 0) schema.SelectedIndex = 0; loadingCatalog = false;
        // While an operation runs or the catalog is loading, closing is refused and a cancel is
        // requested, so the user must close again once it finishes.
        cancel.Click += (_, _) => { RequestCancel(); cancel.Enabled = false; status.Text = "中止要求中…"; }; Shown += async (_, _) => { LoadProfiles(); await ReadTablesAsync(); }; FormClosing += (_, e) => { if (pending is not null || loadingCatalog) { RequestCancel(); e.Cancel = true; } };
        UpdateAvailability();
    }
    /// <summary>
    /// Makes the two checkboxes behave like radio buttons. Clicking the unchecked "IAM role" box
    /// checks it and unchecks the other. Clicking the already checked box fires SetAuth with the
    /// same value, which checks it again. The role box is editable only in role mode.
    /// </summary>
    private void SetAuth(bool roleSelected) { if (changingAuth) return; changingAuth = true; roleAuth.Checked = roleSelected; sameAuth.Checked = !roleSelected; role.Enabled = roleSelected; changingAuth = false; UpdateAvailability(); }
    private void SetMode(bool overwrite)
    {
        this.overwrite = overwrite;
        // The selected mode button gets the filled colors and the other the light ones. Both share
        // the border and checked colors.
        foreach (var (button, selected) in new[] { (append, !overwrite), (replace, overwrite) })
        {
            button.BackColor = selected ? ReferenceTheme.C("#315ca8") : ReferenceTheme.C("#edf2fa");
            button.ForeColor = selected ? Color.White : ReferenceTheme.C("#244775");
            button.FlatAppearance.BorderColor = ReferenceTheme.C("#315ca8");
            button.FlatAppearance.CheckedBackColor = ReferenceTheme.C("#315ca8");
            button.FlatAppearance.MouseOverBackColor = selected ? ReferenceTheme.C("#315ca8") : ReferenceTheme.C("#d7e7ff");
        }
        modeSummary.Text = overwrite ? "既存データを削除してCSVに入れ替えます。" : "既存データを残してCSVを追加します。";
    }

    private void LoadProfiles()
    {
        try
        {
            importState = CsvImportState.Load(null);
            var catalog = new ProfileCatalog(".rss3", null);
            var profiles = catalog.List();
            s3Profiles.Items.AddRange(profiles);
            // FindIndex returns -1 when the saved name is absent, so Math.Max falls back to the
            // first profile. Setting the index fires SelectProfile.
            if (profiles.Length > 0) s3Profiles.SelectedIndex = Math.Max(0, Array.FindIndex(profiles, profile => profile.Name == importState.Selected));
        }
        catch (Exception exception) { ShowError(exception, "S3設定一覧を読み込めませんでした。"); }
    }

    private void SelectProfile()
    {
        // The early return also ends the recursion when the catch block below restores the old
        // index.
        if (s3Profiles.SelectedIndex == profileIndex) return;
        try
        {
            // A load failure leaves s3Settings and profileIndex unchanged, and the combo box is
            // put back on the previous index.
            s3Settings = s3Profiles.SelectedItem is SavedProfile profile ? S3SettingsStore.Load(profile.Path) : initialSettings;
            profileIndex = s3Profiles.SelectedIndex;
            secret.Text = s3Settings.SecretAccessKey; secret.Enabled = s3Settings.UseAccessKeys;
            // A profile without a saved preference defaults to same-credentials auth and an empty
            // role.
            var preference = importState.Profiles.GetValueOrDefault((s3Profiles.SelectedItem as SavedProfile)?.Name ?? "") ?? new(false, "");
            role.Text = preference.Role; SetAuth(preference.UseRole);
            destination.Text = string.IsNullOrEmpty(s3Settings.Bucket) ? "" : "s3://" + s3Settings.Bucket + "/" + s3Settings.Prefix;
            UpdateAvailability();
        }
        catch (Exception exception) { s3Profiles.SelectedIndex = profileIndex; ShowError(exception, "S3設定を読み込めませんでした。"); }
    }
    private void UpdateAvailability()
    {
        // The S3 check needs a saved profile with a bucket, plus a secret key when the profile
        // uses access keys.
        checkS3.Enabled = pending is null && s3Profiles.SelectedItem is SavedProfile && !string.IsNullOrWhiteSpace(s3Settings.Bucket) && (!s3Settings.UseAccessKeys || !string.IsNullOrWhiteSpace(secret.Text));
        // The import additionally needs a connection, an inspected snapshot, a selected schema and
        // table, matching column counts, an idle catalog, and a role ARN when role auth is chosen.
        start.Enabled = pending is null && !loadingCatalog && connectionSettings is not null && s3Profiles.SelectedItem is SavedProfile && snapshot is not null && schema.SelectedItem is string && table.SelectedItem is string && ColumnsMatch && (!s3Settings.UseAccessKeys || !string.IsNullOrWhiteSpace(secret.Text)) && (!roleAuth.Checked || !string.IsNullOrWhiteSpace(role.Text));
    }
    /// <summary>
    /// Disposes the snapshot along with the preview, then refreshes the pairing view and button
    /// state.
    /// </summary>
    private void ClearPreview() { preview.RowCount = 0; preview.Columns.Clear(); inspection = null; snapshot?.Dispose(); snapshot = null; UpdatePairs(); }
    private void UpdatePairs()
    {
        // read means both sides are known, so the count summary can be shown. matches additionally
        // requires equal counts before pairs are listed.
        UpdateAvailability(); pairs.Rows.Clear(); bool matches = ColumnsMatch, read = inspection is not null && targetColumns.Length != 0;
        // Pairs columns by position. An index past either list's length is shown as an empty cell.
        if (matches) for (int index = 0; index < Math.Max(inspection!.Columns.Length, targetColumns.Length); index++) pairs.Rows.Add(index < inspection.Columns.Length ? inspection.Columns[index] : "", index < targetColumns.Length ? targetColumns[index] : "");
        pairs.Visible = matches; columnSummary.Visible = read;
        columnSummary.Text = read ? $"CSV：{inspection!.Columns.Length}列 ／ テーブル：{targetColumns.Length}列" + (matches ? "（列順で取り込みます）" : "（列数が一致していません）") : "";
        // Green when the counts are equal and red otherwise. The label is hidden whenever either
        // side is unknown.
        columnSummary.ForeColor = inspection?.Columns.Length == targetColumns.Length ? ReferenceTheme.C("#3b615c") : ReferenceTheme.C("#b23934");
        // When pairs are listed, the pairs grid row takes the spare height. Otherwise the empty
        // last row absorbs it so the notes stay at the top.
        target.RowStyles[3] = new(matches ? SizeType.Percent : SizeType.AutoSize, matches ? 100 : 0); target.RowStyles[6] = new(matches ? SizeType.AutoSize : SizeType.Percent, matches ? 0 : 100);
    }
    private async Task ReadTablesAsync()
    {
        if (readMetadata is null || loadingCatalog || schema.SelectedItem is not string selectedSchema) return;
        // Clears the table list and columns before the query, with loadingCatalog set so that
        // clearing the items does not start a column read.
        loadingCatalog = true; schema.Enabled = table.Enabled = false; targetColumns = []; table.Items.Clear(); UpdatePairs();
        // Keeps only string values from the first result column as table names. After loading, no
        // table is selected until the user picks one.
        try { var result = await readMetadata(MetadataQueries.Objects(selectedSchema, SqlSourceKind.Table)); if (result is not null) table.Items.AddRange(result.Rows.Select(row => row[0]).OfType<string>().ToArray()); }
        catch (Exception exception) { ShowError(exception, "取り込み先のテーブル一覧を取得できませんでした。"); }
        finally { loadingCatalog = false; schema.Enabled = table.Enabled = true; UpdateAvailability(); }
    }
    private async Task ReadColumnsAsync()
    {
        if (readMetadata is null || loadingCatalog || schema.SelectedItem is not string selectedSchema || table.SelectedItem is not string selectedTable) return;
        // Stale columns are dropped first so a failed read leaves the counts unmatched.
        loadingCatalog = true; schema.Enabled = table.Enabled = false; targetColumns = []; UpdatePairs();
        // UpdatePairs runs while loadingCatalog is still true, so the finally block evaluates the
        // start button again after the flag is cleared.
        try { var result = await readMetadata(MetadataQueries.ShowColumns(selectedSchema, selectedTable)); if (result is not null) targetColumns = MetadataQueries.OrderedColumns(result).Select(row => MetadataQueries.Value(result, row, "column_name")).ToArray(); UpdatePairs(); }
        catch (Exception exception) { ShowError(exception, "取り込み先の列情報を取得できませんでした。"); }
        finally { loadingCatalog = false; schema.Enabled = table.Enabled = true; UpdateAvailability(); }
    }
    private async Task InspectAsync()
    {
        // The source is disposed when the method returns, after the finally block has already
        // cleared pending.
        if (pending is not null || string.IsNullOrWhiteSpace(sourcePath.Text)) return; ClearPreview(); using var cancellation = new CancellationTokenSource(); pending = cancellation;
        inputArea.Enabled = start.Enabled = false; cancel.Enabled = true; progress.Style = ProgressBarStyle.Marquee; percent.Text = "…"; status.Text = "CSVを確認しています…";
        string path = sourcePath.Text; bool hasHeader = header.Checked;
        // Reports are dropped once the form is disposed or a later operation has replaced this
        // one.
        var reported = new Progress<long>(rows => { if (!IsDisposed && pending == cancellation) status.Text = $"CSVを確認しています… {rows:N0}行"; });
        var watch = Stopwatch.StartNew();
        try
        {
            // The row callback runs on the worker thread and forwards at most one report every 250
            // ms. The Progress instance posts it back to the UI thread.
            snapshot = await Task.Run(() => CsvImportSnapshot.Create(path, hasHeader, cancellation.Token, rows => { if (watch.ElapsedMilliseconds >= 250) { watch.Restart(); ((IProgress<long>)reported).Report(rows); } }));
            // A cancel that arrives after parsing has finished still discards the result. The
            // catch block's ClearPreview disposes the snapshot that was just assigned.
            cancellation.Token.ThrowIfCancellationRequested(); inspection = snapshot.Inspection;
            // At most 100 columns get grid columns; CellValueNeeded is only asked for these.
            for (int index = 0; index < Math.Min(100, inspection.Columns.Length); index++) preview.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = inspection.Columns[index], Width = 100, SortMode = DataGridViewColumnSortMode.NotSortable });
            preview.RowCount = inspection.Preview.Count; UpdatePairs(); status.Text = "準備完了";
        }
        catch (OperationCanceledException) { ClearPreview(); status.Text = "中止しました。"; }
        catch (Exception exception) { ClearPreview(); status.Text = "準備完了"; ShowError(exception, "CSVを読み込めませんでした。"); }
        finally { pending = null; inputArea.Enabled = true; cancel.Enabled = false; progress.Style = ProgressBarStyle.Blocks; progress.Value = 0; percent.Text = "0%"; UpdateAvailability(); }
    }
    private async Task CheckS3Async()
    {
        if (pending is not null) return;
        using var cancellation = new CancellationTokenSource(); pending = cancellation; inputArea.Enabled = start.Enabled = false; cancel.Enabled = true; status.Text = "S3に接続しています…";
        try
        {
            // The secret typed in the form replaces the one stored in the profile for this check.
            var settings = s3Settings with { SecretAccessKey = secret.Text };
            // First lists the bucket on a worker thread to prove read access.
            await Task.Run(async () => { using var client = S3ListingService.CreateClient(settings); await S3ListingService.ReadAsync(client, settings, null, cancellation.Token); });
            // A GUID in the key keeps each check's object name unique under the profile's folder
            // prefix.
            string testKey = S3ListingService.FolderPrefix(settings.Prefix) + "RedshiftSQLab_check_" + Guid.NewGuid().ToString("N") + ".txt";
            // IfNoneMatch "*" makes the upload conditional, so an object with the same key is not
            // overwritten. The object is deliberately left in place.
            using (var client = S3ListingService.CreateClient(settings)) await client.PutObjectAsync(new PutObjectRequest { BucketName = settings.Bucket, Key = testKey, ContentBody = "RedshiftSQLab S3接続チェック", ContentType = "text/plain; charset=utf-8", IfNoneMatch = "*" }, cancellation.Token);
            status.Text = "準備完了"; ShowNotice($"S3の一覧取得・書き込みを確認しました。\nチェック用ファイル：s3://{settings.Bucket}/{testKey}\n必要に応じて削除してください。\nRedshiftからのCOPYはこのチェックの対象外です。");
        }
        catch (OperationCanceledException) { status.Text = "中止しました。"; }
        catch (Exception exception) { status.Text = "準備完了"; ShowError(exception, "S3に接続できませんでした。"); }
        finally { pending = null; inputArea.Enabled = true; cancel.Enabled = false; UpdateAvailability(); }
    }
    private void RequestCancel()
    {
        // Copies pending first, because the operation may clear it at any moment.
        var cancellation = pending; if (cancellation is null) return;
        // Cancel runs off the UI thread. The operation's using block may already have disposed the
        // source, so that exception is ignored.
        _ = Task.Run(() => { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } });
    }
    private async Task ImportAsync()
    {
        // Repeats the enable conditions, because the button state could be stale by the time the
        // click is handled.
        if (pending is not null || snapshot is null || !ColumnsMatch || loadingCatalog || connectionSettings is null || s3Profiles.SelectedItem is not SavedProfile profile) return;
        // Replace mode deletes existing rows, so it asks for confirmation, and any answer but Yes
        // aborts before anything starts.
        if (overwrite && MessageBox.Show(this, schema.Text + "." + table.Text + " の既存データを削除してCSVに入れ替えます。実行しますか？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        using var cancellation = new CancellationTokenSource(); pending = cancellation; inputArea.Enabled = start.Enabled = false; cancel.Enabled = true; progress.Value = 0; progress.Style = ProgressBarStyle.Marquee; percent.Text = "…";
        // Status messages from an outdated operation are ignored. Once a message starts with the
        // 確定中 prefix, the cancel button is disabled and stays off until the finally block.
        var reported = new Progress<string>(message => { if (pending != cancellation) return; status.Text = message; if (message.StartsWith("確定中")) cancel.Enabled = false; });
        try
        {
            // The role is passed trimmed, but the untrimmed text is saved below as the profile's
            // preference.
            var copied = await CsvImportOperation.RunAsync(connectionSettings, s3Settings with { SecretAccessKey = secret.Text }, snapshot, schema.Text, table.Text, targetColumns, overwrite, roleAuth.Checked, role.Text.Trim(), reported, cancellation.Token);
            // The progress bar is only set to 100 on success. The finally block uses that value to
            // decide whether to reset the percent label.
            status.Text = $"インポート完了：{copied:N0}行"; progress.Style = ProgressBarStyle.Blocks; progress.Value = 100; percent.Text = "100%";
            // The profile choice and role preference are recorded only after a successful import.
            importState = importState with { Selected = profile.Name }; importState.Profiles[profile.Name] = new(roleAuth.Checked, role.Text);
            // A failure to save settings is reported on its own and does not turn the finished
            // import into a failure.
            try { importState.Save(null); } catch (Exception exception) { ShowError(exception, "インポートは完了しましたが、取り込み設定を保存できませんでした。"); }
            ShowNotice($"インポートが完了しました（{copied:N0}行）。");
        }
        catch (OperationCanceledException exception) { status.Text = "中止しました。"; ShowNotice(exception.Message); }
        catch (Exception exception) { status.Text = "インポートに失敗しました。"; ShowError(exception, "インポート処理でエラーが発生しました。"); }
        finally { pending = null; inputArea.Enabled = true; cancel.Enabled = false; progress.Style = ProgressBarStyle.Blocks; if (progress.Value != 100) percent.Text = "0%"; UpdateAvailability(); }
    }
    protected override void OnLoad(EventArgs e)
    {
        // Reapplies the mode button colors after the base load has run.
        base.OnLoad(e); SetMode(overwrite);
        foreach (DataGridView grid in new[] { preview, pairs })
        {
            grid.ColumnHeadersDefaultCellStyle.BackColor = ReferenceTheme.C("#e8f2f0"); grid.ColumnHeadersDefaultCellStyle.ForeColor = ReferenceTheme.C("#3b615c");
            // Header selection colors equal the normal ones, so a selected column header does not
            // change appearance.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = grid.ColumnHeadersDefaultCellStyle.ForeColor;
            grid.RowHeadersDefaultCellStyle.BackColor = ReferenceTheme.C("#e8eef8"); grid.GridColor = ReferenceTheme.C("#d3d3d3"); grid.AlternatingRowsDefaultCellStyle.BackColor = Color.White;
            // Draws the 1-based row number right-aligned inside the row header after each row
            // paints.
            grid.ColumnHeadersHeight = 30; grid.RowTemplate.Height = 30; grid.RowPostPaint += (_, args) => TextRenderer.DrawText(args.Graphics, (args.RowIndex + 1).ToString(), grid.Font, new Rectangle(args.RowBounds.Left, args.RowBounds.Top, grid.RowHeadersWidth - 5, args.RowBounds.Height), ReferenceTheme.C("#365b80"), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }
    /// <summary>
    /// Releases the snapshot if the form closes while one is held.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) snapshot?.Dispose(); base.Dispose(disposing); }
    /// <summary>
    /// Choice makes a fill-docked, non-editable drop-down. Button makes an auto-sized themed button
    /// with an optional accent. TextLabel makes a left-anchored auto-sized label.
    /// </summary>
    private static ComboBox Choice() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill }; private static ReferenceButton Button(string text, string accent = "") => new() { Text = text, Accent = accent, AutoSize = true, MinimumSize = new(90, 30), Margin = new(3) }; private static Label TextLabel(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(3, 4, 3, 4) };
    /// <summary>
    /// Read-only grid with visible row headers, which RowPostPaint in OnLoad uses for row numbers.
    /// Rows cannot be added or deleted by the user.
    /// </summary>
    private static DataGridView Grid() => new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = true, RowHeadersWidth = 34, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// A one-column stack whose rows are all auto-sized. When fill is true it docks to fill;
    /// otherwise it docks to the top and auto-sizes. Callers switch one row to 100 percent to take
    /// the spare height.
    /// </summary>
    private static TableLayoutPanel Rows(int count, bool fill = false) { var grid = new TableLayoutPanel { ColumnCount = 1, RowCount = count, Dock = fill ? DockStyle.Fill : DockStyle.Top, AutoSize = !fill, Margin = Padding.Empty }; grid.ColumnStyles.Add(new(SizeType.Percent, 100)); for (int index = 0; index < count; index++) grid.RowStyles.Add(new(SizeType.AutoSize)); return grid; }
    /// <summary>
    /// A width of 0 makes an auto-sized column and any other value a percent share. For example,
    /// Line(100, 0) stretches the first cell and sizes the second to its control.
    /// </summary>
    private static TableLayoutPanel Line(params float[] widths) { var grid = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = widths.Length, Margin = Padding.Empty }; foreach (var width in widths) grid.ColumnStyles.Add(width == 0 ? new(SizeType.AutoSize) : new(SizeType.Percent, width)); return grid; }
    /// <summary>
    /// Fill-docked groups take the available space; the others dock to the top and shrink to their
    /// content.
    /// </summary>
    private static GroupBox Group(string name, Control content, bool fill = false) => new() { Text = name, Dock = fill ? DockStyle.Fill : DockStyle.Top, AutoSize = !fill, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(8, 18, 8, 8), Margin = new(4), Controls = { content } };
    /// <summary>
    /// A zero maximum height leaves the height unbounded, so the auto-sized label wraps at the
    /// width limit. The limit starts at 540 and then follows the parent's client width minus its
    /// padding and 10, never below 100.
    /// </summary>
    private static void Wrap(Label label, Control parent) { label.MaximumSize = new(540, 0); parent.SizeChanged += (_, _) => label.MaximumSize = new(Math.Max(100, parent.ClientSize.Width - parent.Padding.Horizontal - 10), 0); label.Dock = DockStyle.Top; }
}
