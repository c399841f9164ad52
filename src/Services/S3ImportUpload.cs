/*
 * Uploads an import's CSV stream to its data key, then a JSON manifest listing that data URI as a
 * mandatory entry. The manifest goes up only after the data put has finished. Both puts send
 * IfNoneMatch "*", so each write is conditional on the key not already existing.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System.Text.Json;

namespace RedshiftSQLab.Services;

internal static class S3ImportUpload
{
    internal static async Task UploadAsync(
        IAmazonS3 client,
        CsvImportSnapshot snapshot,
        S3ImportTarget target,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();

        // Rewinds the snapshot stream; AutoCloseStream false leaves it open for the snapshot to
        // dispose.
        snapshot.Stream.Position = 0;
        await client.PutObjectAsync(
            new PutObjectRequest
            {
                BucketName = target.Bucket,
                Key = target.DataKey,
                InputStream = snapshot.Stream,
                AutoCloseStream = false,
                AutoResetStreamPosition = true,
                ContentType = "text/csv",
                IfNoneMatch = "*"
            },
            cancellation
        ).ConfigureAwait(false);

        cancellation.ThrowIfCancellationRequested();

        var manifest = JsonSerializer.Serialize(
            new { entries = new[] { new { url = target.DataUri, mandatory = true } } });

        await client.PutObjectAsync(
            new PutObjectRequest
            {
                BucketName = target.Bucket,
                Key = target.ManifestKey,
                ContentBody = manifest,
                ContentType = "application/json",
                IfNoneMatch = "*"
            },
            cancellation
        ).ConfigureAwait(false);

        cancellation.ThrowIfCancellationRequested();
    }
}
