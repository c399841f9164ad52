/*
 * Builds Redshift metadata requests, each made of SQL text plus values for its positional ?
 * parameters, and reads the returned QueryResult rows by column name through Value. Object, column
 * and property lookups are built here, and their results come back to ExcludeMaterializedViews,
 * OrderedColumns or ObjectKind for filtering and validation. SelectColumns then turns a validated
 * column list into a SELECT statement. Identifiers are left bare when they are plain lowercase and
 * not reserved, and are double-quoted otherwise.
 */
using System.Text.RegularExpressions;

namespace RedshiftSQLab.Services;

internal static class MetadataQueries {
    internal static MetadataRequest Schemas() => new("SELECT schema_name FROM svv_all_schemas WHERE database_name = current_database() ORDER BY schema_name");

    internal static MetadataRequest Objects(string schema, int kind) {
        // Rejects any kind outside the numeric range from SqlSourceKind.Table to
        // SqlSourceKind.ExternalTable.
        if (kind is < SqlSourceKind.Table or > SqlSourceKind.ExternalTable) throw new ArgumentOutOfRangeException(nameof(kind));
        // Materialized views come from svv_mv_info, with an empty remarks column so the rows have
        // the same two-column shape as the table query.
        if (kind == SqlSourceKind.MaterializedView) return new MetadataRequest("SELECT name, '' AS remarks FROM svv_mv_info WHERE database_name = current_database() AND schema_name = ? ORDER BY name", schema);
        // Table, and any other in-range kind not named here, maps to the TABLE type.
        string type = kind switch { SqlSourceKind.View => "VIEW", SqlSourceKind.ExternalTable => "EXTERNAL TABLE", _ => "TABLE" };
        return new MetadataRequest("""
            SELECT t.table_name, t.remarks FROM svv_all_tables t
            WHERE t.database_name = current_database() AND t.schema_name = ? AND t.table_type = ?
            ORDER BY t.table_name
            """, schema, type);
    }

    /// <summary>
    /// Drops object rows whose first column exactly matches a materialized view name, and keeps
    /// rows with a null name; for example objects a, b, mv1 with views mv1 leave a and b. A
    /// truncated view list throws, because an unseen view would be kept and treated as a plain
    /// table.
    /// </summary>
    internal static List<string[]> ExcludeMaterializedViews(QueryResult objects, QueryResult materializedViews) {
        if (materializedViews.Truncated) throw new InvalidDataException("マテリアライズドビュー一覧が取得上限に達したため、種類を正しく判定できませんでした。");
        var names = materializedViews.Rows.Select(row => row[0]).OfType<string>().ToHashSet(StringComparer.Ordinal);
        return objects.Rows.Where(row => row[0] is null || !names.Contains(row[0])).ToList();
    }
    internal static MetadataRequest Columns(string schema, string table) => new("""
        SELECT column_name, data_type, character_maximum_length, numeric_precision, numeric_scale,
            is_nullable, column_default, '' AS encoding, remarks
        FROM svv_all_columns
        WHERE database_name = current_database() AND schema_name = ? AND table_name = ?
        ORDER BY ordinal_position
        """, schema, table);
    internal static MetadataRequest VisibleSchema(string table) => new("""
        SELECT n.nspname FROM pg_catalog.pg_class c
        JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
        WHERE c.relname = ? AND pg_catalog.pg_table_is_visible(c.oid)
        """, table);
    /// <summary>
    /// The SHOW statement is built with quoted identifiers directly in the text and carries no
    /// parameters.
    /// </summary>
    internal static MetadataRequest ShowColumns(string schema, string table) => new("SHOW COLUMNS FROM TABLE " + Qualified(schema, table));
    internal static MetadataRequest AllObjects(string schema) => new("SELECT table_name FROM svv_all_tables WHERE database_name = current_database() AND schema_name = ? ORDER BY table_name", schema);
    /// <summary>
    /// Doubles backslashes and then single quotes, so O'Reilly becomes 'O''Reilly' and a\b becomes
    /// 'a\\b'.
    /// </summary>
    internal static string Literal(string value) => "'" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "''", StringComparison.Ordinal) + "'";
    /// <summary>
    /// Backslashes are escaped first, so the escapes added for % and _ are not doubled again; a_b%
    /// becomes a\_b\%, which Literal then writes as 'a\\_b\\%'.
    /// </summary>
    private static string Pattern(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal);
    internal static MetadataRequest Properties(string database, string schema, string table) => new("SHOW TABLES FROM SCHEMA " + Qualified(database, schema) + " LIKE " + Literal(Pattern(table)));

    // 完全一致は1件、接頭辞一致は当該接頭辞以下の全字種で5,000件超の場合のみ次を1字種へ広げる。
    internal static IEnumerable<MetadataRequest> PropertyBatches(string database, string schema, IEnumerable<string> names, int batchSize = 5_000) {
        if (batchSize < 1) throw new ArgumentOutOfRangeException(nameof(batchSize));
        // A group that fits in batchSize becomes one LIKE 'prefix%' request. A larger group emits
        // an exact request for a name equal to the prefix, since no longer prefix covers it, and
        // then splits the longer names by their next character. With batchSize 2 and names ab, ac
        // and b, the result is 'a%' for ab and ac, then 'b%' for b.
        IEnumerable<MetadataRequest> Groups(string[] group, string prefix) {
            if (group.Length == 0) yield break;
            if (group.Length <= batchSize) yield return new MetadataRequest("SHOW TABLES FROM SCHEMA " + Qualified(database, schema) + " LIKE " + Literal(Pattern(prefix) + "%"));
            else {
                if (group.Contains(prefix, StringComparer.Ordinal)) yield return Properties(database, schema, prefix);
                // A high surrogate takes two chars, so a surrogate pair is never split across
                // prefixes.
                foreach (var next in group.Where(n => n.Length > prefix.Length).GroupBy(n => n[..(prefix.Length + (char.IsHighSurrogate(n[prefix.Length]) ? 2 : 1))], StringComparer.Ordinal))
                    foreach (var request in Groups([.. next], next.Key)) yield return request;
            }
        }
        // Duplicates are removed so they do not inflate group sizes; an empty name list yields no
        // requests.
        return Groups([.. names.Distinct(StringComparer.Ordinal)], "");
    }
    /// <summary>
    /// Pairs SHOW TABLES result columns with their display labels.
    /// </summary>
    internal static readonly (string Column, string Label)[] PropertyFields = [("table_subtype", "詳細種別"), ("owner", "所有者"), ("remarks", "コメント"), ("dist_style", "分散方式"), ("last_altered_time", "定義更新日時"), ("last_modified_time", "データ更新日時")];
    /// <summary>
    /// Column names match those selected by Statistics.
    /// </summary>
    internal static readonly (string Column, string Label)[] StatisticFields = [("diststyle", "分散方式（詳細）"), ("sortkey1", "第1ソートキー"), ("sortkey_num", "ソートキー列数"), ("size", "容量（1MBブロック数）"), ("tbl_rows", "行数（概算）"), ("unsorted", "未ソート率（%）"), ("stats_off", "統計情報の古さ（%）")];
    /// <summary>
    /// The checks run in order: a MATERIALIZED VIEW subtype, then EXTERNAL in either the type or
    /// the subtype, then VIEW in the type. Missing columns read as empty, which falls through to
    /// Table.
    /// </summary>
    internal static int ObjectKind(QueryResult result, string[] row) {
        string subtype = Value(result, row, "table_subtype") ?? "", type = Value(result, row, "table_type") ?? "";
        if (subtype.Equals("MATERIALIZED VIEW", StringComparison.OrdinalIgnoreCase)) return SqlSourceKind.MaterializedView;
        if (type.Contains("EXTERNAL", StringComparison.OrdinalIgnoreCase) || subtype.Contains("EXTERNAL", StringComparison.OrdinalIgnoreCase)) return SqlSourceKind.ExternalTable;
        return type.Contains("VIEW", StringComparison.OrdinalIgnoreCase) ? SqlSourceKind.View : SqlSourceKind.Table;
    }

    /// <summary>
    /// Each row needs a positive integer ordinal_position and a non-empty column_name; an
    /// unparsable ordinal becomes 0 and throws. Rows come back sorted by ordinal, and a repeated
    /// ordinal or an exactly repeated name throws.
    /// </summary>
    internal static string[][] OrderedColumns(QueryResult result) {
        if (result.Truncated) throw new InvalidDataException("列情報が不完全です。");
        var ordered = result.Rows.Select(row => {
            int.TryParse(Value(result, row, "ordinal_position"), out var ordinal);
            if (ordinal < 1 || string.IsNullOrEmpty(Value(result, row, "column_name"))) throw new InvalidDataException("列名または列順序を取得できませんでした。");
            return (Row: row, Ordinal: ordinal);
        }).OrderBy(item => item.Ordinal).ToArray();
        if (ordered.Select(item => item.Ordinal).Distinct().Count() != ordered.Length ||
            ordered.Select(item => Value(result, item.Row, "column_name")).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
            throw new InvalidDataException("列情報が重複しています。");
        return ordered.Select(item => item.Row).ToArray();
    }

    /// <summary>
    /// A name stays bare only when it matches lowercase [a-z_][a-z0-9_$]* and is not reserved under
    /// a case-insensitive check; user_id stays as is, while MyCol becomes "MyCol".
    /// </summary>
    internal static string SelectColumns(string schema, string table, QueryResult columns, IEnumerable<string>? reservedWords = null) {
        string[] names = OrderedColumns(columns).Select(row => Value(columns, row, "column_name") ?? throw new InvalidDataException("列名を取得できませんでした。")).ToArray();
        if (names.Length == 0) throw new InvalidDataException("列情報がないためSELECT文を作成できませんでした。");
        // 生成SQLが一意に解決できるよう、標準予約語は常に引用する。
        var reserved = new HashSet<string>(reservedWords ?? SqlSyntaxDefinition.Defaults().ReservedWords, StringComparer.OrdinalIgnoreCase);
        string Safe(string name) => Regex.IsMatch(name, "\\A[a-z_][a-z0-9_$]*\\z") && !reserved.Contains(name) ? name : Identifier(name);
        return "SELECT\n    " + string.Join(",\n    ", names.Select(Safe)) + "\nFROM\n    " + Safe(schema) + "." + Safe(table) + ";\n";
    }

    internal static MetadataRequest Statistics(string schema, string table) => new("""
        SELECT diststyle, sortkey1, sortkey_num, size, tbl_rows, unsorted, stats_off
        FROM svv_table_info WHERE "schema" = ? AND "table" = ?
        """, schema, table);

    /// <summary>
    /// Finds the column case-insensitively and returns null when the column is absent or the row is
    /// shorter than its index.
    /// </summary>
    internal static string? Value(QueryResult result, string[] row, string column) {
        int index = Array.FindIndex(result.Columns, name => name.Equals(column, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index < row.Length ? row[index] : null;
    }
    /// <summary>
    /// Reads the word list from the setting file once, on first use. IO, access and JSON errors
    /// fall back to the built-in defaults.
    /// </summary>
    private static readonly Lazy<HashSet<string>> OutputReservedWords = new(() => {
        string path = Path.Combine(AppContext.BaseDirectory, "setting", "redshift_syntax.json");
        try { return SqlSyntaxDefinition.Load(path).ReservedWords; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return SqlSyntaxDefinition.Defaults().ReservedWords; }
    });
    /// <summary>
    /// Uses the same rule as SelectColumns, but with the word list from the setting file.
    /// </summary>
    internal static string MinimalIdentifier(string name) => Regex.IsMatch(name, "\\A[a-z_][a-z0-9_$]*\\z") && !OutputReservedWords.Value.Contains(name) ? name : Identifier(name);
    /// <summary>
    /// Doubles embedded double quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string Identifier(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    internal static string Qualified(string schema, string table) => Identifier(schema) + "." + Identifier(table);
    internal static string SelectSample(string schema, string table) => "SELECT * FROM " + Qualified(schema, table) + " LIMIT 100;";
    /// <summary>
    /// A case-insensitive substring test, so an empty filter matches every name.
    /// </summary>
    internal static bool Matches(string name, string filter) => name.Contains(filter, StringComparison.OrdinalIgnoreCase);
}
