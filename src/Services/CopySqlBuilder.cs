/*
 * Builds a Redshift COPY statement that loads CSV data from an S3 manifest into a table, rejecting
 * bad input with ArgumentException. ParseColumns turns multi-line text into target column names.
 * ValidateColumns requires one name per CSV column and checks each name. Build repeats that check
 * when columns are passed, and also checks the schema, table, manifest URI, region and role.
 * Identifiers are quoted through MetadataQueries, and string values through Literal.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RedshiftSQLab.Services;

internal static class CopySqlBuilder
{
    internal static string[] ParseColumns(string text, int expectedColumns)
    {
        if (text.Length > 2_097_152) throw new ArgumentException("列指定が大きすぎます。");
        // CRLF and lone CR are both normalized to LF, so files from any platform split the same
        // way.
        string[] columns = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        // Drops one trailing empty entry left by a final newline, so "a\nb\n" yields ["a","b"],
        // while empty text stays [""] and then fails validation.
        if (columns.Length > 1 && columns[^1].Length == 0) Array.Resize(ref columns, columns.Length - 1);
        ValidateColumns(columns, expectedColumns);
        return columns;
    }

    private static void ValidateColumns(IReadOnlyList<string> columns, int expectedColumns)
    {
        // expectedColumns must lie between 1 and CsvInspectionService.MaxColumns and equal the
        // number of names.
        if (expectedColumns is < 1 or > CsvInspectionService.MaxColumns || columns.Count != expectedColumns)
            throw new ArgumentException(
                $"CSVは{expectedColumns:N0}列です。同じ数の取り込み先列を、CSVの順に指定してください。");
        foreach (string column in columns)
        {
            // Each name must be non-blank, at most 127 UTF-8 bytes, and free of control characters
            // and backslashes.
            if (string.IsNullOrWhiteSpace(column)
                || Encoding.UTF8.GetByteCount(column) > 127
                || column.Any(char.IsControl)
                || column.Contains('\\'))
                throw new ArgumentException(
                    "列名は1行に1つ、引用符を付けずに入力してください（UTF-8で127バイトまで、空行・制御文字・バックスラッシュは不可）。");
        }
        // Duplicates are compared case-insensitively, so "ID" and "id" together are rejected.
        if (columns.Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Count)
            throw new ArgumentException("列名が重複しています。大文字小文字だけが異なる列指定も現在は未対応です。");
    }

    /// <summary>
    /// Builds a Redshift COPY statement for a manifest load.
    /// </summary>
    internal static string Build(
        string schema,
        string table,
        string manifestUri,
        string region,
        string role,
        bool validateOnly,
        IReadOnlyList<string>? columns = null,
        int? expectedColumns = null)
    {
        foreach (var value in new[] { schema, table })
        {
            if (string.IsNullOrWhiteSpace(value)
                || Encoding.UTF8.GetByteCount(value) > 127
                || value.Any(char.IsControl)
                || value.Contains('\\'))
                throw new ArgumentException(
                    "スキーマ名・テーブル名を入力してください（UTF-8で127バイトまで、制御文字・バックスラッシュは不可）。");
        }
        if (string.IsNullOrEmpty(manifestUri)
            || !manifestUri.StartsWith("s3://", StringComparison.Ordinal)
            || manifestUri.Length > 2_048
            || manifestUri.Any(char.IsControl)
            || manifestUri.Contains('\\')
            || manifestUri.IndexOf('/', "s3://".Length) < "s3://b".Length
            || !manifestUri.EndsWith("/manifest.json", StringComparison.Ordinal))
            throw new ArgumentException("送信済みmanifestの保存先が不正です。");
        // The pattern accepts names such as "ap-northeast-1" or "us-gov-west-1": two letters, one
        // or more hyphenated parts, then a trailing number.
        if (string.IsNullOrEmpty(region) || !Regex.IsMatch(region, @"\A[a-z]{2}(?:-[a-z0-9]+)+-[0-9]+\z"))
            throw new ArgumentException("リージョンが不正です。");
        string credentials;
        // "default" is emitted as a bare keyword, while an ARN goes out as a quoted literal.
        if (role == "default")
        {
            credentials = "default";
        }
        else
        {
            // The ARN pattern allows commas in the role path, so the extra check rejects them to
            // keep the value to a single role.
            if (string.IsNullOrEmpty(role) || role.Length > 2_048
                || !Regex.IsMatch(role, @"\Aarn:[a-z0-9-]+:iam::[0-9]{12}:role/[A-Za-z0-9_+=,.@/-]+\z")
                || role.Contains(','))
                throw new ArgumentException("IAMロールは default または単一のIAMロールARNを指定してください。");
            credentials = Literal(role);
        }
        var columnList = "";
        if (columns is not null)
        {
            // A column list without a CSV column count cannot be checked, so it is refused.
            if (expectedColumns is null)
                throw new ArgumentException("CSVの列数が必要です。");
            ValidateColumns(columns, expectedColumns.Value);
            columnList = " (" + string.Join(", ", columns.Select(MetadataQueries.Identifier)) + ")";
        }
        // validateOnly appends NOLOAD, so Redshift checks the data without loading any rows.
        return $"COPY {MetadataQueries.Qualified(schema, table)}{columnList}\n" +
               $"FROM {Literal(manifestUri)}\n" +
               $"IAM_ROLE {credentials}\n" +
               $"REGION {Literal(region)}\n" +
               "MANIFEST\n" +
               "FORMAT AS CSV" +
               (validateOnly ? "\nNOLOAD" : "") +
               ";\n";
    }

    /// <summary>
    /// Doubles single quotes, so O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string Literal(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
