/*
 * Works out which relation a dotted name typed just before the caret refers to, and turns it into
 * completion items. Target takes a two- or three-part name as given. It resolves a single name
 * against the FROM and JOIN sources of the enclosing SELECT in the current statement, and rules
 * out derived tables and CTE names. Find filters column metadata by that reference, or lists a
 * schema's objects when nothing resolves.
 */
namespace RedshiftSQLab.Services;

internal static class QualifiedCompletions
{
    internal const int MaxSqlLength = 65_536;
    /// <summary>
    /// Keywords that can follow a relation name and so are not read as its alias; a token of kind
    /// "identifier" is still taken as an alias even if its text is listed.
    /// </summary>
    private static readonly HashSet<string> Stops = new("WHERE GROUP ORDER HAVING QUALIFY LIMIT OFFSET JOIN LEFT RIGHT FULL INNER OUTER CROSS ON USING UNION EXCEPT INTERSECT WINDOW FETCH".Split(' '), StringComparer.OrdinalIgnoreCase);

    internal static (string Schema, string Table)? Reference(string sql, int prefixStart, IEnumerable<SqlCompletionItem> metadata)
    {
        var reference = Target(sql, prefixStart, metadata);
        return reference is { Database: null } ? (reference.Schema!, reference.Table) : null;
    }

    internal static SqlRelationReference? Target(string sql, int prefixStart, IEnumerable<SqlCompletionItem> metadata)
    {
        if (sql.Length > MaxSqlLength || prefixStart < 1 || prefixStart > sql.Length) return null;
        var before = SqlTokens.Read(sql[..prefixStart]);
        // Only a dot ending exactly at the caret counts, so "o. " with a space before the caret
        // yields null.
        if (before.Count < 2 || before[^1].Text != "." || before[^1].End != prefixStart) return null;
        var index = before.Count - 2;
        var parts = new List<string>();
        // Walks left over alternating identifiers and dots: for "db.s.t." the loop inserts t, then
        // s, then db, and stops at the first identifier not preceded by a dot.
        for (; index >= 0 && before[index].Identifier; index--)
        {
            parts.Insert(0, before[index--].Name);
            if (index < 0 || before[index].Text != ".") break;
        }
        if (parts.Count is < 1 or > 3) return null;
        if (parts.Count > 1) return MakeReference(parts);
        var tokens = SqlTokens.Read(sql).Where(t => t.Kind != "comment").ToArray();
        // The statement runs from the last semicolon ending at or before the caret to the first
        // one starting at or after it, with comment tokens left out.
        var begin = tokens.Where(t => t.Text == ";" && t.End <= prefixStart).Select(t => t.End).DefaultIfEmpty(0).Max();
        var end = tokens.Where(t => t.Text == ";" && t.Start >= prefixStart).Select(t => t.Start).DefaultIfEmpty(sql.Length).Min();
        var statement = tokens.Where(t => t.Start >= begin && t.Start < end).ToArray();
        // Each "(" opens a scope whose id is the index of the token after it, and 0 is the top
        // level. A ")" pops before its level is recorded, so both parentheses sit in the outer
        // scope. current ends as the scope of the last token before the caret.
        var scopes = new Stack<int>(); scopes.Push(0);
        var levels = new int[statement.Length]; var current = 0; var parentScopes = new Dictionary<int, int>();
        for (var i = 0; i < statement.Length; i++)
        {
            if (statement[i].Text == ")" && scopes.Count > 1) scopes.Pop();
            levels[i] = scopes.Peek();
            if (statement[i].Start < prefixStart) current = scopes.Peek();
            if (statement[i].Text == "(") { parentScopes[i + 1] = scopes.Peek(); scopes.Push(i + 1); }
        }
        // Climbs out of scopes that hold no SELECT of their own, such as the arguments in "WHERE
        // f(o.", so the alias is looked up in the enclosing query.
        while (current != 0 && !statement.Where((t, i) => levels[i] == current).Any(t => t.Is("SELECT")))
            current = parentScopes[current];
        static SqlRelationReference? MakeReference(IReadOnlyList<string> p) => p.Count switch
        {
            1 => new(null, null, p[0]),
            2 => new(null, p[0], p[1]),
            3 => new(p[0], p[1], p[2]),
            _ => null
        };
        var references = new List<SqlRelationReference?>();
        var ambiguous = false;
        var inFromList = false;
        for (var i = 0; i < statement.Length; i++)
        {
            if (levels[i] != current) continue;
            // These keywords at this level close the FROM list, so later commas no longer start a
            // source.
            if (new[] { "WHERE", "GROUP", "ORDER", "HAVING", "QUALIFY", "LIMIT", "OFFSET", "ON", "UNION", "EXCEPT", "INTERSECT" }.Any(statement[i].Is)) inFromList = false;
            var startsRelation = statement[i].Is("FROM") || statement[i].Is("JOIN");
            if (startsRelation) inFromList = true;
            if (!startsRelation && (!inFromList || statement[i].Text != ",")) continue;
            var source = i + 1;
            if (source >= statement.Length) continue;
            // A derived table has no metadata: skip to its closing parenthesis at this level, and
            // if its alias is the qualifier, give up on the whole lookup.
            if (statement[source].Text == "(")
            {
                source++;
                while (source < statement.Length && (statement[source].Text != ")" || levels[source] != current)) source++;
                source++;
                if (source < statement.Length && statement[source].Is("AS")) source++;
                if (source < statement.Length && statement[source].Identifier && statement[source].Name == parts[0]) ambiguous = true;
                continue;
            }
            if (!statement[source].Identifier) continue;
            var names = new List<string> { statement[source++].Name };
            while (source + 1 < statement.Length && statement[source].Text == "." && statement[source + 1].Identifier) { names.Add(statement[source + 1].Name); source += 2; }
            // The item being typed, such as "s." before the prefix, names no source yet.
            if (source < statement.Length && statement[source].Text == "." && statement[source].End == prefixStart) continue;
            if (source < statement.Length && statement[source].Text == "(") continue;
            // Without an alias the last name part is the qualifier; for "FROM sales.orders o" and
            // qualifier o, names is [sales, orders] and the reference becomes schema sales, table
            // orders.
            var qualifier = names[^1];
            if (source < statement.Length && statement[source].Is("AS")) source++;
            if (source < statement.Length && statement[source].Identifier && (statement[source].Kind == "identifier" || !Stops.Contains(statement[source].Text)))
                qualifier = statement[source].Name;
            if (qualifier == parts[0]) references.Add(MakeReference(names));
        }
        var derivedQualifiers = new HashSet<string>(StringComparer.Ordinal);
        // Collects CTE names, stepping over optional column lists and comma-separated definitions,
        // so a qualifier naming one is not taken for a real table.
        for (var i = 0; i < statement.Length; i++)
        {
            if (!statement[i].Is("WITH")) continue;
            var position = i + 1;
            if (position < statement.Length && statement[position].Is("RECURSIVE")) position++;
            while (position < statement.Length && statement[position].Identifier)
            {
                var name = statement[position++].Name;
                if (position < statement.Length && statement[position].Text == "(")
                {
                    var depth = 1;
                    for (position++; position < statement.Length && depth > 0; position++)
                    {
                        if (statement[position].Text == "(") depth++;
                        if (statement[position].Text == ")") depth--;
                    }
                }
                if (position + 1 >= statement.Length || !statement[position].Is("AS") || statement[position + 1].Text != "(") break;
                derivedQualifiers.Add(name);
                position += 2;
                var depthAfterOpen = 1;
                while (position < statement.Length && depthAfterOpen > 0)
                {
                    if (statement[position].Text == "(") depthAfterOpen++;
                    if (statement[position].Text == ")") depthAfterOpen--;
                    position++;
                }
                if (position >= statement.Length || statement[position].Text != ",") break;
                position++;
            }
        }
        if (ambiguous || references.Count > 1) return null;
        // An unqualified table that matches a CTE name refers to the CTE, which has no columns in
        // metadata.
        if (references.Count == 1) return references[0] is { Schema: null, Table: var table } && derivedQualifiers.Contains(table) ? null : references[0];
        if (derivedQualifiers.Contains(parts[0])) return null;
        // With no matching source, a name that metadata lists as "スキーマ", or as the Schema of an
        // "オブジェクト", is left to Find's object listing.
        if (metadata.Any(c => c.Kind == "スキーマ" && c.Name == parts[0] || c.Kind == "オブジェクト" && c.Schema == parts[0])) return null;
        // A statement that has sources makes an unmatched qualifier an unknown alias; only without
        // FROM or JOIN, as in "SELECT orders.", is it taken as a table name.
        if (statement.Any(t => t.Is("FROM") || t.Is("JOIN"))) return null;
        return MakeReference(parts);
    }

    internal static SqlCompletionItem[] Find(string sql, int prefixStart, string prefix, IEnumerable<SqlCompletionItem> metadata)
    {
        if (sql.Length > MaxSqlLength) return [];
        var items = metadata.ToArray();
        var target = Target(sql, prefixStart, items);
        IEnumerable<SqlCompletionItem> available = [];
        if (target is not null)
        {
            available = items.Where(c => c.Kind == "列" && c.Database == target.Database && c.Schema == target.Schema && c.Table == target.Table);
            // An unqualified table with no exact columns falls back to the same table name in any
            // schema, only when exactly one schema has it and the text has no FROM or JOIN.
            if (target.Database is null && target.Schema is null && !available.Any())
            {
                var columns = items.Where(c => c.Kind == "列" && c.Database is null && c.Table == target.Table).ToArray();
                var sources = columns.Select(c => c.Schema).Distinct(StringComparer.Ordinal).Count();
                if (sources == 1 && !SqlTokens.Read(sql).Any(t => t.Is("FROM") || t.Is("JOIN"))) available = columns;
            }
        }
        else if (prefixStart > 0 && prefixStart <= sql.Length)
        {
            var before = SqlTokens.Read(sql[..prefixStart]);
            if (before.Count >= 2 && before[^1].Text == "." && before[^2].Identifier && !(before.Count >= 3 && before[^3].Text == "."))
                available = items.Where(c => c.Kind == "オブジェクト" && c.Schema == before[^2].Name);
        }
        return SqlCompletions.Find(prefix, [], available.Select(c => c with { InsertText = MetadataQueries.MinimalIdentifier(c.Name) }));
    }
}
