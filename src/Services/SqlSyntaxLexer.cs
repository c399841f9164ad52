namespace RedshiftSQLab.Services;

internal readonly record struct SqlStyleRun(int Start, int Length, SqlStyle Style);

internal sealed record SqlLexedLine(SqlStyleRun[] Runs, SqlLexState EndState);

/// <summary>
/// The one set of SQL lexing rules: the editor styles lines with ScanLine, and SqlTokens reads
/// whole texts through the same Next.
/// </summary>
internal static class SqlSyntaxLexer
{
    private static readonly string[] LongOperators = ["::", "<=", ">=", "<>", "!=", "||"];

    internal static SqlLexedLine ScanLine(string line, SqlLexState state, SqlSyntaxDefinition syntax)
    {
        var runs = new List<SqlStyleRun>();
        for (var i = 0; i < line.Length;)
        {
            var kind = Next(line, i, ref state, out var end);
            var style = kind switch
            {
                "word" => WordStyle(line, i, end, syntax),
                "identifier" => SqlStyle.Identifier,
                "string" => SqlStyle.String,
                "number" => SqlStyle.Number,
                "comment" => SqlStyle.Comment,
                "operator" => SqlStyle.Operator,
                _ => SqlStyle.Default
            };
            runs.Add(new(i, end - i, style));
            i = end;
        }
        return new([.. runs], state);
    }

    private static SqlStyle WordStyle(string line, int start, int end, SqlSyntaxDefinition syntax)
    {
        var word = line[start..end];
        if (syntax.Types.Contains(word)) return SqlStyle.Type;
        if (syntax.BareFunctions.Contains(word)) return SqlStyle.Function;
        // A function name that is also a keyword, such as LEFT, is a function only before "(".
        var next = end;
        while (next < line.Length && char.IsWhiteSpace(line[next])) next++;
        if (syntax.Functions.Contains(word) && (!syntax.Keywords.Contains(word) || next < line.Length && line[next] == '(')) return SqlStyle.Function;
        return syntax.Keywords.Contains(word) ? SqlStyle.Keyword : SqlStyle.Identifier;
    }

    /// <summary>
    /// Reads one token from start and returns its kind: space, word, identifier, string, number,
    /// comment or operator. A comment, quote or dollar string left open at the end of text stays
    /// in state, and the next call continues it.
    /// </summary>
    internal static string Next(string text, int start, ref SqlLexState state, out int end)
    {
        var i = start;
        if (state == default)
        {
            var c = text[i];
            var next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (char.IsWhiteSpace(c))
            {
                while (++i < text.Length && char.IsWhiteSpace(text[i])) { }
                end = i;
                return "space";
            }
            if (c == '-' && next == '-')
            {
                // A line comment stops before the line end, which stays whitespace.
                while (i < text.Length && text[i] is not ('\r' or '\n')) i++;
                end = i;
                return "comment";
            }
            if (char.IsLetter(c) || c == '_')
            {
                while (++i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '$')) { }
                end = i;
                return "word";
            }
            if (char.IsDigit(c) || c == '.' && char.IsDigit(next))
            {
                while (i < text.Length && char.IsDigit(text[i])) i++;
                if (i < text.Length && text[i] == '.') while (++i < text.Length && char.IsDigit(text[i])) { }
                if (i + 1 < text.Length && text[i] is 'e' or 'E')
                {
                    var digit = text[i + 1] is '+' or '-' ? i + 2 : i + 1;
                    if (digit < text.Length && char.IsDigit(text[digit])) for (i = digit; i < text.Length && char.IsDigit(text[i]); i++) { }
                }
                end = i;
                return "number";
            }
            if (c == '/' && next == '*') { state = new(CommentDepth: 1); i += 2; }
            else if (c is '\'' or '"') { state = new(Quote: c); i++; }
            else if (c == '$' && DollarTag(text, i) is { } tag) { state = new(DollarTag: tag); i += tag.Length; }
            else
            {
                end = i + (LongOperators.Any(o => string.CompareOrdinal(text, i, o, 0, 2) == 0) ? 2 : 1);
                return "operator";
            }
        }
        var kind = state.CommentDepth > 0 ? "comment" : state.Quote == '"' ? "identifier" : "string";
        while (i < text.Length && state != default)
        {
            var c = text[i];
            var next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (state.CommentDepth > 0)
            {
                // Comments nest, so each "/*" needs its own "*/".
                if (c == '/' && next == '*') { state = state with { CommentDepth = state.CommentDepth + 1 }; i += 2; }
                else if (c == '*' && next == '/') { state = state.CommentDepth == 1 ? default : state with { CommentDepth = state.CommentDepth - 1 }; i += 2; }
                else i++;
            }
            else if (state.DollarTag is { } tag)
            {
                var close = text.IndexOf(tag, i, StringComparison.Ordinal);
                if (close < 0) i = text.Length;
                else { i = close + tag.Length; state = default; }
            }
            // Redshift strings take backslash escapes as well as doubled quotes.
            else if (c == '\\' && state.Quote == '\'') i = Math.Min(i + 2, text.Length);
            else if (c == state.Quote && next == c) i += 2;
            else if (c == state.Quote) { i++; state = default; }
            else i++;
        }
        end = i;
        return kind;
    }

    // "$$" or "$name$" opens a dollar-quoted string that only the same tag closes.
    private static string? DollarTag(string text, int start)
    {
        var i = start + 1;
        if (i < text.Length && (char.IsLetter(text[i]) || text[i] == '_'))
            while (++i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) { }
        return i < text.Length && text[i] == '$' ? text[start..(i + 1)] : null;
    }
}
