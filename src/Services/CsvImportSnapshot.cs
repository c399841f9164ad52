/*
 * Copies a source CSV into a private temporary file while CsvInspectionService validates the same
 * pass and counts rows. The copy is strict UTF-8 without a BOM, with every field quoted, embedded
 * quotes doubled and CRLF line ends. The header record never reaches the row callback, so the copy
 * holds data rows only. The temporary file is deleted when the snapshot or its stream is disposed,
 * so the owner disposes it after the upload.
 */
using System.Text;

namespace RedshiftSQLab.Services;

internal sealed class CsvImportSnapshot : IDisposable
{
    /// <summary>
    /// The 1 GiB cap applies to the byte count of the rewritten output, not to the size of the
    /// source file.
    /// </summary>
    internal const long MaxBytes = 1024L * 1024 * 1024;

    internal FileStream Stream { get; }
    internal CsvInspection Inspection { get; }

    private CsvImportSnapshot(FileStream stream, CsvInspection inspection)
    {
        Stream = stream;
        Inspection = inspection;
    }

    internal static CsvImportSnapshot Create(
        string path, bool header, CancellationToken cancellation, Action<long>? progress = null)
    {
        cancellation.ThrowIfCancellationRequested();
        // FileShare.None and DeleteOnClose keep the copy private to this stream and remove it from
        // disk on dispose, including on the failure path below.
        var stream = new FileStream(
            Path.Combine(Path.GetTempPath(), $"RedshiftSQLab-{Guid.NewGuid():N}.csv"),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536,
            FileOptions.DeleteOnClose);
        try
        {
            using var input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // With BOM detection off and invalid bytes set to throw, bad UTF-8 fails the read, and
            // a leading BOM reaches Inspect, which skips it.
            using var reader = new StreamReader(input,
                new UTF8Encoding(false, true), false);
            long bytes = 0;
            CsvInspection inspection;
            using (var writer = new StreamWriter(
                stream, new UTF8Encoding(false, true), 65536, true))
            {
                inspection = CsvInspectionService.Inspect(
                    reader, header, cancellation, progress, fields =>
                    {
                        for (int f = 0; f < fields.Count; f++)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            string value = fields[f].Replace(
                                "\"", "\"\"", StringComparison.Ordinal);
                            // Each field counts the bytes of its doubled value, two quotes, and a
                            // comma for all but the first field; each record then adds 2 for CRLF.
                            // Example: fields a and b"c give 3 + 7 + 2 = 12 bytes, matching
                            // "a","b""c" plus CRLF.
                            bytes += Encoding.UTF8.GetByteCount(value)
                                + 2 + (f == 0 ? 0 : 1);
                            if (bytes > MaxBytes)
                                throw new InvalidDataException(
                                    "取り込み用CSVは1GiBまでです。ファイルを分割してください。");
                            if (f > 0) writer.Write(',');
                            writer.Write('"');
                            writer.Write(value);
                            writer.Write('"');
                        }
                        bytes += 2;
                        if (bytes > MaxBytes)
                            throw new InvalidDataException(
                                "取り込み用CSVは1GiBまでです。ファイルを分割してください。");
                        writer.Write("\r\n");
                    });
            }
            cancellation.ThrowIfCancellationRequested();
            // The writer was opened with leaveOpen, so disposing it flushed without closing the
            // stream. Rewinding lets the upload read from the start.
            stream.Position = 0;
            return new CsvImportSnapshot(stream, inspection);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public void Dispose() => Stream.Dispose();
}
