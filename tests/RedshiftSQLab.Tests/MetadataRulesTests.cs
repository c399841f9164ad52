/*
 * Tests the helpers that build catalog queries and turn their QueryResult rows into column lists,
 * SELECT text, DDL, and key and grant tables. Result builds an in-memory QueryResult from
 * space-separated column names and string rows. Tests set Truncated with a with-expression
 * whenever a partial result must be refused. Most refusals are InvalidDataException: the helpers
 * reject a result whose shape or values are off rather than building output from it.
 */
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class MetadataRulesTests
{
    /// <summary>
    /// rows.Length is given as the total row count, matching the rows actually supplied.
    /// </summary>
    private static QueryResult Result(string columns, params string?[][] rows) => new(columns.Split(' '), rows!, rows.Length, false, -1);

    [Fact]
    public void PropertyBatchesSplitLargePrefixesWithoutCuttingPairs()
    {
        // Strips the fixed SHOW TABLES prefix, leaving only each batch's LIKE pattern to compare.
        string[] Patterns(IEnumerable<string> names, int size) =>
            [.. MetadataQueries.PropertyBatches("db", "s", names, size).Select(r => r.Sql.Replace("SHOW TABLES FROM SCHEMA \"db\".\"s\" LIKE ", ""))];
        // Two names fit a batch of five, so a single pattern covers the whole schema.
        Assert.Equal(["'%'"], Patterns(["a", "b"], 5));
        // With batch size 2, the five names (ab appears twice) come out as four patterns. a stays
        // an exact name while ab and a_ get prefixes of their own, and the underscore in a_ is
        // escaped so LIKE doesn't treat it as a wildcard.
        Assert.Equal(["'b%'", "'a'", "'ab%'", "'a\\\\_%'"], Patterns(["b", "a", "ab", "a_", "ab"], 2));
        // The surrogate pair at the start of a name is never split when prefixes are cut, even
        // with batch size 1.
        Assert.Equal(["'\uD840\uDC0Ba%'", "'\uD840\uDC0Bb%'", "'c%'"], Patterns(["\uD840\uDC0Ba", "\uD840\uDC0Bb", "c"], 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Patterns(["a"], 0));
    }

    /// <summary>
    /// Each row breaks one rule: positions that start at 0, a repeated position, a repeated name,
    /// an empty name, a non-numeric position, or a truncated result.
    /// </summary>
    [Theory]
    [InlineData(false, "2 a|1 b|0 c")]
    [InlineData(false, "1 a|1 b")]
    [InlineData(false, "1 a|2 a")]
    [InlineData(false, "1 |2 b")]
    [InlineData(false, "x a")]
    [InlineData(true, "1 a")]
    public void OrderedColumnsRefuseIncompleteLists(bool truncated, string rows)
    {
        // Rows are separated by | and fields by a space.
        var result = Result("ordinal_position column_name", [.. rows.Split('|').Select(r => r.Split(' '))]) with { Truncated = truncated };
        Assert.Throws<InvalidDataException>(() => MetadataQueries.OrderedColumns(result));
    }

    [Fact]
    public void SelectColumnsQuotesOnlyWhatNeedsIt()
    {
        // The columns arrive out of order and are listed by ordinal_position.
        var columns = Result("column_name ordinal_position", ["select", "3"], ["id", "1"], ["Name", "2"], ["a\"b", "4"]);
        // Only the mixed-case name, the keyword and the name holding a quote are quoted, with the
        // inner quote doubled. The table name T is quoted for its case while s is not.
        Assert.Equal("SELECT\n    id,\n    \"Name\",\n    \"select\",\n    \"a\"\"b\"\nFROM\n    s.\"T\";\n", MetadataQueries.SelectColumns("s", "T", columns));
        // With the word list ["ID"] given, id is quoted and select is left bare, so that list
        // decides which names are treated as reserved and it matches regardless of case.
        Assert.StartsWith("SELECT\n    \"id\",\n    \"Name\",\n    select,", MetadataQueries.SelectColumns("s", "t", columns, ["ID"]));
        // An empty column list is refused.
        Assert.Throws<InvalidDataException>(() => MetadataQueries.SelectColumns("s", "t", Result("column_name ordinal_position")));
    }

    [Fact]
    public void ExcludeMaterializedViewsMatchesNamesExactly()
    {
        // Only exact-case matches are removed: mv goes, while MV and the null name stay.
        var views = Result("table_name remarks", ["v", ""], ["mv", ""], ["MV", ""], [null, ""]);
        Assert.Equal(["v", "MV", null], MetadataQueries.ExcludeMaterializedViews(views, Result("name remarks", ["mv", ""])).Select(r => r[0]));
        // A truncated list of materialized views is refused, because some of them could have been
        // missed.
        Assert.Throws<InvalidDataException>(() => MetadataQueries.ExcludeMaterializedViews(views, Result("name remarks") with { Truncated = true }));
    }

    [Fact]
    public void MapOrdersKeysAndReadsAdminOption()
    {
        // The output is ordered by constraint name and then key_seq, with the name first, a kind
        // label second, the column third and key_seq fourth.
        var keys = Result("key_seq column_name pk_name", ["2", "b", "pk"], ["1", "z", "a_pk"], ["1", "a", "pk"]);
        Assert.Equal(["a_pk/z/1", "pk/a/1", "pk/b/2"], RelationDetails.Map(keys, "制約").Select(r => $"{r[0]}/{r[2]}/{r[3]}"));
        Assert.All(RelationDetails.Map(keys, "制約"), r => Assert.Equal("主キー", r[1]));
        // The RULE grant is left out. A t flag, a 0 and an unrecognized value give three different
        // labels.
        var grants = Result("identity_name identity_type privilege_type admin_option",
            ["u", "user", "SELECT", "t"], ["u", "user", "RULE", "t"], ["r", "role", "INSERT", "0"], ["p", "public", "UPDATE", "?"]);
        Assert.Equal(["u SELECT はい", "r INSERT いいえ", "p UPDATE 不明"], RelationDetails.Map(grants, "権限").Select(r => $"{r[0]} {r[2]} {r[3]}"));
    }

    /// <summary>
    /// The rows are missing key_seq, have key_seq 0, have a non-numeric ordinal_position, or have
    /// key_seq -1 with an extra column.
    /// </summary>
    [Theory]
    [InlineData("制約", "pk_name column_name", "pk a")]
    [InlineData("制約", "pk_name column_name key_seq", "pk a 0")]
    [InlineData("一意制約", "constraint_name column_name ordinal_position", "u a x")]
    [InlineData("参照制約", "fk_name fk_column_name pk_schema_name pk_table_name pk_column_name key_seq pk_database_name", "f a s t id -1 db")]
    public void MapRefusesUnexpectedShapes(string kind, string columns, string row) =>
        Assert.Throws<InvalidDataException>(() => RelationDetails.Map(Result(columns, row.Split(' ')), kind));

    /// <summary>
    /// A T flag gives a dist key and 0 does not, the sort order is read as a number, and a null
    /// encoding becomes the placeholder label.
    /// </summary>
    [Theory]
    [InlineData("c", "az64", "T", "2", true, 2)]
    [InlineData("c", null, "0", "-1", false, -1)]
    public void ParseReadsKeyColumns(string name, string? encoding, string dist, string order, bool distKey, int sortOrder) =>
        Assert.Equal(new TableKeyColumn(name, encoding ?? "未取得", distKey, sortOrder), TableDefinition.Parse([name, encoding!, dist, order]));

    /// <summary>
    /// An unrecognized dist flag, an empty sort order, int.MinValue as the sort order and an empty
    /// name are each refused.
    /// </summary>
    [Theory]
    [InlineData("c", "raw", "yes", "1")]
    [InlineData("c", "raw", "t", "")]
    [InlineData("c", "raw", "t", "-2147483648")]
    [InlineData("", "raw", "t", "1")]
    public void ParseRefusesBadRows(string name, string encoding, string dist, string order) =>
        Assert.Throws<InvalidDataException>(() => TableDefinition.Parse([name, encoding, dist, order]));

    [Fact]
    public void SortKindPrefersTheServerThenTheOrders()
    {
        // a has sort order 1, b has 0 and c has -2.
        TableKeyColumn a = new("a", "raw", false, 1), b = new("b", "raw", false, 0), c = new("c", "raw", false, -2);
        // A positive order gives COMPOUND, and a column with order 0 gets the no-sort-key label.
        Assert.Equal(["COMPOUND", "なし"], new[] { a, b }.Select(k => TableDefinition.SortKind(k, [a, b])));
        // A negative order among the given columns makes the sort INTERLEAVED.
        Assert.Equal("INTERLEAVED", TableDefinition.SortKind(a, [a, c]));
        // A sort type reported by the server wins over what the orders imply.
        Assert.Equal("AUTO", TableDefinition.SortKind(b with { SortType = "AUTO" }, [b]));
    }

    [Fact]
    public void DdlTextJoinsRowsAndRefusesPartialDefinitions()
    {
        // The rows are joined with Environment.NewLine.
        Assert.Equal("CREATE TABLE t (" + Environment.NewLine + "a int);", TableDefinition.DdlText(Result("ddl", ["CREATE TABLE t ("], ["a int);"])));
        Assert.Throws<InvalidDataException>(() => TableDefinition.DdlText(Result("ddl", ["x"]) with { Truncated = true }));
        Assert.Throws<InvalidDataException>(() => TableDefinition.DdlText(Result("ddl")));
        // A result with more than one column is refused, as are truncated and empty ones; external
        // tables are refused as a kind with ArgumentException.
        Assert.Throws<InvalidDataException>(() => TableDefinition.DdlText(Result("ddl x", ["a", "b"])));
        Assert.Throws<ArgumentException>(() => TableDefinition.Ddl("s", "e", SqlSourceKind.ExternalTable));
    }

    [Fact]
    public void DdlBuilderCompletesDefinitions()
    {
        var columns = Result("column_name ordinal_position", ["b", "2"], ["a", "1"]);
        // A bare SELECT for a view is wrapped in CREATE VIEW with the columns quoted in ordinal
        // order and its semicolon dropped, and WITH NO SCHEMA BINDING is added when the flag is
        // true.
        Assert.Equal("CREATE VIEW \"s\".\"v\" (\n    \"a\",\n    \"b\"\n) AS\nSELECT 1 AS a, 2 AS b\nWITH NO SCHEMA BINDING\n;\n",
            DdlBuilder.Build("SELECT 1 AS a, 2 AS b;", "s", "v", SqlSourceKind.View, columns, true, []));
        var late = DdlBuilder.Build("CREATE VIEW v AS SELECT 1 WITH NO SCHEMA BINDING;", "s", "v", SqlSourceKind.View, null, true, []);
        // The text already ends with the binding clause, so it must appear only once.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(late, "SCHEMA BINDING"));
        // The unnamed primary key receives t_pk, the CHECK stays unnamed, and the name given twice
        // still yields a single constraint.
        Assert.Equal("CREATE TABLE t (id int, CONSTRAINT t_pk PRIMARY KEY (id), CHECK (id <> 0));\n",
            DdlBuilder.Build("CREATE TABLE t (id int, PRIMARY KEY (id), CHECK (id <> 0));", "s", "t", SqlSourceKind.Table, null, false, ["t_pk", "t_pk"]));
        // An existing constraint name is replaced, and the mixed-case New is quoted.
        Assert.Contains("CONSTRAINT \"New\" PRIMARY KEY", DdlBuilder.Build("CREATE TABLE t (id int, CONSTRAINT old PRIMARY KEY (id))", "s", "t", SqlSourceKind.Table, null, false, ["New"]));
        // A single key constraint with two names is refused.
        Assert.Throws<InvalidDataException>(() => DdlBuilder.Build("CREATE TABLE t (id int PRIMARY KEY)", "s", "t", SqlSourceKind.Table, null, false, ["a", "b"]));
        // A plain SELECT is refused when a table is being built.
        Assert.Throws<InvalidDataException>(() => DdlBuilder.Build("SELECT 1", "s", "t", SqlSourceKind.Table, columns, false, []));
    }
}
