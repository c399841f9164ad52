namespace RedshiftSQLab.Services;

internal sealed class SqlToken(string kind, string text, int start)
{
    /// <summary>
    /// word, identifier (a quoted name), string, number, comment, operator, or unfinished for an
    /// unclosed quote or comment.
    /// </summary>
    internal string Kind { get; } = kind;
    internal string Text { get; } = text;
    internal int Start { get; } = start;
    internal int End => Start + Text.Length;
    internal bool Identifier => Kind is "word" or "identifier";
    /// <summary>
    /// The name as the server resolves it: a quoted name unquoted, a bare word folded to lower case.
    /// </summary>
    internal string Name => Kind == "identifier" ? Text[1..^1].Replace("\"\"", "\"") : Kind == "word" ? Text.ToLowerInvariant() : Text;
    internal bool Is(string keyword) => Kind == "word" && Text.Equals(keyword, StringComparison.OrdinalIgnoreCase);
}

internal static class SqlTokens
{
    internal static List<SqlToken> Read(string sql)
    {
        var tokens = new List<SqlToken>();
        SqlLexState state = default;
        for (var i = 0; i < sql.Length;)
        {
            var kind = SqlSyntaxLexer.Next(sql, i, ref state, out var end);
            // Only a token that runs to the end of the text can leave the state open.
            if (kind != "space") tokens.Add(new(state == default ? kind : "unfinished", sql[i..end], i));
            i = end;
        }
        return tokens;
    }
}
