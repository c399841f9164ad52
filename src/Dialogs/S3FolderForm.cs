/*
 * A modal dialog that browses S3 buckets, folders and files, lets the user delete a file or
 * folder, and returns the bucket and prefix the user picks. The path box, the Up button and grid
 * double-clicks all lead into NavigateAsync, which finds the bucket's region on a worker thread
 * and lists its entries. Only after that succeeds does it commit bucket, prefix, region and
 * Connected. The shared pending token source acts as a busy flag: while it is set, navigation,
 * deletion, the context menu and closing are held back. UpdateActions recomputes every control's
 * enabled state from it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Amazon.S3;
using Amazon.S3.Model;
using RedshiftSQLab.Controls;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Dialogs;

internal sealed class S3FolderForm : ReferenceForm
{
    /// <summary>
    /// Holds the credentials for every client; each client is built from a copy that replaces only
    /// Region.
    /// </summary>
    private readonly S3Settings settings;
    readonly HintTextBox path = new() { Dock = DockStyle.Fill, PlaceholderText = "s3://bucket/folder/（直接指定も可能）" };
    readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    readonly ReferenceButton go = new() { Text = "移動", AutoSize = true }, up = new() { Text = "上へ", AutoSize = true };
    readonly CommandIcons icons = new();
    readonly ContextMenuStrip itemMenu = new();
    readonly ReferenceButton choose = new() { Text = "このフォルダーを選択", AutoSize = true, Accent = "primary" };
    readonly Label progress = new() { AutoSize = true };
    /// <summary>
    /// The location of the last successful listing, not of the path box; an empty bucket means the
    /// bucket list itself is shown.
    /// </summary>
    string bucket = "", prefix = "";
    internal string SelectedBucket { get; private set; } = "";
    internal string SelectedPrefix { get; private set; } = "";
    internal bool Connected { get; private set; }
    /// <summary>
    /// Starts as the configured region and is replaced by the region found for each bucket
    /// navigated into.
    /// </summary>
    internal string SelectedRegion { get; private set; }
    /// <summary>
    /// Non-null while a listing or deletion runs; it is both the busy flag and the cancel handle
    /// used by FormClosing.
    /// </summary>
    CancellationTokenSource? pending;
    internal S3FolderForm(S3Settings settings)
    {
        this.settings = settings;
        SelectedRegion = settings.Region;
        Text = "RedshiftSQLab — S3フォルダーの選択"; ClientSize = new(920,520); MinimumSize=new(760,420); StartPosition=FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(12), ColumnCount=1, RowCount=4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle()); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle()); layout.RowStyles.Add(new RowStyle());
        var top = new TableLayoutPanel { Dock=DockStyle.Fill, AutoSize=true, ColumnCount=3 }; top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); for(int column=0;column<2;column++) top.ColumnStyles.Add(new ColumnStyle()); top.Controls.Add(path,0,0); top.Controls.Add(go,1,0); top.Controls.Add(up,2,0); layout.Controls.Add(top,0,0);
        grid.Columns.Add(new DataGridViewImageColumn { Name="icon", HeaderText="", Width=26, AutoSizeMode=DataGridViewAutoSizeColumnMode.None, ImageLayout=DataGridViewImageCellLayout.Normal });
        grid.Columns.Add("name","名前"); grid.Columns.Add("created","作成日時"); grid.Columns.Add("modified","更新日時");
        grid.Columns[1].FillWeight=50; grid.Columns[2].FillWeight=grid.Columns[3].FillWeight=25;
        foreach(DataGridViewColumn column in grid.Columns) column.SortMode=DataGridViewColumnSortMode.NotSortable;
        layout.Controls.Add(grid,0,1);
        layout.Controls.Add(new Label { AutoSize=true, Dock=DockStyle.Fill, Text = "ファイルは更新日時、バケットは作成日時を表示します。フォルダーの日時は取得できないため「—」と表示します。" },0,2);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft}; var cancel=new ReferenceButton{Text="キャンセル",AutoSize=true,MinimumSize=new(110,30)};
        cancel.Click += (_,_) => Close(); CancelButton=cancel;
        actions.Controls.AddRange(new Control[]{cancel,choose,progress}); layout.Controls.Add(actions,0,3); Controls.Add(layout);
        // Prefills the saved destination so the NavigatePathAsync run from Shown opens it; an
        // empty saved bucket leaves the box empty.
        path.Text=settings.Bucket.Length==0?"":"s3://"+settings.Bucket+"/"+settings.Prefix;
        go.Click += async (_,_)=>await NavigatePathAsync();
        // Trims the trailing slash and cuts after the last remaining one: prefix "a/b/" gives
        // "a/", and "a/" gives "" (bucket root). At the bucket root the prefix is empty, so the
        // target bucket becomes "" and the bucket list is loaded.
        up.Click += async (_,_)=>{ var p=prefix.TrimEnd('/'); int i=p.LastIndexOf('/'); await NavigateAsync(prefix.Length==0?"":bucket,i<0?"":p[..(i+1)]); };
        path.TextChanged += (_,_)=>UpdateActions();
        // Header clicks, busy periods and files are ignored; a bucket opens at its root, while a
        // folder keeps the current bucket and uses its Value as the full prefix.
        grid.CellDoubleClick += async(_,e)=>{ if(e.RowIndex<0||pending!=null||grid.Rows[e.RowIndex].Tag is not S3FolderEntry entry||entry.Kind=="file")return; await NavigateAsync(entry.Kind=="bucket"?entry.Value:bucket,entry.Kind=="bucket"?"":entry.Value); };
        var delete = itemMenu.Items.Add("削除", icons.Get("delete", 16), async (_, _) => await DeleteSelectedAsync()); grid.ContextMenuStrip=itemMenu;
        // Right-click selects the row under the pointer so the menu acts on it; a click on empty
        // space clears the selection, which makes Opening cancel the menu.
        grid.MouseDown += (_,e)=>{ if(e.Button!=MouseButtons.Right||pending!=null)return; int row=grid.HitTest(e.X,e.Y).RowIndex; grid.ClearSelection(); if(row>=0){ grid.CurrentCell=grid.Rows[row].Cells[1]; grid.Rows[row].Selected=true; } };
        // Only a single file or folder can be deleted, so buckets and empty selections suppress
        // the menu entirely.
        itemMenu.Opening += (_,e)=>{ bool enabled=pending==null&&grid.SelectedRows.Count==1&&grid.SelectedRows[0].Tag is S3FolderEntry entry&&entry.Kind is "file" or "folder"; delete.Enabled=enabled; e.Cancel=!enabled; };
        // Returns the loaded location; UpdateActions only enables this button when the path box
        // text matches that location exactly.
        choose.Click += (_,_)=>{ if(!choose.Enabled)return; SelectedBucket=bucket; SelectedPrefix=prefix; DialogResult=DialogResult.OK; };
        // Closing during work cancels it and keeps the form open; once the finally block clears
        // pending, the user can close again.
        FormClosing += (_,e)=>{if(pending!=null){pending.Cancel();e.Cancel=true;}}; Shown += async(_,_)=>await NavigatePathAsync(); UpdateActions();
    }
    /// <summary>
    /// Editing the path without pressing Go disables selection, and Connected stays false until a
    /// listing succeeds.
    /// </summary>
    void UpdateActions(){ go.Enabled=pending==null; up.Enabled=pending==null&&bucket.Length>0; path.Enabled=grid.Enabled=pending==null; choose.Enabled=pending==null&&bucket.Length>0&&path.Text=="s3://"+bucket+"/"+prefix&&Connected; }
    /// <summary>
    /// Only parse failures are caught here; NavigateAsync reports its own errors.
    /// </summary>
    async Task NavigatePathAsync(){try{var (nextBucket,nextPrefix)=S3FolderService.ParsePath(path.Text);await NavigateAsync(nextBucket,nextPrefix);}catch(ArgumentException ex){ShowError(ex, "処理を完了できませんでした。");}}
    async Task NavigateAsync(string targetBucket,string targetPrefix)
    {
        // A second request while one is running is dropped, not queued.
        if(pending!=null)return;
        // Progress<int> posts reports back to the UI thread; reports are dropped once this
        // operation is no longer the pending one or the form is gone.
        using var cancellation=new CancellationTokenSource(); pending=cancellation; var countProgress=new Progress<int>(count=>{if(ReferenceEquals(pending,cancellation)&&!IsDisposed)progress.Text=$"一覧を取得中… {count:N0}件";}); UpdateActions(); progress.Text="一覧を取得中…";
        try
        {
            // Client creation, the region lookup and listing run off the UI thread, and the result
            // pairs the entries with the region used.
            var (entries,targetRegion)=await Task.Run(async()=>{
                var resolvedRegion=SelectedRegion;
                using var initial=S3ListingService.CreateAuthenticationClient(settings with{Region=resolvedRegion});
                // The region is looked up only when switching to another bucket; the bucket list
                // and the current bucket reuse SelectedRegion.
                if(targetBucket.Length>0&&targetBucket!=bucket)
                {
                    var location=(await initial.GetBucketLocationAsync(new GetBucketLocationRequest{BucketName=targetBucket},cancellation.Token)).Location;
                    // A null or empty location maps to us-east-1 and the legacy "EU" value maps to
                    // eu-west-1; any other value is used as given.
                    resolvedRegion=location?.Value switch{null or ""=>"us-east-1",var value when value=="EU"=>"eu-west-1",var value=>value};
                }
                using var client=S3ListingService.CreateAuthenticationClient(settings with{Region=resolvedRegion});
                return(await S3FolderService.ReadAllAsync(client,targetBucket,targetPrefix,cancellation.Token,countProgress),resolvedRegion);
            });
            // A cancel that arrives after the listing finished still discards the results instead
            // of committing them.
            cancellation.Token.ThrowIfCancellationRequested();
            // State changes only after success, so a failure leaves the previous listing, location
            // and region in place; the path text is normalised so the choose button can enable.
            bucket=targetBucket;prefix=targetPrefix;SelectedRegion=targetRegion;Connected=true;path.Text=bucket.Length==0?"":"s3://"+bucket+"/"+prefix;grid.Rows.Clear();
            // Buckets and folders get a trailing slash; the entry kept in Tag drives double-click,
            // the context menu and deletion.
            foreach(var entry in entries){int row=grid.Rows.Add(icons.Get(entry.Kind=="bucket"?"s3":entry.Kind=="folder"?"open":"new", 16),entry.Kind=="file"?entry.Name:entry.Name+"/",Stamp(entry.Created),Stamp(entry.Modified));grid.Rows[row].Tag=entry;}
        }
        catch(OperationCanceledException)
        {
            ShowNotice("一覧の取得を中止しました（または60秒経過）。");
        }
        catch (ArgumentException ex)
        {
            // Argument errors get a generic message rather than the connection checklist below.
            ShowError(ex, "処理を完了できませんでした。");
        }
        catch (Exception ex)
        {
            ShowError(ex, "S3に接続できませんでした。認証情報・リージョン・保存先・一覧取得権限・ネットワークを確認してください。バケット一覧の権限がない場合は保存先を直接入力できます。");
        }
        finally
        {
            // Runs on every outcome, so controls are always re-enabled.
            pending=null;progress.Text="";UpdateActions();
        }
    }
    async Task DeleteSelectedAsync()
    {
        // Buckets are never deleted here, and the menu already hides them.
        if (pending != null || grid.SelectedRows.Count != 1 || grid.SelectedRows[0].Tag is not S3FolderEntry entry || entry.Kind == "bucket") return;
        // Captured up front so the re-listing afterwards targets the folder where deletion
        // started.
        var deletedBucket = bucket; var deletedPrefix = prefix;
        using var cancellation = new CancellationTokenSource(); pending = cancellation; UpdateActions(); progress.Text = "削除対象を確認中…";
        // Tells cancels and failures before the confirmation apart from those after it; only the
        // latter warn about partial deletion.
        var deletionStarted = false;
        try
        {
            using AmazonS3Client client = S3ListingService.CreateAuthenticationClient(settings with { Region = SelectedRegion });
            // Keys are gathered before asking the user; an empty result means the item has already
            // vanished.
            var keys = await S3DeletionService.PrepareAsync(client, deletedBucket, deletedPrefix, entry, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (keys.Length == 0) { ShowNotice("削除対象がありません。一覧を再取得してください。"); return; }
            var message = $"s3://{deletedBucket}/{entry.Value}\nを削除しますか？" + (entry.Kind == "folder" ? "\nこのフォルダー配下のファイル・サブフォルダーも削除対象です。" : "");
            // The default button is No, so pressing Enter does not delete.
            if (MessageBox.Show(this, message, "S3の削除確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            deletionStarted = true; progress.Text = "削除中…";
            await S3DeletionService.DeleteAsync(client, deletedBucket, deletedPrefix, entry, keys, cancellation.Token);
            ShowNotice("削除しました。");
        }
        catch (OperationCanceledException) { ShowNotice(deletionStarted ? "削除を中止しました。一部が削除済みの場合があります。" : "削除対象の確認を中止しました。"); }
        catch (Exception ex) { ShowError(ex, deletionStarted ? "削除を完了できませんでした。一部が削除済みの場合があります。" : "削除対象を確認できませんでした。"); }
        finally { pending = null; progress.Text = ""; UpdateActions(); }
        // Runs after finally has cleared pending; otherwise NavigateAsync would return at once
        // without refreshing.
        if (deletionStarted) await NavigateAsync(deletedBucket, deletedPrefix);
    }
    protected override void Dispose(bool disposing)
    {
        // The menu and icon set are created by this form, so they are released only on explicit
        // disposal.
        base.Dispose(disposing);
        if (!disposing) return;
        itemMenu.Dispose();
        icons.Dispose();
    }
    /// <summary>
    /// Missing dates, such as for folders, show a dash; present ones are shown in local time.
    /// </summary>
    static string Stamp(DateTime? value) => value?.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss") ?? "—";
}
