/*
 * Reformats SQL text, or a selected range of it, by re-emitting its tokens with line breaks and
 * four spaces of indentation per nesting depth. Format checks the size, the range and that all
 * quotes and comments are closed, then hands the range to FormatCore. FormatCore tokenizes the
 * range, marks CREATE TABLE column lists, and walks the tokens while tracking depth, a bracket
 * stack and the clause open at each depth. A result is returned only if re-tokenizing it gives the
 * same kinds and texts as the input.
 */
namespace RedshiftSQLab.Services;

internal static class SqlFormatter
{
    internal const int MaxLength = 1048576;
    private static readonly HashSet<string> Clauses = new("SELECT FROM WHERE HAVING QUALIFY LIMIT OFFSET UNION EXCEPT INTERSECT VALUES SET RETURNING WITH".Split(' '));
    private static readonly HashSet<string> Joins = new("JOIN LEFT RIGHT FULL INNER CROSS".Split(' '));
    internal static string Format(string sql, int start, int length)
    {
        if (sql.Length > MaxLength) throw new InvalidOperationException("SQL整形は1,048,576文字以下のタブで使用できます。");
        // Comparing start with sql.Length - length avoids overflowing start + length; with length
        // 10, start 5 and a 12-character sql, 5 > 2 throws.
        if (start < 0 || length < 0 || start > sql.Length - length) throw new ArgumentOutOfRangeException(nameof(start));
        List<SqlToken> tokens = SqlTokens.Read(sql);
        if (tokens.Any(t => t.Kind == "unfinished")) throw new InvalidOperationException("閉じていない引用符・コメントがあります。修正してから整形してください。");
        string sourceRange = sql.Substring(start, length);
        // A token crossing either edge of the range would be cut in two, so the range is returned
        // unformatted.
        if (tokens.Any(t => t.Start < start && t.End > start || t.Start < start + length && t.End > start + length)) return sourceRange;
        // Any partial range counts as a selection, which makes FormatCore treat the top level as a
        // SELECT list.
        return FormatCore(sourceRange, start != 0 || length != sql.Length);
    }
    private static string FormatCore(string sql, bool selection)
    {
        List<SqlToken> tokens = SqlTokens.Read(sql);
        if (tokens.Count == 0) return sql;
        // Keeps each token's index in the full list so that marks made here match the loop index i
        // below.
        var code = tokens.Select((t, i) => (t, i)).Where(t => t.t.Kind != "comment").ToArray();
        var columnLists = new HashSet<int>();
        // Matches CREATE [TEMP|TEMPORARY|EXTERNAL] TABLE [IF NOT EXISTS] name[.name…] followed by
        // "(" and records that parenthesis.
        for (int i = 0; i < code.Length; i++)
        {
            if (!code[i].t.Is("CREATE")) continue;
            int p = i + 1;
            if (p < code.Length && new[]{"TEMP","TEMPORARY","EXTERNAL"}.Any(code[p].t.Is)) p++;
            if (p >= code.Length || !code[p++].t.Is("TABLE")) continue;
            if (p + 2 < code.Length && code[p].t.Is("IF") && code[p+1].t.Is("NOT") && code[p+2].t.Is("EXISTS")) p += 3;
            if (p >= code.Length || !code[p++].t.Identifier) continue;
            while (p + 1 < code.Length && code[p].t.Text == "." && code[p+1].t.Identifier) p += 2;
            if (p < code.Length && code[p].t.Text == "(") columnLists.Add(code[p].i);
        }
        var output = new System.Text.StringBuilder();
        void TrimSpaces() { while (output.Length > 0 && output[^1] is '\t' or ' ') output.Length--; }
        // Trims trailing blanks, starts a line unless already at one, and indents level × 4
        // spaces; level 2 gives 8 spaces.
        void NewLine(int level) { TrimSpaces(); if (output.Length > 0 && output[^1] != '\n') output.Append('\n'); output.Append(' ', Math.Max(0, level) * 4); }
        // Maps each depth to the last clause keyword seen there, which decides where commas and
        // AND/OR break lines.
        int depth = 0; var clauseAtDepth = new Dictionary<int, string>();
        if (selection) clauseAtDepth[0] = "SELECT";
        var multiLine = new HashSet<int>(); var groups = new Stack<string>(); bool definition = false; SqlToken previous = null;
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i]; string text = t.Text; string upper = t.Kind == "word" ? text.ToUpperInvariant() : ""; string before = i > 0 ? tokens[i-1].Text.ToUpperInvariant() : ""; string after = i + 1 < tokens.Count ? tokens[i+1].Text.ToUpperInvariant() : "";
            clauseAtDepth.TryGetValue(depth, out string clauseName);
            // A comment stays on the current line and is followed by a line break, indented one
            // extra level inside a SELECT list.
            if (t.Kind == "comment") { if (output.Length > 0 && output[^1] != '\n' && output[^1] != ' ') output.Append(' '); output.Append(text); NewLine(depth + (clauseName == "SELECT" ? 1 : 0)); previous = t; continue; }
            // "(" directly after an identifier is glued to it as a call, unless preceded by IN,
            // AS, EXISTS, OVER, TABLE, VALUES or KEY; column lists put each entry on its own line.
            if (text is "(" or "[" or "{") { groups.Push(text); if (text == "(") { bool function = previous?.Identifier == true && !new[]{"IN","AS","EXISTS","OVER","TABLE","VALUES","KEY"}.Contains(before); if (!function || columnLists.Contains(i)) output.Append(' '); output.Append(text); depth++; if (columnLists.Contains(i)) { multiLine.Add(depth); NewLine(depth); } } else { output.Append(text); depth++; } }
            else if (text is ")" or "]" or "}")
            {
                if (groups.Count == 0 || groups.Pop() != (text == ")" ? "(" : text == "]" ? "[" : "{")) throw new InvalidOperationException("括弧の対応を確認してください。");
                // Closing a column list sets definition, so later table attributes such as DISTKEY
                // start their own lines.
                if (multiLine.Remove(depth)) { NewLine(depth - 1); definition = true; }
                else if (clauseAtDepth.ContainsKey(depth)) NewLine(depth - 1);
                clauseAtDepth.Remove(depth); depth--; TrimSpaces(); output.Append(text);
            }
            else if (text == ";") { TrimSpaces(); output.Append(";\n"); clauseAtDepth.Clear(); definition = false; }
            else if (text == ",") { TrimSpaces(); output.Append(','); if (multiLine.Contains(depth)) NewLine(depth); else if (clauseName is "SELECT" or "SET" or "GROUP" or "ORDER" or "WITH") NewLine(depth + 1); else if (groups.Count == 0 || groups.Peek() == "(") output.Append(' '); }
            else
            {
                if (definition && depth == 0 && (upper is "DISTSTYLE" or "DISTKEY" or "ENCODE" or "BACKUP" or "COMPOUND" or "INTERLEAVED" || (upper == "SORTKEY" && before is not ("COMPOUND" or "INTERLEAVED")))) { NewLine(0); output.Append(text); previous = t; continue; }
                bool clause = Clauses.Contains(upper) || upper is "GROUP" or "ORDER" && after == "BY";
                // A join word breaks the line only when it follows no other join word or OUTER, so
                // LEFT OUTER JOIN stays together.
                if (clause || Joins.Contains(upper) && !Joins.Contains(before) && before != "OUTER")
                {
                    clauseAtDepth[depth] = upper; NewLine(depth); output.Append(text); if (upper is "SELECT" or "HAVING" or "VALUES" or "SET" or "FROM" or "WHERE" or "QUALIFY") NewLine(depth + 1); else output.Append(' ');
                }
                else if (upper is "AND" or "OR" && clauseAtDepth.GetValueOrDefault(depth) is "WHERE" or "HAVING" or "QUALIFY" or "ON") { NewLine(depth + 1); output.Append(text).Append(' '); }
                else if (upper == "ON") { clauseAtDepth[depth] = "ON"; NewLine(depth + 1); output.Append(text).Append(' '); }
                else { bool adjacent = previous is not null && previous.End == t.Start; if (output.Length > 0 && output[^1] is not ('\n' or ' ' or '(' or '[' or '{') && !adjacent) output.Append(' '); output.Append(text); }
            }
            previous = t;
        }
        if (groups.Count > 0) throw new InvalidOperationException("括弧の対応を確認してください。");
        // The input's trailing newline is kept, since TrimEnd would otherwise drop it.
        string result = output.ToString().TrimEnd() + (sql.EndsWith('\n') ? "\n" : "");
        // Any change to tokens, such as merged or split words, rejects the result.
        if (!tokens.Select(t => (t.Kind, t.Text)).SequenceEqual(SqlTokens.Read(result).Select(t => (t.Kind, t.Text)))) throw new InvalidOperationException("SQLを安全に整形できませんでした。元のSQLは変更していません。");
        return result;
    }
}
