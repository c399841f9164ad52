/*
 * Checks the SQL language services. The line lexer carries an SqlLexState (comment depth, open
 * quote, dollar tag) from one line into the next. The file also covers the whole-text tokenizer,
 * the formatter, and completion lookup, which resolves the qualifier before the cursor to a table.
 */
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class SqlLanguageTests
{
    [Theory]
    [InlineData("select /* a /* b */\n", "c */ x", 1, '\0', null)]
    [InlineData("select 'it''s\n", "\\' ok' x", 0, '\'', null)]
    [InlineData("select \"my\n", "col\" x", 0, '"', null)]
    [InlineData("select $f$ a $g$\r\n", "b $f$ x", 0, '\0', "$f$")]
    public void LexerCarriesStateAcrossLines(string first, string second, int depth, char quote, string? tag)
    {
        var syntax = SqlSyntaxDefinition.Defaults();
        var one = SqlSyntaxLexer.ScanLine(first, default, syntax);
        var two = SqlSyntaxLexer.ScanLine(second, one.EndState, syntax);
        Assert.Equal(new SqlLexState(depth, quote, tag), one.EndState);
        Assert.Equal(default, two.EndState);
        // Runs must cover every character exactly once, in order.
        Assert.Equal(Enumerable.Range(0, first.Length), one.Runs.SelectMany(r => Enumerable.Range(r.Start, r.Length)));
        Assert.Equal(Enumerable.Range(0, second.Length), two.Runs.SelectMany(r => Enumerable.Range(r.Start, r.Length)));
        Assert.Equal([SqlStyle.Keyword, SqlStyle.Identifier], new[] { one.Runs[0].Style, two.Runs[^1].Style });
    }

    [Fact]
    public void LexerStylesWordsFromTheDefinition()
    {
        var syntax = SqlSyntaxDefinition.Defaults();
        syntax.Functions.Add("LEFT");
        var line = "SELECT left(a, 1), 'x' FROM t LEFT JOIN \"u\" -- c";
        // Default runs are dropped. The same word is a Function before a parenthesis and a Keyword
        // in LEFT JOIN.
        var styles = SqlSyntaxLexer.ScanLine(line, default, syntax).Runs.Where(r => r.Style != SqlStyle.Default).Select(r => r.Style.ToString());
        Assert.Equal("Keyword Function Operator Identifier Operator Number Operator Operator String Keyword Identifier Keyword Keyword Identifier Comment", string.Join(" ", styles));
    }

    [Theory]
    [InlineData("select \"A\"\"b\".x, 1.5e3 -- c", "word identifier operator word operator number comment", "select·\"A\"\"b\"·.·x·,·1.5e3·-- c")]
    [InlineData("a::int<>b || $$x$$ /* /* */ */", "word operator word operator word operator string comment", "a·::·int·<>·b·||·$$x$$·/* /* */ */")]
    [InlineData("select 'it''s", "word unfinished", "select·'it''s")]
    [InlineData("x /* a /* b */", "word unfinished", "x·/* a /* b */")]
    [InlineData("\"ab", "unfinished", "\"ab")]
    public void TokensReadKindsAndTexts(string sql, string kinds, string texts)
    {
        // Whitespace yields no token. An unclosed string, quoted name or comment becomes one
        // unfinished token running to the end.
        var tokens = SqlTokens.Read(sql);
        Assert.Equal(kinds, string.Join(" ", tokens.Select(t => t.Kind)));
        Assert.Equal(texts, string.Join("·", tokens.Select(t => t.Text)));
        Assert.All(tokens, t => Assert.Equal(t.Text, sql[t.Start..t.End]));
    }

    /// <summary>
    /// Bare words are lowercased. Quoted names lose their quotes, and their doubled quotes are
    /// undoubled.
    /// </summary>
    [Fact]
    public void TokenNamesFoldBareWordsAndUnquoteNames() =>
        Assert.Equal(["orders", "My\"T", "x"], SqlTokens.Read("Orders.\"My\"\"T\".X").Where(t => t.Identifier).Select(t => t.Name));

    [Theory]
    [InlineData("select 'abc")]
    [InlineData("select (a]")]
    [InlineData("select a)")]
    public void FormatterRefusesBrokenSql(string sql) =>
        Assert.Throws<InvalidOperationException>(() => SqlFormatter.Format(sql, 0, sql.Length));

    [Fact]
    public void FormatterFormatsWholeText()
    {
        var sql = "select a, b from t where x = 1 and y = 2";
        // Clause keywords sit on their own lines, items are indented four spaces, and "and" starts
        // a new line.
        Assert.Equal("select\n    a,\n    b\nfrom\n    t\nwhere\n    x = 1\n    and y = 2", SqlFormatter.Format(sql, 0, sql.Length));
    }

    [Theory]
    [InlineData("select t.| from public.orders t", ".public.orders")]
    [InlineData("select o.| from s.a as o join x.y p on 1 = 1", ".s.a")]
    [InlineData("select X.| from s.x", ".s.x")]
    [InlineData("select \"T\".| from s.\"T\"", ".s.T")]
    [InlineData("select d.s.t.| from u", "d.s.t")]
    [InlineData("with c as (select 1) select c.| from c", null)]
    [InlineData("select t.| from a t join b t", null)]
    public void TargetResolvesAliasesAndCtes(string marked, string? expected)
    {
        // The marker is removed and its offset becomes the cursor. Unqualified tables give an
        // empty database, and a CTE name or an ambiguous alias gives null.
        var target = QualifiedCompletions.Target(marked.Replace("|", ""), marked.IndexOf('|'), []);
        Assert.Equal(expected, target is null ? null : $"{target.Database}.{target.Schema}.{target.Table}");
    }

    [Fact]
    public void FindMatchesPrefixWithUniqueLabels()
    {
        SqlCompletionItem Item(string kind, string name, string label) => new(kind, name, null, "s", null, label, name);
        var items = SqlCompletions.Find("SE", ["SELECT", "SET", "FROM"], [Item("オブジェクト", "sel_items", "sel_items"), Item("スキーマ", "set", "SET"), Item("列", "se|x", "se|x"), Item("列", "id", "id")]);
        // FROM, id and se|x are not returned. The keyword SET and the item labelled SET appear
        // once, inserting set.
        Assert.Equal(["SELECT", "sel_items", "SET"], items.Select(i => i.Label));
        Assert.Equal(["SELECT", "sel_items", "set"], items.Select(i => i.InsertText));
    }
}
