namespace RedshiftSQLab.Services;

internal sealed record S3ImportTarget(
    string Bucket,
    string DataKey,
    string ManifestKey)
{
    internal string DataUri => "s3://" + Bucket + "/" + DataKey;

    internal string ManifestUri =>
        "s3://" + Bucket + "/" + ManifestKey;

    /// <summary>
    /// Each import goes into a fresh "import-&lt;32 hex digits&gt;/" folder, so the data and
    /// manifest keys never collide with an earlier import.
    /// </summary>
    internal static S3ImportTarget Create(S3Settings settings)
    {
        settings.Validate();
        var directory = S3ListingService.FolderPrefix(
            settings.Prefix) +
            "import-" +
            Guid.NewGuid().ToString("N") +
            "/";

        return new S3ImportTarget(
            settings.Bucket,
            directory + "data.csv",
            directory + "manifest.json");
    }
}
