using Amazon.S3;
using Amazon.S3.Model;

namespace RedshiftSQLab.Services;

/// <summary>
/// One listing page; NextToken is null on the last page and otherwise is passed back to fetch the
/// next one.
/// </summary>
internal sealed record S3FolderPage(S3FolderEntry[] Items, string? NextToken);

internal static class S3FolderService
{
    internal static (string Bucket, string Prefix) ParsePath(string text)
    {
        text = text.Trim();

        // Blank input yields an empty bucket, which ReadAsync answers with the bucket list rather
        // than a folder.
        if (text.Length == 0)
        {
            return ("", "");
        }

        if (!text.StartsWith(
            "s3://",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "保存先は s3://バケット名/フォルダー/ の形式で入力してください。");
        }

        var value = text[5..];
        var index = value.IndexOf('/');

        var bucket = index < 0
            ? value
            : value[..index];

        var prefix = index < 0
            ? ""
            : value[(index + 1)..];

        // Runs the parsed pair through S3Settings validation before returning it.
        new S3Settings
        {
            Bucket = bucket,
            Prefix = prefix
        }.Validate();

        // FolderPrefix adds the trailing slash, so "a/b" becomes "a/b/".
        return (
            bucket,
            S3ListingService.FolderPrefix(prefix));
    }

    internal static async Task<S3FolderEntry[]> ReadAllAsync(
        IAmazonS3 client,
        string bucket,
        string prefix,
        CancellationToken cancellation,
        IProgress<int>? progress = null)
    {
        var items = new List<S3FolderEntry>();
        // Records every token already followed; a token that comes back again would otherwise loop
        // forever.
        var seenTokens = new HashSet<string>(StringComparer.Ordinal);
        string? token = null;

        do
        {
            // Linked to the caller's token, so each page gets its own 60-second limit while caller
            // cancellation still stops it.
            using var pageTimeout =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation);

            pageTimeout.CancelAfter(
                TimeSpan.FromSeconds(60));

            var page = await ReadAsync(
                client,
                bucket,
                prefix,
                token,
                pageTimeout.Token
            ).ConfigureAwait(false);

            items.AddRange(page.Items);
            // Reports the running total across pages, not the size of this page.
            progress?.Report(items.Count);

            token = page.NextToken;

            if (token is not null && !seenTokens.Add(token))
            {
                throw new InvalidDataException(
                    "S3の一覧応答が繰り返されました。");
            }
        }
        while (token is not null);

        cancellation.ThrowIfCancellationRequested();

        // Each page is sorted only within itself, so the combined list is sorted again; false
        // orders before true, which puts non-files first.
        return items
            .OrderBy(i => i.Kind == "file")
            .ThenBy(i => i.Name, StringComparer.Ordinal)
            .ToArray();
    }

    internal static async Task<S3FolderPage> ReadAsync(
        IAmazonS3 client,
        string bucket,
        string prefix,
        string? token,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();

        // Without a bucket, the prefix is ignored and the account's buckets are listed instead.
        if (bucket.Length == 0)
        {
            var response = await client.ListBucketsAsync(
                new ListBucketsRequest
                {
                    MaxBuckets = 1000,
                    ContinuationToken = token
                },
                cancellation
            ).ConfigureAwait(false);

            cancellation.ThrowIfCancellationRequested();

            // && binds tighter than ||, so this rejects more than 1000 buckets, or a non-empty
            // token equal to the one just sent.
            if (response.Buckets?.Count > 1000 ||
                !string.IsNullOrEmpty(response.ContinuationToken) &&
                response.ContinuationToken == token)
            {
                throw new InvalidDataException(
                    "S3の一覧応答を確認できませんでした。");
            }

            var buckets = (response.Buckets ?? [])
                .Select(b => new S3FolderEntry(
                    "bucket",
                    b.BucketName,
                    b.BucketName,
                    b.CreationDate,
                    null))
                .ToArray();

            if (buckets.Any(i => string.IsNullOrWhiteSpace(i.Value)))
            {
                throw new InvalidDataException(
                    "S3の一覧応答を確認できませんでした。");
            }

            // An empty token is turned into null so ReadAllAsync stops.
            return new S3FolderPage(
                buckets,
                string.IsNullOrEmpty(response.ContinuationToken)
                    ? null
                    : response.ContinuationToken);
        }

        new S3Settings
        {
            Bucket = bucket,
            Prefix = prefix
        }.Validate();

        // The "/" delimiter folds deeper keys into CommonPrefixes, keeping the listing one level
        // deep.
        var objectResponse = await client.ListObjectsV2Async(
            new ListObjectsV2Request
            {
                BucketName = bucket,
                Prefix = prefix,
                Delimiter = "/",
                MaxKeys = 1000,
                ContinuationToken = token
            },
            cancellation
        ).ConfigureAwait(false);

        cancellation.ThrowIfCancellationRequested();

        // Rejects a missing truncation flag, more than 1000 entries, or a truncated page without a
        // new token.
        if (objectResponse.IsTruncated is null ||
            (objectResponse.CommonPrefixes?.Count ?? 0) +
            (objectResponse.S3Objects?.Count ?? 0) > 1000 ||
            objectResponse.IsTruncated == true &&
            (string.IsNullOrEmpty(objectResponse.NextContinuationToken) ||
             objectResponse.NextContinuationToken == token))
        {
            throw new InvalidDataException(
                "S3の一覧応答を確認できませんでした。");
        }

        var folders = (objectResponse.CommonPrefixes ?? [])
            .Select(p =>
            {
                // With prefix "a/", "a/b/" becomes folder "b" with value "a/b/"; a prefix equal to
                // "a/" itself or lacking the slash is rejected.
                if (p is null ||
                    !p.StartsWith(prefix, StringComparison.Ordinal) ||
                    p.Length <= prefix.Length ||
                    !p.EndsWith('/'))
                {
                    throw new InvalidDataException(
                        "S3のフォルダー応答を確認できませんでした。");
                }

                return new S3FolderEntry(
                    "folder",
                    p[prefix.Length..].TrimEnd('/'),
                    p,
                    null,
                    null);
            });

        // Keys keep the text after the prefix as their name; the filter then drops the key equal
        // to the prefix and any key ending in "/".
        var files = (objectResponse.S3Objects ?? [])
            .Select(o =>
            {
                if (o.Key is null ||
                    !o.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "S3のファイル応答を確認できませんでした。");
                }

                return new S3FolderEntry(
                    "file",
                    o.Key[prefix.Length..],
                    o.Key,
                    null,
                    o.LastModified);
            })
            .Where(i => i.Value != prefix && !i.Value.EndsWith('/'));

        var items = folders
            .Concat(files)
            .OrderBy(i => i.Kind == "file")
            .ThenBy(i => i.Name, StringComparer.Ordinal)
            .ToArray();

        // A token is returned only while the listing is truncated.
        return new S3FolderPage(
            items,
            objectResponse.IsTruncated == true
                ? objectResponse.NextContinuationToken
                : null);
    }
}
