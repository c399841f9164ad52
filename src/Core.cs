/*
 * Starts the Windows Forms application with visual styles, compatible text rendering off and
 * system-aware DPI, first calling DiskResultRows.CleanupStale and ignoring any IO or access error
 * it raises, so a failure there never blocks startup. ConnectionEndpoint.Parse turns one line of
 * user input into a host, an optional port and an optional database, and throws ArgumentException
 * with a Japanese message when the input does not fit.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using RedshiftSQLab.Services;
namespace RedshiftSQLab
{
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        try { DiskResultRows.CleanupStale(null); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        Application.Run(new Form1());
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        
Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

}
namespace RedshiftSQLab.Services
{
    sealed record ConnectionEndpoint(string Host, int? Port, string? Database)
    {
        private const int MaxInputLength = 2048;
        private const string JdbcPrefix = "jdbc:redshift://";

        internal static ConnectionEndpoint Parse(string input)
        {
            const string Syntax = "ホスト名、ホスト:ポート、ホスト:ポート/データベース、または jdbc:redshift://ホスト:ポート/データベース を入力してください。URLの接続オプション・認証情報には対応していません。";
            // Length and control-character checks run before trimming, so 2049 spaces are rejected
            // even though they would trim to nothing.
            if (input.Length > MaxInputLength || input.Any(char.IsControl)) { throw new ArgumentException(Syntax); }
            var value = input.Trim(); bool jdbc = value.StartsWith(JdbcPrefix, StringComparison.OrdinalIgnoreCase);
            if (jdbc) { value = value[JdbcPrefix.Length..]; }

            // The pattern is anchored at both ends, so anything after the database name fails the
            // match instead of being ignored.
            var match = Regex.Match(value,
                "\\A(?<host>[a-zA-Z0-9._-]+)(?::(?<port>[0-9]+))?(?:/(?<db>[\\p{L}\\p{N}_$-]+))?\\z");
            // Uri.CheckHostName adds a second test on top of the regex's character set, rejecting
            // host strings it classifies as Unknown.
            if (!match.Success || Uri.CheckHostName(match.Groups["host"].Value) == UriHostNameType.Unknown) { throw new ArgumentException(Syntax); }
            int? port = null; if (match.Groups["port"].Success)
            {
                // NumberStyles.None refuses signs and whitespace, and values too large for int
                // fail TryParse, so both take the same error as 0 or 70000.
                if (!int.TryParse(match.Groups["port"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed is < 1 or > 65535) { throw new ArgumentException("ポートは1～65535で指定してください。"); }
                port = parsed;
            }
            string? db = match.Groups["db"].Success ? match.Groups["db"].Value : null;
            if (jdbc && (port is null || db is null)) { throw new ArgumentException(Syntax); }
            return new(match.Groups["host"].Value, port, db);
        }
    }

}
