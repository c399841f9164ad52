/*
 * Writes a QueryResult to a CSV file as UTF-8 with a BOM. The header row holds the column names,
 * and each data row is written with CRLF endings. Every non-null value is quoted and nulls are
 * left empty. Output goes to a hidden temporary file in the target directory, which is flushed to
 * disk and then moved over the destination. Cancellation is checked per row and per field, and
 * progress is reported every 1,000 rows and again before the move.
 */
using System.Text;

namespace RedshiftSQLab.Services;

internal static class CsvExportService
{
    internal static void Save(
        string path,
        QueryResult result,
        CancellationToken cancellation = default,
        Action<long, string>? progress = null)
    {
        if (result.Columns.Length == 0) throw new ArgumentException("出力する列がありません。");
        // A full path guarantees GetDirectoryName returns the directory for the temporary file.
        path = Path.GetFullPath(path);
        string temporaryPath = Path.Combine(
            Path.GetDirectoryName(path)!,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // leaveOpen keeps the stream alive after the writer is disposed and flushed, so
                // the data can be flushed to disk below.
                using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true), 65_536, leaveOpen: true))
                {
                    WriteRow(writer, result.Columns, cancellation);
                    long written = 0;
                    foreach (string?[] values in result.Rows)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (values.Length != result.Columns.Length)
                            throw new InvalidDataException("結果の列数が一致しません。");
                        WriteRow(writer, values, cancellation);
                        // With 2,500 rows, progress fires at 1,000 and 2,000.
                        if (++written % 1_000 == 0) progress?.Invoke(written, "CSVへ出力中");
                    }
                }
                stream.Flush(flushToDisk: true);
            }
            cancellation.ThrowIfCancellationRequested();
            progress?.Invoke(result.Rows.Count, "保存先へ反映中");
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Removes the partial file after a failure or cancellation.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static void WriteRow(
        TextWriter writer,
        IReadOnlyList<string?> values,
        CancellationToken cancellation)
    {
        for (int column = 0; column < values.Count; column++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (column > 0) writer.Write(',');
            string? value = values[column];
            // A null becomes an empty field, while an empty string becomes "", so the two stay
            // distinguishable.
            if (value is not null)
            {
                writer.Write('"');
                // Embedded quotes are doubled, so a"b is written as "a""b".
                writer.Write(value.Replace("\"", "\"\"", StringComparison.Ordinal));
                writer.Write('"');
            }
        }
        writer.Write("\r\n");
    }
}
