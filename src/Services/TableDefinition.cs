/*
 * Builds Redshift metadata requests for a table's key columns, late-binding view columns and DDL,
 * and turns their results into key-column records or DDL text. KeyColumns sends each ordered row
 * through Parse, and SortKind then labels a column's sort style by looking at the whole column
 * set.
 */
using System.Globalization;

namespace RedshiftSQLab.Services;

internal static class TableDefinition
{
    internal static MetadataRequest Keys(string schema, string table) => MetadataQueries.ShowColumns(schema, table);
    internal static MetadataRequest LateBinding(string schema, string table) => new("SELECT col_name, col_num FROM pg_get_late_binding_view_cols()\r\ncols(view_schema name, view_name name, col_name name, col_type varchar, col_num int)\r\nWHERE view_schema = ? AND view_name = ? ORDER BY col_num", [schema, table]);
    internal static TableKeyColumn[] KeyColumns(QueryResult result) => [.. MetadataQueries.OrderedColumns(result).Select(row =>
    {
        string Value(string name) => MetadataQueries.Value(result, row, name);
        // A blank dist_key or sort_key becomes "0", which Parse reads as no distribution key and
        // sort order 0. The sort type is added after parsing because Parse does not set it.
        return Parse([Value("column_name"), Value("encoding"), string.IsNullOrWhiteSpace(Value("dist_key")) ? "0" : Value("dist_key"), string.IsNullOrWhiteSpace(Value("sort_key")) ? "0" : Value("sort_key")]) with { SortType = Value("sort_key_type") };
    })];
    /// <summary>
    /// Only tables, views and materialized views map to a SHOW statement. Any other kind throws.
    /// </summary>
    internal static MetadataRequest Ddl(string schema, string table, int kind) => kind switch
    {
        SqlSourceKind.Table => new MetadataRequest($"SHOW TABLE {MetadataQueries.Qualified(schema, table)}", []),
        SqlSourceKind.View or SqlSourceKind.MaterializedView => new MetadataRequest($"SHOW VIEW {MetadataQueries.Qualified(schema, table)}", []),
        _ => throw new ArgumentException("外部テーブルのDDL取得は現在未対応です。")
    };
    /// <summary>
    /// A row needs exactly four fields, a non-empty name and an integer sort order other than
    /// int.MinValue. The distribution flag accepts true, t, 1, false, f or 0, trimmed and in any
    /// case. A null encoding becomes placeholder text.
    /// </summary>
    internal static TableKeyColumn Parse(string[] row) => row.Length != 4 || string.IsNullOrEmpty(row[0]) || !int.TryParse(row[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var order) || order == int.MinValue ? throw new InvalidDataException("キー情報の形式が不正です。") : new(row[0], row[1]?.Trim() ?? "未取得", (row[2]?.Trim().ToLowerInvariant() ?? "") switch { "true" or "t" or "1" => true, "false" or "f" or "0" => false, _ => throw new InvalidDataException("分散キー情報の形式が不正です。") }, order);
    /// <summary>
    /// An explicit sort type always wins. Otherwise order 0 means no sort key, and any negative
    /// order in the set means interleaved: orders 1 and -2 both give INTERLEAVED.
    /// </summary>
    internal static string SortKind(TableKeyColumn column, IReadOnlyList<TableKeyColumn> all) => string.IsNullOrWhiteSpace(column.SortType) ? column.SortOrder == 0 ? "なし" : all.Any(c => c.SortOrder < 0) ? "INTERLEAVED" : "COMPOUND" : column.SortType;
    /// <summary>
    /// Truncated output is rejected so that partial DDL is never shown. Each row must hold one
    /// non-null value, and the joined text must not be blank.
    /// </summary>
    internal static string DdlText(QueryResult result) => result.Truncated ? throw new InvalidDataException("定義が取得上限に達しました。不完全なDDLは表示しません。") : result.Columns.Length != 1 || result.Rows.Count == 0 || result.Rows.Any(r => r.Length != 1 || r[0] is null) ? throw new InvalidDataException("定義を取得できませんでした（空の結果または未対応の応答形式）。") : string.Join(Environment.NewLine, result.Rows.Select(r => r[0])) is { Length: > 0 } text && !string.IsNullOrWhiteSpace(text) ? text : throw new InvalidDataException("定義が空です。");
}
