/*
 * Opens a Redshift ODBC connection off the calling thread and proves it works with SELECT 1,
 * disposing it on any failure. SafeError turns exceptions into user messages.
 */
using System.Data;
using System.Data.Odbc;

namespace RedshiftSQLab.Services;

internal static class RedshiftConnectionService
{
    public static Task<OdbcConnection> OpenAsync(ConnectionSettings settings, string password) => Task.Run(() =>
    {
        var connection = new OdbcConnection(settings.BuildConnectionString(password))
        {
            ConnectionTimeout = settings.Timeout
        };
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1";
            command.CommandTimeout = settings.Timeout;
            if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                throw new InvalidOperationException("接続確認の応答が不正です。");
            return connection;
        }
        catch { connection.Dispose(); throw; }
    });

    /// <summary>
    /// For ODBC failures, only the distinct SQLSTATE and native code pairs are shown, not the
    /// driver's message text.
    /// </summary>
    public static string SafeError(Exception error) => error is OdbcException odbc
        ? "接続できませんでした。ホスト・認証情報・SSL設定・ネットワークを確認してください。\n" +
          string.Join("\n", odbc.Errors.Cast<OdbcError>().Select(e => $"SQLSTATE: {e.SQLState} / コード: {e.NativeError}").Distinct())
        : "接続処理に失敗しました。ODBCドライバーの導入状態と入力内容を確認してください。";
}
