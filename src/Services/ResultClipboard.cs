/*
 * Turns a rectangular range of a query result into tab-separated text for the clipboard. Rows and
 * columns run inclusively from top to bottom and from left to right, joined with CRLF and without
 * a trailing line break. Cells outside the selection predicate are written as empty strings, a
 * null selected cell is written as NULL, and the optional header row ignores the predicate. Cell
 * quotes values that contain a tab, CR, LF or a double quote and doubles any quotes inside, so a"b
 * becomes "a""b".
 */
using System.Text;

namespace RedshiftSQLab.Services;
/// <summary>表示結果から矩形を抽出し、タブ区切りへ変換する純粋処理。</summary>
internal static class ResultClipboard
{
    internal static string Build(QueryResult result, int top, int bottom, int left, int right, bool headers,
        Func<int, int, bool> selected)
    {
        var text = new StringBuilder();
        bool first = true;
        void Write(IEnumerable<string> values)
        {
            if (!first) text.Append("\r\n"); first = false;
            text.AppendJoin('\t', values.Select(Cell));
        }

        if (headers) Write(result.Columns.Skip(left).Take(right - left + 1));
        for (int row = top; row <= bottom; row++)
        {
            string[] values = result.Rows[row];
            Write(Enumerable.Range(left, right - left + 1)
                .Select(column => selected(row, column) ? values[column] ?? "NULL" : ""));
        }
        return text.ToString();
    }

    internal static string Cell(string value) => value.IndexOfAny(['\t', '\r', '\n', '"']) < 0
        ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
