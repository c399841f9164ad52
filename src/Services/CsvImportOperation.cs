/*
 * Loads a prepared CSV snapshot into a Redshift table in two stages. First the snapshot is
 * uploaded to S3, then a COPY that reads the target's manifest runs inside one transaction.
 * RunAsync does the validation, the upload, the credential substitution and the connection work.
 * It then hands the open connection to Execute, which can lock and empty the table, runs COPY,
 * compares the loaded row count with the snapshot's count and commits. When Execute fails for any
 * reason other than cancellation, RunAsync reads up to 20 matching rows from sys_load_error_detail
 * and attaches them to the error.
 */
using System.Data.Common;

namespace RedshiftSQLab.Services;

internal static class CsvImportOperation
{
    internal static async Task<long> RunAsync(
        ConnectionSettings connectionSettings,
        S3Settings settings, CsvImportSnapshot snapshot,
        string schema, string table, string[] columns, bool overwrite,
        bool useRole, string role, IProgress<string> progress,
        CancellationToken cancellation)
    {
        settings.Validate();
        settings.ValidateAuthentication(true);
        if (snapshot.Inspection.Rows == 0)
            throw new ArgumentException("データ行が0件のCSVはインポートできません。");
        // The target supplies the manifest URI used in the COPY text and the data URI that appears
        // in error messages and is used to look up load errors.
        var target = S3ImportTarget.Create(settings);
        // When useRole is false, the role name default is passed here. The block below then
        // replaces a line reading exactly IAM_ROLE default, and if the built text has no such
        // line, Replace leaves it unchanged.
        string sql = CopySqlBuilder.Build(schema, table,
            target.ManifestUri, settings.Region, useRole ? role : "default",
            false, columns, snapshot.Inspection.Columns.Length);
        var credentials = S3ListingService.ResolveCredentials(settings);
        using (var s3 = new Amazon.S3.AmazonS3Client(credentials,
            Amazon.RegionEndpoint.GetBySystemName(settings.Region)))
        {
            progress.Report("S3へアップロード中…");
            try
            {
                await S3ImportUpload.UploadAsync(s3, snapshot, target,
                    cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                // The clause above rethrows cancellation unchanged. Any other upload failure is
                // wrapped with the data URI, and nothing here removes objects already written to
                // S3.
                throw new InvalidOperationException(
                    "S3への送信に失敗しました。送信先："
                    + $"{target.DataUri}（送信済みファイルは削除していません）", error);
            }
            if (!useRole)
            {
                // The keys come from the same resolved credentials that built the S3 client. A
                // session token is appended only when those credentials carry one.
                var immutable = await credentials.GetCredentialsAsync().ConfigureAwait(false);
                // Each value goes through Literal, which doubles backslashes and single quotes, so
                // a value a'b\c becomes 'a''b\\c'.
                string credentialClause = "ACCESS_KEY_ID " + Literal(immutable.AccessKey)
                    + " SECRET_ACCESS_KEY " + Literal(immutable.SecretKey);
                if (!string.IsNullOrEmpty(immutable.Token))
                    credentialClause += " SESSION_TOKEN " + Literal(immutable.Token);
                sql = sql.Replace("\nIAM_ROLE default\n", "\n" + credentialClause + "\n",
                    StringComparison.Ordinal);
            }
            // This is the last cancellation point before a Redshift connection is opened.
            cancellation.ThrowIfCancellationRequested();
            progress.Report("Redshiftへ接続中…");
            using var connection = await RedshiftConnectionService.OpenAsync(
                connectionSettings, connectionSettings.Password)
                .ConfigureAwait(false);
            try
            {
                // Execute makes blocking ADO.NET calls, so it runs on a thread-pool thread. The
                // snapshot's data row count is passed as the count COPY must report.
                return await Task.Run(
                    () => Execute(connection, sql,
                        MetadataQueries.Qualified(schema, table),
                        snapshot.Inspection.Rows, overwrite, progress, cancellation))
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                string details;
                try
                {
                    // The diagnostic query runs on the same connection after Execute has failed.
                    // It looks only at rows for this upload's data URI, newest first, at most 20.
                    details = await Task.Run(() =>
                    {
                        using var diag = connection.CreateCommand();
                        // A 30-second limit keeps the diagnostic from stalling the error path,
                        // unlike the import commands, which run with no timeout.
                        diag.CommandTimeout = 30;
                        diag.CommandText = "SELECT query_id, start_time, line_number,"
                            + " TRIM(column_name), TRIM(column_type), TRIM(error_message)"
                            + " FROM sys_load_error_detail WHERE TRIM(file_name) = ?"
                            + " ORDER BY start_time DESC, line_number LIMIT 20";
                        diag.Parameters.AddWithValue("file", target.DataUri);
                        using var reader = diag.ExecuteReader();
                        var lines = new List<string>();
                        while (reader.Read())
                            lines.Add(string.Join(" / ", Enumerable.Range(0, reader.FieldCount)
                                .Select(i => Convert.ToString(reader.GetValue(i)))));
                        return lines.Count == 0 ? "該当する取り込みエラー詳細はありません。"
                            : string.Join(Environment.NewLine, lines);
                    }).ConfigureAwait(false);
                }
                catch (Exception diagnosticError)
                {
                    // A failure while collecting details is recorded in the text instead of
                    // thrown, so the original import error stays the inner exception.
                    details = "取り込みエラー詳細の取得：" + diagnosticError;
                }
                throw new InvalidOperationException(
                    "今回のCSV：" + target.DataUri + "\n【取り込みエラー詳細（最大20件）】\n"
                    + details, error);
            }
        }
    }

    /// <summary>
    /// Runs the load in one transaction on an already open connection, so the DELETE and the COPY
    /// become visible together at commit or not at all. Example: with expectedRows 1,000 and
    /// pg_last_copy_count() returning 998, the mismatch exception is caught, the transaction is
    /// rolled back, and an InvalidOperationException wrapping it is thrown.
    /// </summary>
    internal static long Execute(
        DbConnection connection, string copySql, string qualifiedTable,
        long expectedRows, bool overwrite, IProgress<string> progress,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
        // Set just before Commit. A failure after that point leaves the commit outcome unknown, so
        // the catch reports that instead of attempting a rollback.
        bool committing = false;
        try
        {
            if (overwrite)
            {
                progress.Report("総入替：テーブルをロック中…");
                // A lock taken inside the transaction is held until commit or rollback, so the
                // table cannot change underneath while its rows are deleted and reloaded.
                Execute("LOCK TABLE " + qualifiedTable, cancellation:cancellation);
                progress.Report("総入替：既存データを削除中（未確定）…");
                Execute("DELETE FROM " + qualifiedTable, cancellation:cancellation);
            }
            progress.Report("CSVをインポート中…");
            Execute(copySql, cancellation:cancellation);
            // pg_last_copy_count returns the rows loaded by the last COPY in this session, which
            // is the one just run in this transaction.
            long copied = Convert.ToInt64(
                Execute("SELECT pg_last_copy_count()", true, cancellation));
            if (copied != expectedRows)
                throw new InvalidDataException(
                    $"インポート件数が一致しません。CSV：{expectedRows:N0}行、COPY：{copied:N0}行。");
            // Final cancellation point. Once committing is set, a cancel can no longer stop the
            // load.
            cancellation.ThrowIfCancellationRequested();
            committing = true;
            progress.Report("確定中（中止できません）…");
            transaction.Commit();
            return copied;
        }
        catch (Exception error)
        {
            if (committing)
                throw new InvalidOperationException(
                    "確定結果を確認できません。再実行する前に取り込み先を確認してください。", error);
            // If the rollback itself fails, both errors are reported together because the table's
            // state is then unknown.
            try { transaction.Rollback(); }
            catch (Exception rollback)
            {
                throw new AggregateException(
                    "ロールバックを確認できません。取り込み先を確認してください。",
                    error, rollback);
            }
            // Cancellation is tested only after a successful rollback, so an
            // OperationCanceledException from here means the changes were undone.
            if (cancellation.IsCancellationRequested)
                throw new OperationCanceledException(
                    "中止しました。今回の変更はロールバックしました。", error, cancellation);
            throw new InvalidOperationException(
                "インポートに失敗しました。今回の変更はロールバックしました。", error);
        }
        // Every statement in Execute goes through this helper. It enlists the command in the
        // transaction, sets the timeout to 0 (no limit), and maps a token cancel to Cancel on the
        // command, ignoring errors from Cancel itself.
        object? Execute(string sql, bool scalar = false,
            CancellationToken cancellation = default)
        {
            cancellation.ThrowIfCancellationRequested();
            using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.CommandTimeout = 0;
            using var cancellationRegistration = cancellation.Register(() =>
            {
                try { command.Cancel(); }
                catch { }
            });
            object? result = scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
            // If a cancelled command returns normally, this check raises the cancellation. If it
            // throws instead, the outer catch turns the failure into OperationCanceledException
            // after rolling back.
            cancellation.ThrowIfCancellationRequested();
            return result;
        }
    }
    /// <summary>
    /// Builds a single-quoted SQL literal for credential values and rejects NUL characters
    /// outright.
    /// </summary>
    private static string Literal(string value)
    {
        if (value.Contains('\0'))
            throw new ArgumentException("認証情報にNUL文字は使えません。");
        return "'" + value.Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
