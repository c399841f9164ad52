using Amazon.S3;
using Amazon.S3.Model;

namespace RedshiftSQLab.Services;

/// <summary>
/// Size and Modified are null when the listing does not supply them.
/// </summary>
internal sealed record S3ListingItem(
    string Key,
    long? Size,
    DateTime? Modified);

internal sealed record S3ListingPage(
    S3ListingItem[] Items,
    string? NextToken);

/// <summary>
/// Builds S3 clients from S3Settings and reads the saved destination one page at a time. The
/// endpoint comes from the SDK's own settings (AWS_ENDPOINT_URL_S3), never from here.
/// </summary>
internal static class S3ListingService
{
    /// <summary>
    /// "a/b" and "a/b/" both give "a/b/"; an empty prefix stays empty, meaning the bucket root.
    /// </summary>
    internal static string FolderPrefix(string prefix) => prefix.Length == 0 || prefix.EndsWith('/') ? prefix : prefix + "/";

    internal static Amazon.Runtime.AWSCredentials ResolveCredentials(S3Settings settings)
    {
        settings.ValidateAuthentication(true);
        if (settings.UseAccessKeys) return new Amazon.Runtime.BasicAWSCredentials(settings.AccessKeyId, settings.SecretAccessKey);
        return new Amazon.Runtime.CredentialManagement.CredentialProfileStoreChain().TryGetAWSCredentials(settings.Profile, out var credentials)
            ? credentials
            : throw new ArgumentException($"AWSプロファイル「{settings.Profile}」が見つかりません。");
    }

    /// <summary>
    /// Needs only the credentials, so the bucket list can be read before a bucket is chosen; with
    /// no region the client starts in us-east-1, where GetBucketLocation answers for every bucket.
    /// </summary>
    internal static AmazonS3Client CreateAuthenticationClient(S3Settings settings) =>
        new(ResolveCredentials(settings), Amazon.RegionEndpoint.GetBySystemName(settings.Region.Length == 0 ? "us-east-1" : settings.Region));

    internal static AmazonS3Client CreateClient(S3Settings settings)
    {
        settings.Validate();
        if (settings.Bucket.Length == 0) throw new ArgumentException("バケットを指定してください。");
        return CreateAuthenticationClient(settings);
    }

    /// <summary>
    /// Lists every object under the saved folder, subfolders included, 1,000 keys a page.
    /// </summary>
    internal static async Task<S3ListingPage> ReadAsync(IAmazonS3 client, S3Settings settings, string? token, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var response = await client.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = settings.Bucket,
            Prefix = FolderPrefix(settings.Prefix),
            MaxKeys = 1000,
            ContinuationToken = token
        }, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        var items = (response.S3Objects ?? []).Select(o => new S3ListingItem(o.Key, o.Size, o.LastModified)).ToArray();
        return new S3ListingPage(items, response.IsTruncated == true ? response.NextContinuationToken : null);
    }
}
