/*
 * Runs one ODBC query on a worker thread and lets another thread cancel it at any point. A gate
 * lock guards the command through creation, cancellation and disposal. An interlocked flag keeps
 * the cancel request even before the command exists.
 */
using System.Data;
using System.Data.Odbc;
using System.Threading;

namespace RedshiftSQLab.Services;

internal sealed class QueryOperation
{
    private readonly object gate = new();
    private OdbcCommand? command;
    private bool completed;
    private int cancelRequested;
    internal bool CancelRequested => Volatile.Read(ref cancelRequested) != 0;

    internal Task RequestCancelAsync()
    {
        // The flag is set first so execution stops even if no command exists yet; the driver
        // cancel runs on the thread pool, is skipped once execution has finished, and its errors
        // are ignored.
        Interlocked.Exchange(ref cancelRequested, 1);
        return Task.Run(() =>
        {
            lock (gate) { if (completed) return; try { command?.Cancel(); } catch (OdbcException) { } catch (InvalidOperationException) { } }
        });
    }

    internal Task<QueryResult> ExecuteAsync(OdbcConnection connection, string sql, Action<long>? progress, IReadOnlyList<string>? parameters = null, int timeout = 300, bool keepAllRows = false) => Task.Run(() =>
    {
        try
        {
            lock (gate)
            {
                if (CancelRequested) throw new OperationCanceledException();
                command = connection.CreateCommand();
                command.CommandText = sql;
                command.CommandTimeout = timeout;
                if (parameters is not null)
                    foreach (var parameter in parameters)
                        command.Parameters.Add("", OdbcType.NVarChar).Value = parameter;
            }
            // A request that arrived while the command was being built only cancelled an idle
            // command, so the flag is read again just before executing.
            if (CancelRequested) throw new OperationCanceledException();
            using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
            var result = keepAllRows
                ? DiskResultRows.Read(reader, () => CancelRequested, progress)
                : QueryResultReader.Read(reader, () => CancelRequested, progress);
            try
            {
                // Remaining result sets are drained, still honouring cancellation, before
                // RecordsAffected is read; on any failure the result is disposed before
                // rethrowing.
                while (reader.NextResult())
                    while (reader.Read()) if (CancelRequested) throw new OperationCanceledException();
                return result with { RecordsAffected = reader.RecordsAffected };
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }
        finally
        {
            // Marking completion and disposing under the gate keeps a late cancel from touching a
            // disposed command.
            lock (gate) { completed = true; command?.Dispose(); command = null; }
        }
    });

    internal static string ErrorCodes(Exception error) => error is OdbcException odbc
        ? string.Join(" / ", odbc.Errors.Cast<OdbcError>().Select(e => $"SQLSTATE {e.SQLState} ({e.NativeError})").Distinct())
        : error is OperationCanceledException ? "中止要求により取得を終了しました。" : "結果の実行または取得に失敗しました。";
}
