/*
 * Checks and carries out S3 deletions of one file or one folder directly under a parent prefix.
 * ValidateTarget fixes what a target may be. PrepareAsync then gets the keys: it returns the file
 * key itself, or it lists every page under a folder prefix and rejects the whole listing on any
 * key outside the prefix or any bad continuation state. DeleteAsync takes those keys, checks the
 * target and the keys again, and deletes them one at a time.
 */
using Amazon.S3;
using Amazon.S3.Model;

namespace RedshiftSQLab.Services;

/// <summary>ファイル/フォルダー削除対象を事前検査し、フォルダーは完全な列挙結果だけを返す。</summary>
internal static class S3DeletionService
{
    internal static void ValidateTarget(string bucket, string parentPrefix, S3FolderEntry item)
    {
        new S3Settings { Bucket = bucket, Prefix = parentPrefix }.Validate();
        if (string.IsNullOrEmpty(bucket) || item.Kind is not ("file" or "folder") || string.IsNullOrEmpty(item.Value)
            || !item.Value.StartsWith(parentPrefix, StringComparison.Ordinal) || item.Value.Length <= parentPrefix.Length)
            throw new ArgumentException("削除対象を確認できませんでした。");
        // Checks the part after the parent prefix. With parent "logs/", the folder "logs/a/"
        // passes, "logs/a/b/" fails, and the file "logs/x.csv" passes. The Length check above
        // keeps the target from being the parent itself.
        string relative = item.Value[parentPrefix.Length..];
        if (item.Kind == "folder" && (!relative.EndsWith('/') || relative[..^1].Contains('/'))
            || item.Kind == "file" && relative.Contains('/'))
            throw new ArgumentException("選択した" + (item.Kind == "file" ? "ファイル" : "フォルダー") + "以外は削除できません。");
    }

    /// <summary>存在するキーだけを返す。1件でも対象外・不正な続き応答なら削除前に失敗する。</summary>
    internal static async Task<string[]> PrepareAsync(IAmazonS3 client, string bucket, string parentPrefix,
        S3FolderEntry item, CancellationToken cancellation)
    {
        ValidateTarget(bucket, parentPrefix, item);
        cancellation.ThrowIfCancellationRequested();
        // A file is not listed, so whether its key exists is not checked here.
        if (item.Kind == "file") return [item.Value];
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var usedTokens = new HashSet<string>(StringComparer.Ordinal);
        string? token = null;
        do
        {
            var page = await client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = bucket,
                Prefix = item.Value,
                ContinuationToken = token,
                MaxKeys = 1000,
            }, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // A page with no IsTruncated value cannot show whether more pages follow, so the
            // listing stops.
            if (page.IsTruncated is null) throw new InvalidDataException("削除対象の一覧応答を確認できませんでした。");
            foreach (var o in page.S3Objects ?? [])
            {
                if (string.IsNullOrEmpty(o.Key) || !o.Key.StartsWith(item.Value, StringComparison.Ordinal))
                    throw new InvalidDataException("削除対象の範囲外のファイルが応答に含まれています。");
                keys.Add(o.Key);
            }
            token = page.IsTruncated == true ? page.NextContinuationToken : null;
            // A missing or repeated token while more pages are reported would end or loop the
            // listing, so the listing fails.
            if (page.IsTruncated == true && (string.IsNullOrEmpty(token) || !usedTokens.Add(token)))
                throw new InvalidDataException("削除対象の一覧応答が不正です。");
        } while (token is not null);
        // The HashSet removes duplicate keys across pages, and the ordinal sort gives a stable
        // order.
        return keys.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>確認済みのキー集合だけを順次削除する。</summary>
    internal static async Task DeleteAsync(IAmazonS3 client, string bucket, string parentPrefix,
        S3FolderEntry item, IReadOnlyList<string> keys, CancellationToken cancellation)
    {
        ValidateTarget(bucket, parentPrefix, item);
        // Every key is checked before any deletion starts: a file allows only its own key, and a
        // folder allows only keys under its prefix.
        if (keys.Any(key => string.IsNullOrEmpty(key) || (item.Kind == "file" ? key != item.Value
            : !key.StartsWith(item.Value, StringComparison.Ordinal))))
            throw new ArgumentException("削除対象が選択範囲と一致しません。");
        foreach (string key in keys.Distinct(StringComparer.Ordinal))
        {
            // A cancellation between requests leaves the keys already deleted gone.
            cancellation.ThrowIfCancellationRequested();
            await client.DeleteObjectAsync(new DeleteObjectRequest { BucketName = bucket, Key = key }, cancellation)
                .ConfigureAwait(false);
        }
    }
}

/// <summary>一覧に表示するファイルまたはフォルダーの項目。</summary>
internal sealed record S3FolderEntry(string Kind, string Name, string Value, DateTime? Created, DateTime? Modified);
