/*
 * Parses CSV text one character at a time with a small state machine and enforces limits on
 * columns, field length and record length. It returns the column names, a bounded preview and the
 * data row count. When header is true, the first record supplies the names; otherwise names are
 * generated from the first record's width and that record counts as data. Every data record must
 * match that width and is passed to onRow, which lets CsvImportSnapshot write its copy in the same
 * pass.
 */
using System.Text;

namespace RedshiftSQLab.Services;

internal sealed record CsvInspection(
    string[] Columns, List<string[]> Preview, long Rows);

internal static class CsvInspectionService
{
    internal const int MaxColumns = 16384;
    internal const int MaxFieldCharacters = 1048576;
    internal const int MaxRecordCharacters = 4 * 1024 * 1024;
    internal static CsvInspection Read(
        string path, bool header, CancellationToken cancellation,
        Action<long>? progress = null)
    {
        using var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new StreamReader(
            input, new UTF8Encoding(false, true), false);
        return Inspect(reader, header, cancellation, progress);
    }

    internal static CsvInspection Inspect(
        TextReader reader, bool header, CancellationToken cancellation,
        Action<long>? progress = null,
        Action<IReadOnlyList<string>>? onRow = null)
    {
        var preview = new List<string[]>();
        string[]? columns = null;
        // records counts every record, header included, and numbers error messages. rows counts
        // data records only.
        long records = 0, rows = 0, previewCharacters = 0;
        var fields = new List<string>();
        var field = new StringBuilder();
        // quoted means inside a quoted field. closed means a closing quote was just read, so only
        // a comma, a line end or a second quote may follow. started means the current record has
        // content.
        bool quoted = false, closed = false, started = false,
            firstCharacter = true, previewFull = false;
        int recordCharacters = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            int raw = reader.Read();
            if (raw < 0) break;
            char value = (char)raw;
            if (firstCharacter)
            {
                firstCharacter = false;
                // A leading BOM is skipped because the readers opened in these files leave it in
                // the text.
                if (value == '\uFEFF') continue;
            }
            if (value == '\0')
                throw new InvalidDataException("CSVにNUL文字が含まれています。");
            if (++recordCharacters > MaxRecordCharacters)
                throw new InvalidDataException(
                    "CSVの1レコードが4,194,304文字を超えています。");
            if (quoted)
            {
                if (value == '"') { quoted = false; closed = true; }
                else field.Append(value);
            }
            else if (closed && value == '"')
            {
                // A quote right after a closing quote is an escaped quote: for "a""b" the field
                // becomes a"b and quoted mode resumes.
                field.Append('"');
                quoted = true;
                closed = false;
            }
            else if (value == ',') { EndField(); started = true; }
            else if (value is '\n' or '\r')
            {
                // CR, LF and CRLF each end one record; a CR followed by LF consumes both. A blank
                // line still ends a record with one empty field, so it fails the width check
                // unless the table has one column.
                if (value == '\r' && reader.Peek() == '\n') reader.Read();
                EndRecord();
            }
            else
            {
                if (closed)
                    throw new InvalidDataException(
                        $"CSVの{records + 1:N0}レコード目で、閉じ引用符の後に区切り以外の文字があります。");
                if (value == '"')
                {
                    if (field.Length != 0)
                        throw new InvalidDataException(
                            $"CSVの{records + 1:N0}レコード目で引用符の位置が不正です。");
                    quoted = true;
                    started = true;
                }
                else
                {
                    field.Append(value);
                    started = true;
                }
            }
            if (field.Length > MaxFieldCharacters)
                throw new InvalidDataException(
                    "CSVの1項目が1,048,576文字を超えています。");
        }
        cancellation.ThrowIfCancellationRequested();
        if (quoted)
            throw new InvalidDataException("CSVの引用符が閉じていません。");
        // At end of input, a last record without a line end is flushed only if something was read
        // since the previous record ended. A trailing newline therefore adds no empty record.
        if (started || closed || fields.Count > 0 || field.Length > 0) EndRecord();
        if (rows == 0)
            throw new InvalidDataException("CSVにデータ行がありません。ヘッダー有無も確認してください。");
        return new CsvInspection(
            columns!, preview, rows);

        void EndField()
        {
            if (fields.Count >= MaxColumns)
                throw new InvalidDataException(
                    "CSVの列数が16,384列を超えています。");
            fields.Add(field.ToString());
            field.Clear();
            closed = false;
        }
        void EndRecord()
        {
            EndField();
            records++;
            if (columns is null)
            {
                // Generated names are 列 followed by the 1-based position, so three fields give 列1,
                // 列2 and 列3.
                columns = header ? [.. fields]
                    : [.. Enumerable.Range(1, fields.Count).Select(index => "列" + index)];
                // A header record resets the per-record state and returns before the row count,
                // the width check and onRow.
                if (header)
                {
                    fields.Clear();
                    started = false;
                    recordCharacters = 0;
                    return;
                }
            }
            if (fields.Count != columns.Length)
                throw new InvalidDataException(
                    $"CSVの{records:N0}レコード目の列数が一致しません（期待 {columns.Length:N0}列／実際 {fields.Count:N0}列）。");
            rows++;
            onRow?.Invoke(fields);
            // The preview estimates each field as its length plus 16, so fields of 10, 20 and 30
            // characters count as 108. Rows are kept while there are fewer than 100 and the total
            // stays within MaxFieldCharacters. The first row that does not fit closes the preview
            // for good.
            long size = fields.Sum(value => value.Length + 16L);
            if (!previewFull && preview.Count < 100
                && previewCharacters + size <= MaxFieldCharacters)
            {
                preview.Add([.. fields]);
                previewCharacters += size;
            }
            else previewFull = true;
            fields.Clear();
            started = false;
            recordCharacters = 0;
            // Progress fires every 1,000 data rows with the running count; header records are not
            // counted.
            if (rows % 1000 == 0) progress?.Invoke(rows);
        }
    }
}
