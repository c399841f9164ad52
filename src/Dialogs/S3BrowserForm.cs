/*
 * Lists the objects under the configured S3 bucket and folder prefix one page at a time in a
 * read-only grid. Each button click runs one listing request on a worker thread with a 60-second
 * limit. The returned continuation token is kept so the next-page button can fetch the following
 * page. The shared pending source lets only one request run at a time, and both the cancel button
 * and closing the form cancel it. Cancellation and failures leave the rows already shown in place.
 */
using RedshiftSQLab.Controls;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Dialogs;
internal sealed class S3BrowserForm : ReferenceForm
{
    private readonly S3Settings settings;
    /// <summary>
    /// Non-null only while a listing request is running, so it also serves as the busy flag.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Continuation token from the last page loaded; null before any load and after the final page.
    /// </summary>
    private string? nextToken;
    /// <summary>
    /// Page number shown in the notice; a refresh resets it to 1.
    /// </summary>
    private int page;
    private readonly DataGridView grid = new() { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, AllowUserToDeleteRows=false, RowHeadersVisible=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill };
    private readonly ReferenceButton refresh = new(){Text="先頭から更新",AutoSize=true}, next = new(){Text="次の1,000件",AutoSize=true,Enabled=false}, cancel = new(){Text="中止",AutoSize=true,Enabled=false};
    private readonly Label status = new(){AutoSize=true,Dock=DockStyle.Fill};
    internal S3BrowserForm(S3Settings settings)
    {
        this.settings = settings; Text = "S3ファイル一覧"; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new(860,500);
        var panel = new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Padding=new(10)};
        panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.Percent,100)); panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.Controls.Add(new Label{AutoSize=true,Text="保存先：s3://"+settings.Bucket+"/"+S3ListingService.FolderPrefix(settings.Prefix)},0,0);
        var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill}; buttons.Controls.AddRange(new Control[]{refresh,next,cancel}); panel.Controls.Add(buttons,0,1);
        grid.Columns.Add("key","ファイル名（キー全体）"); grid.Columns.Add("size","サイズ（バイト）"); grid.Columns.Add("modified","更新日時（UTC）");
        grid.Columns[0].FillWeight = 60; grid.Columns[1].FillWeight = grid.Columns[2].FillWeight = 20;
        // Keeps rows in the order the listing returned them.
        foreach(DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        panel.Controls.Add(grid,0,2); panel.Controls.Add(status,0,3); Controls.Add(panel);
        status.Text = "「先頭から更新」で保存先以下のファイルを取得します（サブフォルダーを含む）。";
        refresh.Click += async (_,_) => await LoadPageAsync(true);
        next.Click += async (_,_) => await LoadPageAsync(false);
        cancel.Click += (_,_) => { pending?.Cancel(); cancel.Enabled=false; };
        FormClosing += (_,_) => pending?.Cancel();
    }
    private async Task LoadPageAsync(bool first)
    {
        // Ignores clicks while a request is running, and next-page clicks when no token exists.
        if (pending is not null || (!first && nextToken is null)) return;
        // The timeout and the cancel button both end up as OperationCanceledException.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            pending=cancellation; refresh.Enabled=next.Enabled=false; cancel.Enabled=true; status.Text="S3一覧を取得中…";
            // Passing null restarts the listing from the beginning.
            string? token = first ? null : nextToken;
            var result = await Task.Run(async () =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                using var client = S3ListingService.CreateClient(settings); return await S3ListingService.ReadAsync(client,settings,token,cancellation.Token);
            });
            // The form may have closed during the await, and the second check drops a result that
            // arrives after cancel was clicked.
            if (IsDisposed) return; cancellation.Token.ThrowIfCancellationRequested();
            grid.Rows.Clear();
            foreach (var item in result.Items) grid.Rows.Add(item.Key,item.Size?.ToString("N0")??"",item.Modified?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")??"");
            // For example, a refresh followed by two next-page clicks shows page 3.
            nextToken=result.NextToken; page=first?1:page+1; ShowNotice($"{page}ページ目：{result.Items.Length:N0}件"+(nextToken is null?"／一覧の末尾です。":"／続きがあります。"));
        }
        catch(OperationCanceledException){ if(!IsDisposed) ShowNotice("取得を中止しました（または60秒経過）。表示済みの一覧を保持しています。"); }
        catch(Exception exception){ if(!IsDisposed) ShowError(exception,"取得できませんでした。認証情報・リージョン・バケット・一覧取得権限・ネットワークを確認してください。表示済みの一覧を保持しています。"); }
        finally{ if(!IsDisposed) status.Text=""; pending=null; if(!IsDisposed){refresh.Enabled=true;next.Enabled=nextToken is not null;cancel.Enabled=false;} }
    }
}
