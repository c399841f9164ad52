/*
 * Builds metadata requests for a table's keys, unique constraints and grants, and reduces the
 * query results to fixed row shapes for display. PrimaryKeys, ForeignKeys, Privileges and
 * UniqueKeys produce MetadataRequest values, which are run elsewhere. Map, given the QueryResult
 * and a kind label, finds the needed columns by name, checks each row, converts the key sequence
 * to an int and sorts the rows. Status builds the summary line shown with the rows.
 */
using System.Globalization;

namespace RedshiftSQLab.Services;

/// <summary>Redshift の形式差へ依存せず、ODBC の検証済み列から詳細情報を読む。</summary>
internal static class RelationDetails
{
    /// <summary>
    /// These SHOW statements take no parameters. The schema and table are inserted into the text
    /// through MetadataQueries.Qualified.
    /// </summary>
    internal static MetadataRequest PrimaryKeys(string schema, string table)
        => new("SHOW CONSTRAINTS PRIMARY KEYS FROM TABLE " + MetadataQueries.Qualified(schema, table), []);
    internal static MetadataRequest ForeignKeys(string schema, string table)
        => new("SHOW CONSTRAINTS FOREIGN KEYS FROM TABLE " + MetadataQueries.Qualified(schema, table), []);
    internal static MetadataRequest Privileges(string schema, string table)
        => new("SHOW GRANTS ON TABLE " + MetadataQueries.Qualified(schema, table), []);

    /// <summary>
    /// Schema and table are passed as the two ? parameters. The LEFT JOIN keeps a constraint row
    /// even when it has no matching key column.
    /// </summary>
    internal static MetadataRequest UniqueKeys(string schema, string table) => new("""
        SELECT t.constraint_name, k.column_name, k.ordinal_position
        FROM information_schema.table_constraints t
        LEFT JOIN information_schema.key_column_usage k
          ON t.constraint_catalog=k.constraint_catalog AND t.constraint_schema=k.constraint_schema
          AND t.constraint_name=k.constraint_name AND t.table_schema=k.table_schema AND t.table_name=k.table_name
        WHERE t.table_schema=? AND t.table_name=? AND t.constraint_type='UNIQUE'
        ORDER BY t.constraint_name, k.ordinal_position
        """, [schema, table]);

    /// <summary>応答から必要な列だけを取り出し、型付き配列へ正規化する。</summary>
    internal static List<object?[]> Map(QueryResult result, string kind)
    {
        string[] names = kind switch
        {
            "制約" => ["pk_name", "column_name", "key_seq"],
            "一意制約" => ["constraint_name", "column_name", "ordinal_position"],
            "参照制約" => ["fk_name", "fk_column_name", "pk_schema_name", "pk_table_name", "pk_column_name", "key_seq", "pk_database_name"],
            "権限" => ["identity_name", "identity_type", "privilege_type", "admin_option"],
            _ => throw new ArgumentException("未対応の詳細種別です。"),
        };
        // Columns are found by name, ignoring case, so their position in the response does not
        // matter. A missing name gives -1 and fails the whole result before any row is read.
        int[] indexes = names.Select(name => Array.FindIndex(result.Columns, c => c.Equals(name, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (indexes.Any(i => i < 0)) throw new InvalidDataException("応答の列構成が想定と異なります。詳細は表示できません。");
        var rows = new List<object?[]>();
        foreach (string[] source in result.Rows)
        {
            if (indexes.Any(i => i >= source.Length)) throw new InvalidDataException("応答の行形式が不正です。");
            // Null cells become empty strings, so the later string tests never see null.
            var selected = indexes.Select(i => source[i] ?? "").ToArray();
            // RULE and TRIGGER grants are dropped from the privilege list.
            if (kind == "権限" && (selected[2] == "RULE" || selected[2] == "TRIGGER")) continue;
            // Normalises the admin option: "t", "true" and "1" become はい, "f", "false" and "0"
            // become いいえ, and any other value becomes 不明.
            if (kind == "権限") selected[3] = selected[3].Trim().ToLowerInvariant() switch { "true" or "t" or "1" => "はい", "false" or "f" or "0" => "いいえ", _ => "不明" };
            int parsed = 0;
            if (kind != "権限")
            {
                // The key sequence is the third selected column for primary and unique keys and
                // the sixth for foreign keys. "2" parses to 2, while "0" or "x" throws.
                int seqIndex = kind is "制約" or "一意制約" ? 2 : 5;
                if (!int.TryParse(selected[seqIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) || parsed < 1)
                    throw new InvalidDataException("制約の列順序が不正です。");
            }
            // Key rows become [name, kind label, column, seq]. Foreign-key rows keep all seven
            // values, with seq as an int at index 5.
            rows.Add(kind == "権限"
                ? selected.Cast<object?>().ToArray()
                : kind is "制約" or "一意制約"
                    ? [selected[0], kind == "制約" ? "主キー" : "一意制約", selected[1], parsed]
                    : [selected[0], selected[1], selected[2], selected[3], selected[4], parsed, selected[6]]);
        }
        // Privilege rows keep response order. Key rows are sorted by constraint name in ordinal
        // order, then by sequence, so the columns of a composite key appear in order.
        return kind == "権限" ? rows : rows.OrderBy(r => (string?)r[0], StringComparer.Ordinal).ThenBy(r => (int)r[kind is "制約" or "一意制約" ? 3 : 5]!).ToList();
    }
    internal static string Status(QueryResult result, string kind)
    {
        bool truncated = result.Truncated;
        string meaning = kind == "権限" ? "参照可能な明示的付与のみ。実効権限の全体ではありません。" : kind == "制約" ? "主キー・一意制約・外部キー・NOT NULL。" : "このテーブルからの参照。複合キーは列順で対応します。";
        // The count uses N0 grouping. A zero count adds a note that no rows does not prove there
        // are no definitions or grants.
        return $"{result.Rows.Count:N0} 行{(truncated ? "（取得上限あり）" : "")}／{meaning}{(result.Rows.Count == 0 ? " 0件は定義・権限が存在しないことを保証しません。" : "")}";
    }
}
