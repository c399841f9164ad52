using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RedshiftSQLab.Services;

/// <summary>
/// S3 destination and credentials for imports. The secret key carries JsonIgnore like
/// ConnectionSettings, and ToString hides every member.
/// </summary>
internal sealed record S3Settings
{
    public string Bucket { get; init; } = "";
    public string Prefix { get; init; } = "";
    public string Region { get; init; } = "ap-northeast-1";
    public bool UseAccessKeys { get; init; }
    public string Profile { get; init; } = "default";
    public string AccessKeyId { get; init; } = "";
    [JsonIgnore] public string SecretAccessKey { get; init; } = "";
    public override string ToString() => "S3Settings (credentials omitted)";

    /// <summary>
    /// An empty bucket is allowed so a profile can be saved before a bucket is picked; callers that
    /// need one check it themselves.
    /// </summary>
    public void Validate()
    {
        if (Bucket.Length > 0 && (Bucket.Length is < 3 or > 63 || !Regex.IsMatch(Bucket, "\\A[a-z0-9][a-z0-9.-]*[a-z0-9]\\z") || Bucket.Contains("..")))
            throw new ArgumentException("バケット名は3～63文字の英小文字・数字・ピリオド・ハイフンで入力してください。");
        // S3 keys are at most 1,024 UTF-8 bytes; an empty segment ("//") or a leading slash would
        // make a folder that the listing cannot show.
        if (Encoding.UTF8.GetByteCount(Prefix) > 1024 || Prefix.Any(char.IsControl) || Prefix.StartsWith('/') || Prefix.Contains("//"))
            throw new ArgumentException("フォルダーは「folder/sub/」の形式で入力してください（先頭の/・連続した/・制御文字は不可）。");
        if (Region.Length > 0 && !Regex.IsMatch(Region, @"\A[a-z]{2}(?:-[a-z0-9]+)+-[0-9]+\z"))
            throw new ArgumentException("リージョンは ap-northeast-1 の形式で入力してください。");
    }

    /// <summary>
    /// The secret is not kept by every save, so it is required only when a request is about to be
    /// signed with it.
    /// </summary>
    public void ValidateAuthentication(bool requireSecret)
    {
        if (UseAccessKeys && string.IsNullOrWhiteSpace(AccessKeyId)) throw new ArgumentException("アクセスキーIDを入力してください。");
        if (UseAccessKeys && requireSecret && string.IsNullOrWhiteSpace(SecretAccessKey)) throw new ArgumentException("シークレットアクセスキーを入力してください。");
        if (!UseAccessKeys && string.IsNullOrWhiteSpace(Profile)) throw new ArgumentException("AWSプロファイル名を入力してください。");
        if (new[] { AccessKeyId, SecretAccessKey, Profile }.Any(value => value.Any(char.IsControl))) throw new ArgumentException("設定に制御文字は使えません。");
    }
}
