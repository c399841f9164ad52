/*
 * Completes CREATE statements returned by the server by working on tokens rather than parsed SQL.
 * Tokens uses SqlSyntaxLexer to blank string literals and comments with spaces, so keyword
 * searches ignore their contents while token offsets still match the original text. Build does
 * several things in turn: it wraps a bare SELECT or WITH body into a CREATE VIEW with its columns
 * listed, names a table's primary key through NamePrimaryKey, appends WITH NO SCHEMA BINDING to
 * late-binding views, and ends the text with a terminating semicolon. After each edit the text is
 * tokenized again because the old offsets no longer apply.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace RedshiftSQLab.Services;

/// <summary>Completes a server-provided definition without parsing its expressions.</summary>
internal static class DdlBuilder
{
    /// <summary>
    /// Start and Length index into the original SQL because blanking keeps every character
    /// position. Word is true only for tokens that begin with a letter or underscore, so quoted
    /// identifiers and punctuation never match a keyword.
    /// </summary>
    private sealed record Token(
        string Text,
        int Start,
        int Length,
        bool Word)
    {
        internal bool Is(string value)
            => Word && Text.Equals(value, StringComparison.OrdinalIgnoreCase);
    }

    private static List<Token> Tokens(string sql)
    {
        var tokens = new List<Token>();

        SqlLexState state = default;
        var scanText = sql.ToCharArray();
        // Each match is one line plus its terminator. The lexer state carries over from line to
        // line, so a comment or string that spans lines stays blanked on the lines that follow.
        foreach (Match logicalLine in Regex.Matches(sql, "[^\\r\\n]*(?:\\r\\n|\\r|\\n|$)"))
        {
            SqlLexedLine line = SqlSyntaxLexer.ScanLine(
                logicalLine.Value,
                state,
                new SqlSyntaxDefinition());
            foreach (SqlStyleRun run in line.Runs)
            {
                if (run.Style is SqlStyle.String or SqlStyle.Comment)
                {
                    Array.Fill(
                        scanText,
                        ' ',
                        logicalLine.Index + run.Start,
                        run.Length);
                }
            }

            state = line.EndState;
        }

        // A non-default state after the last line means a quote or comment was still open, and
        // keyword positions could not be relied on.
        if (state != default)
        {
            throw new InvalidDataException(
                "DDLの引用符・コメントが閉じていません。");
        }

        // The alternatives are tried in this order: a double-quoted identifier using doubled
        // quotes as escapes, then a bare word that may continue with digits, underscores or dollar
        // signs, then any single non-space character such as a parenthesis or semicolon.
        const string TokenPattern =
            "\"(?:\"\"|[^\"])*\"|" +
            "[\\p{L}_][\\p{L}\\p{N}_$]*|" +
            "[^\\s]";
        foreach (Match match in Regex.Matches(
            new string(scanText),
            TokenPattern))
        {
            tokens.Add(
                new Token(
                    match.Value,
                    match.Index,
                    match.Length,
                    char.IsLetter(match.Value[0]) || match.Value[0] == '_'));
        }

        return tokens;
    }

    internal static string NamePrimaryKey(
        string ddl,
        IEnumerable<string> keyNames)
    {
        var names = keyNames
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // With no usable name the DDL is returned unchanged. Two or more distinct names cannot be
        // put on one constraint, so that case throws.
        if (names.Length == 0)
        {
            return ddl;
        }

        if (names.Length != 1)
        {
            throw new InvalidDataException(
                "主キー制約名を一意に取得できませんでした。");
        }

        List<Token> tokens = Tokens(ddl);
        var keyword = new List<int>();
        var depth = 0;
        // Depth is updated before the test, so tokens directly inside the outer column list sit at
        // depth 1. In 'CREATE TABLE t (id int, PRIMARY KEY (id))' the PRIMARY at token 6 is
        // recorded. Stopping one token short lets i + 1 read KEY.
        for (var i = 0; i < tokens.Count - 1; i++)
        {
            if (tokens[i].Text == "(")
            {
                depth++;
            }
            else if (tokens[i].Text == ")")
            {
                depth--;
            }

            if (depth == 1 &&
                tokens[i].Is("PRIMARY") &&
                tokens[i + 1].Is("KEY"))
            {
                keyword.Add(i);
            }
        }

        if (keyword.Count != 1)
        {
            throw new InvalidDataException(
                "DDL内のPRIMARY KEYを一意に確認できませんでした。");
        }

        var index = keyword[0];
        var safeName = MetadataQueries.MinimalIdentifier(names[0]);
        // In 'CONSTRAINT x PRIMARY KEY' the name token x is replaced. Otherwise 'CONSTRAINT name '
        // is inserted directly before PRIMARY.
        if (index >= 2 && tokens[index - 2].Is("CONSTRAINT"))
        {
            Token existing = tokens[index - 1];
            return ddl[..existing.Start] +
                safeName +
                ddl[(existing.Start + existing.Length)..];
        }

        return ddl[..tokens[index].Start] +
            "CONSTRAINT " + safeName + " " +
            ddl[tokens[index].Start..];
    }

    internal static string Build(
        string ddl,
        string schema,
        string table,
        int kind,
        QueryResult? columns,
        bool lateBinding,
        IEnumerable<string> primaryNames)
    {
        var tokens = Tokens(ddl);
        if (tokens.Count == 0)
        {
            throw new InvalidDataException("定義が空です。");
        }

        // A bare query definition is wrapped into a complete CREATE statement.
        if (!tokens[0].Is("CREATE"))
        {
            // Wrapping requires a view or materialized view whose body starts with SELECT or WITH,
            // plus column metadata to spell out the column list.
            if (kind is not (SqlSourceKind.View
                or SqlSourceKind.MaterializedView)
                || (!tokens[0].Is("SELECT") && !tokens[0].Is("WITH"))
                || columns == null)
            {
                throw new InvalidDataException("作成SQLとして解釈できない定義です。");
            }

            var names = MetadataQueries.OrderedColumns(columns)
                .Select(r => MetadataQueries.Value(columns, r, "column_name") ??
                    throw new InvalidDataException("ビューの列名がありません。"))
                .ToArray();
            if (names.Length == 0)
            {
                throw new InvalidDataException("ビューの列情報がありません。");
            }

            // A trailing semicolon is removed because the body becomes the tail of the new
            // statement.
            if (tokens[^1].Text == ";")
            {
                ddl = ddl.Remove(tokens[^1].Start, tokens[^1].Length);
            }

            ddl = "CREATE " +
                (kind == SqlSourceKind.MaterializedView
                    ? "MATERIALIZED "
                    : "") +
                "VIEW " + MetadataQueries.Qualified(schema, table) + " (\n" +
                "    " + string.Join(",\n    ",
                    names.Select(MetadataQueries.Identifier)) + "\n" +
                ") AS\n" + ddl;
        }

        if (kind == SqlSourceKind.Table)
        {
            ddl = NamePrimaryKey(ddl, primaryNames);
        }

        tokens = Tokens(ddl);
        // Semicolons are skipped so that 'WITH NO SCHEMA BINDING;' still counts as already
        // present.
        Token[] meaningful = tokens.Where(t => t.Text != ";").ToArray();
        var hasLateBinding = meaningful.Length >= 4 &&
            meaningful[^4].Is("WITH") &&
            meaningful[^3].Is("NO") &&
            meaningful[^2].Is("SCHEMA") &&
            meaningful[^1].Is("BINDING");
        if (kind == SqlSourceKind.View &&
            lateBinding &&
            !hasLateBinding)
        {
            if (tokens[^1].Text == ";")
            {
                ddl = ddl.Remove(tokens[^1].Start, tokens[^1].Length);
            }

            ddl = ddl.TrimEnd() + "\nWITH NO SCHEMA BINDING";
        }

        tokens = Tokens(ddl);
        // A comment after the last semicolon is blanked, so such DDL still ends in ';' and gets
        // only a newline. A text ending in '... AS SELECT 1' gets a newline, a semicolon and a
        // newline.
        return ddl.TrimEnd() +
            (tokens[^1].Text == ";" ? "\n" : "\n;\n");
    }
}
