/*
 * Tests the connection rules without a warehouse. ConnectionEndpoint.Parse splits typed text into
 * a host, an optional port and an optional database, or refuses it. BuildConnectionString checks
 * every setting and writes each sign-in mode's keys. ConnectionSettingsStore saves settings under
 * the current user's data protection and refuses files it cannot read back. Refusals are matched
 * only on the start of the ArgumentException message, so wording after that prefix can change
 * without breaking a case.
 */
using System.Security.Cryptography;
using System.Text;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class ConnectionRulesTests
{
    /// <summary>
    /// The smallest settings that build. Each case changes one field of it with a `with` copy, so a
    /// refusal points at that field alone. The quoting test shows the other defaults: driver Amazon
    /// Redshift (x64), port 5439 and SSL mode verify-full.
    /// </summary>
    private static readonly ConnectionSettings Valid = new() { Host = "example.com", User = "u" };

    [Theory]
    [InlineData("example.com", "example.com", null, null)]
    [InlineData(" cluster.redshift.amazonaws.com:5439 ", "cluster.redshift.amazonaws.com", 5439, null)]
    [InlineData("10.0.0.1:1/dev_1", "10.0.0.1", 1, "dev_1")]
    [InlineData("JDBC:redshift://host-1:65535/データ", "host-1", 65535, "データ")]
    public void EndpointFillsHostPortAndDatabase(string input, string host, int? port, string? database) =>
        Assert.Equal(new ConnectionEndpoint(host, port, database), ConnectionEndpoint.Parse(input));

    /// <summary>
    /// Port 0, 70000 and a number too large for an int all get the port message, so an overflow
    /// reads as a bad port and not as a general refusal. Every other case gets the host message:
    /// empty text, a jdbc URL missing its port or its database, a user part, a query string, an
    /// extra path segment, another scheme, or a trailing control character.
    /// </summary>
    [Theory]
    [InlineData("host:0", "ポート")]
    [InlineData("host:70000", "ポート")]
    [InlineData("host:99999999999", "ポート")]
    [InlineData("", "ホスト名、")]
    [InlineData("jdbc:redshift://host:5439", "ホスト名、")]
    [InlineData("jdbc:redshift://host/dev", "ホスト名、")]
    [InlineData("user@host:5439/dev", "ホスト名、")]
    [InlineData("host:5439/dev?ssl=true", "ホスト名、")]
    [InlineData("host:5439/dev/more", "ホスト名、")]
    [InlineData("https://host", "ホスト名、")]
    [InlineData("host\n", "ホスト名、")]
    public void EndpointRefusesWhatItCannotRead(string input, string message) =>
        Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => ConnectionEndpoint.Parse(input)).Message);

    /// <summary>
    /// Port, timeout and streaming rows share one message prefix, and 601 is past the timeout
    /// range. The profile is checked only when Iam is set. With UseAwsProfile off, the access key
    /// ID is required first and the secret second. An SslMode of disable is refused, and a control
    /// character in any field is refused.
    /// </summary>
    [Theory]
    [InlineData("driver", "ODBCドライバー")]
    [InlineData("host with port", "ホスト名だけ")]
    [InlineData("url", "ホスト名だけ")]
    [InlineData("port", "ポート、")]
    [InlineData("timeout", "ポート、")]
    [InlineData("rows", "ポート、")]
    [InlineData("database", "データベース名")]
    [InlineData("user", "DBユーザー")]
    [InlineData("profile", "AWSプロファイル名")]
    [InlineData("access key", "アクセスキーID")]
    [InlineData("secret", "シークレットアクセスキー")]
    [InlineData("ssl", "SSL設定")]
    [InlineData("control", "設定に制御文字")]
    public void BuildingRefusesABadSetting(string change, string message)
    {
        // Maps each case name to one broken setting. The default arm covers the control-character
        // case with a tab in Region.
        var settings = change switch
        {
            "driver" => Valid with { Driver = " " },
            "host with port" => Valid with { Host = "example.com:5439" },
            "url" => Valid with { Host = "https://example.com" },
            "port" => Valid with { Port = 0 },
            "timeout" => Valid with { Timeout = 601 },
            "rows" => Valid with { StreamingRows = 0 },
            "database" => Valid with { Database = "" },
            "user" => Valid with { User = "" },
            "profile" => Valid with { Iam = true, Profile = "" },
            "access key" => Valid with { Iam = true, UseAwsProfile = false },
            "secret" => Valid with { Iam = true, UseAwsProfile = false, AccessKeyId = "AKIA" },
            "ssl" => Valid with { SslMode = "disable" },
            _ => Valid with { Region = "a\tb" },
        };
        Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => settings.BuildConnectionString("pw")).Message);
    }

    /// <summary>
    /// Covers the three sign-ins: password, IAM with an AWS profile, and IAM with keys. Typed
    /// values are wrapped in braces with any closing brace doubled. For example, user a;b}c is
    /// written as {a;b}}c}, and password p}w; is written as {p}}w;}. In password mode the absent
    /// list shows that region and ClusterId are left out although they are set.
    /// </summary>
    [Theory]
    [InlineData("password", "IAM=0;UID={a;b}}c};PWD={p}}w;}", "Profile= AccessKeyID= region= ClusterId=")]
    [InlineData("profile", "IAM=1;UID={a;b}}c};Profile={dev};StsConnectionTimeout=60;region={ap-northeast-1};ClusterId={c1}", "PWD= AccessKeyID=")]
    [InlineData("keys", "AccessKeyID={AKIA};SecretAccessKey={s;e}", "PWD= Profile=")]
    public void ConnectionStringQuotesTypedValuesForEachSignIn(string signIn, string expected, string absent)
    {
        var settings = Valid with { User = "a;b}c", Database = "d=1", Region = "ap-northeast-1", ClusterId = "c1" };
        settings = signIn switch
        {
            "profile" => settings with { Iam = true, Profile = "dev" },
            "keys" => settings with { Iam = true, UseAwsProfile = false, AccessKeyId = "AKIA", SecretAccessKey = "s;e" },
            _ => settings,
        };
        string text = settings.BuildConnectionString("p}w;");
        // The shared prefix: Host and Port are written bare, while Database is braced even though
        // it holds only an equals sign.
        Assert.StartsWith("Driver={Amazon Redshift (x64)};Host=example.com;Port=5439;Database={d=1};SSLMode=verify-full;", text);
        Assert.Contains(expected, text);
        foreach (var key in absent.Split(' ')) Assert.DoesNotContain(key, text);
    }

    /// <summary>
    /// Columns are Iam, UseAwsProfile, SaveSecrets, then the password and secret expected after a
    /// reload. The password survives only when SaveSecrets is on and password sign-in is used. The
    /// secret access key survives only when SaveSecrets is on and IAM keys are used. With
    /// SaveSecrets off, neither is kept.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, "", "")]
    [InlineData(false, true, true, "pw", "")]
    [InlineData(true, true, true, "", "")]
    [InlineData(true, false, true, "", "sk")]
    [InlineData(true, false, false, "", "")]
    public void StoreKeepsASecretOnlyWhenOptedInAndUsedBySignIn(bool iam, bool useProfile, bool saveSecrets, string password, string secret)
    {
        string path = Path.GetTempFileName();
        var settings = Valid with { Iam = iam, UseAwsProfile = useProfile, SaveSecrets = saveSecrets, Password = "pw", AccessKeyId = "AKIA", SecretAccessKey = "sk", RawEndpoint = "example.com" };
        ConnectionSettingsStore.Save(path, settings);
        // Reads the file with ProtectedData for the current user and no entropy. This fails unless
        // the store wrote it exactly that way, and it gives the plain JSON so the literal secrets
        // can be searched for.
        string written = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        // Load must return every other field unchanged, RawEndpoint included.
        Assert.Equal(settings with { Password = password, SecretAccessKey = secret }, ConnectionSettingsStore.Load(path));
        // The quoted secret must be present in the written JSON exactly when a reload returns it,
        // so a dropped value is never merely blanked on load.
        Assert.Equal((password.Length > 0, secret.Length > 0), (written.Contains("\"pw\""), written.Contains("\"sk\"")));
        File.Delete(path);
    }

    /// <summary>
    /// Bytes that are not protected data raise a CryptographicException or a subclass. A protected
    /// document with Version 2 and empty Settings raises InvalidDataException. A file of 1,048,577
    /// bytes, one byte over 1 MiB, also raises InvalidDataException. Because those bytes are all
    /// zero and not protected, the size check must run before decryption.
    /// </summary>
    [Fact]
    public void StoreRefusesFilesItCannotTrust()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, [1, 2, 3]);
        Assert.ThrowsAny<CryptographicException>(() => ConnectionSettingsStore.Load(path));
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"Version\":2,\"Settings\":{}}"), null, DataProtectionScope.CurrentUser));
        Assert.Throws<InvalidDataException>(() => ConnectionSettingsStore.Load(path));
        File.WriteAllBytes(path, new byte[1_048_577]);
        Assert.Throws<InvalidDataException>(() => ConnectionSettingsStore.Load(path));
        File.Delete(path);
    }
}
