/*
 * Holds one Redshift connection profile as an immutable record, checks it, and turns it into an
 * ODBC connection string. BuildConnectionString runs Validate first, so an invalid profile throws
 * ArgumentException before any string exists. The password is passed in as an argument rather than
 * read from the record. InstalledDrivers supplies the Redshift driver names found in the registry.
 */
using System.Data.Odbc;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace RedshiftSQLab.Services;

internal sealed record ConnectionSettings
{
    public string ConnectionName { get; init; } = "";
    public string Driver { get; init; } = "Amazon Redshift (x64)";
    public string Host { get; init; } = "";
    public int Port { get; init; } = 5439;
    public string Database { get; init; } = "dev";
    public string User { get; init; } = "";
    public bool Iam { get; init; }
    public bool UseAwsProfile { get; init; } = true;
    public string RawEndpoint { get; init; } = "";
    public bool JdbcInput { get; init; }
    public bool SaveSecrets { get; init; }
    public string AccessKeyId { get; init; } = "";
    /// <summary>
    /// JsonIgnore keeps the secret key and password out of System.Text.Json output for this record.
    /// </summary>
    [JsonIgnore] public string SecretAccessKey { get; init; } = "";
    [JsonIgnore] public string Password { get; init; } = "";
    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print every property, the
    /// key and password included.
    /// </summary>
    public override string ToString() => "ConnectionSettings (credentials omitted)";
    public string Profile { get; init; } = "default";
    public string Region { get; init; } = "";
    public string ClusterId { get; init; } = "";
    public string SslMode { get; init; } = "verify-full";
    public int Timeout { get; init; } = 60;
    public int StreamingRows { get; init; } = 1000;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Driver)) throw new ArgumentException("ODBCドライバーを指定してください。");
        // Host must be a bare name or address. Text CheckHostName cannot classify is rejected, and
        // so is any colon, which rules out host:port input and IPv6 literals.
        if (string.IsNullOrWhiteSpace(Host) || Uri.CheckHostName(Host) == UriHostNameType.Unknown || Host.Contains(':'))
            throw new ArgumentException("ホスト名だけを入力してください（ポート・URL・データベース名は別欄です）。");
        // Allowed ranges are port 1–65535, timeout 1–600 and streaming rows 1–1,000,000, all
        // reported with one shared message.
        if (Port is < 1 or > 65535 || Timeout is < 1 or > 600 || StreamingRows is < 1 or > 1_000_000)
            throw new ArgumentException("ポート、タイムアウト、取得行数が範囲外です。");
        if (string.IsNullOrWhiteSpace(Database)) throw new ArgumentException("データベース名を入力してください。");
        if (!Iam && string.IsNullOrWhiteSpace(User)) throw new ArgumentException("DBユーザーを入力してください。");
        if (Iam && UseAwsProfile && string.IsNullOrWhiteSpace(Profile)) throw new ArgumentException("AWSプロファイル名を入力してください。");
        if (Iam && !UseAwsProfile && string.IsNullOrWhiteSpace(AccessKeyId)) throw new ArgumentException("アクセスキーIDを入力してください。");
        if (SslMode is not ("verify-full" or "verify-ca" or "require")) throw new ArgumentException("SSL設定が不正です。");
        foreach (var value in new[] { Driver, Host, Database, User, Profile, Region, ClusterId, AccessKeyId })
            if (value is not null && value.Any(char.IsControl)) throw new ArgumentException("設定に制御文字は使えません。");
    }

    public string BuildConnectionString(string password)
    {
        Validate();
        var builder = new OdbcConnectionStringBuilder { Driver = Driver };
        // Host, Port and the numeric settings go in unquoted because Validate has already
        // restricted them; free-text values go through Quote.
        builder["Host"] = Host; builder["Port"] = Port; builder["Database"] = Quote(Database);
        builder["SSLMode"] = SslMode; builder["LoginTimeout"] = Timeout; builder["StreamingCursorRows"] = StreamingRows;
        builder["ApplicationName"] = "RedshiftSQLab"; builder["IAM"] = Iam ? 1 : 0;
        if (User.Length > 0) builder["UID"] = Quote(User);
        // In IAM mode the password argument is ignored, and authentication uses either a named AWS
        // profile or an access key pair.
        if (Iam)
        {
            if (UseAwsProfile) builder["Profile"] = Quote(Profile);
            else
            {
                // The secret key is checked only here, because Validate does not look at it.
                if (string.IsNullOrWhiteSpace(SecretAccessKey)) throw new ArgumentException("シークレットアクセスキーを入力してください。");
                builder["AccessKeyID"] = Quote(AccessKeyId); builder["SecretAccessKey"] = Quote(SecretAccessKey);
            }
            builder["StsConnectionTimeout"] = Timeout;
            if (Region.Length > 0) builder["region"] = Quote(Region);
            if (ClusterId.Length > 0) builder["ClusterId"] = Quote(ClusterId);
        }
        else builder["PWD"] = Quote(password);
        return builder.ConnectionString;
    }

    /// <summary>
    /// Wraps a value in ODBC braces so that semicolons and equals signs stay inside it, and doubles
    /// each closing brace; for example, a}b becomes {a}}b}.
    /// </summary>
    private static string Quote(string value) => "{" + value.Replace("}", "}}", StringComparison.Ordinal) + "}";

    public static string[] InstalledDrivers()
    {
        using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = local.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");
        // Returns the value names under ODBC Drivers that contain Redshift in any case, sorted; a
        // missing key gives an empty array.
        return key?.GetValueNames().Where(n => n.Contains("Redshift", StringComparison.OrdinalIgnoreCase)).Order().ToArray() ?? [];
    }
}
