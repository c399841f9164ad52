/*
 * Sorts query result rows by one column, comparing cells as exact decimal numbers when every
 * non-null cell in that column parses as one, and ordinally otherwise. Parse reduces text to a
 * sign, its significant digits and a decimal-point position, and Compare orders those without
 * floating-point rounding. Sort delegates to disk-backed rows when present, and otherwise sorts an
 * index array and reports through numeric which mode it used.
 */
using System.Text.RegularExpressions;

namespace RedshiftSQLab.Services;

internal static class QueryResultSort
{
    private static readonly Regex Numeric = new(
        @"^([+-]?)([0-9]*)(?:\.([0-9]*))?(?:[eE]([+-]?[0-9]+))?$",
        RegexOptions.Compiled);

    private sealed record Number(int Sign, string Digits, long Magnitude);

    private static Number? Parse(string text)
    {
        var match = Numeric.Match(text);
        // The length check also rejects a trailing newline, which $ alone would let through.
        if (!match.Success || match.Length != text.Length) return null;
        var digits = match.Groups[2].Value + match.Groups[3].Value;
        if (digits.Length == 0) return null;
        var exponent = 0;
        if (match.Groups[4].Success &&
            !int.TryParse(match.Groups[4].Value, System.Globalization.NumberStyles.AllowLeadingSign,
                          System.Globalization.CultureInfo.InvariantCulture, out exponent)) return null;
        // Magnitude places the point before the first significant digit. For 12.5, the digits are
        // 125 and the magnitude is 3 − 1 = 2. For 0.05, the digits are 5 and the magnitude is 1 +
        // 0 − 2 = −1. For 1e3, the magnitude is 1 + 3 = 4.
        digits = digits.TrimStart('0');
        if (digits.Length == 0) return new Number(0, "", 0);
        return new Number(match.Groups[1].Value == "-" ? -1 : 1, digits,
                          digits.Length + (long)exponent - match.Groups[3].Length);
    }

    private static int Compare(Number a, Number b)
    {
        var result = a.Sign.CompareTo(b.Sign);
        // Two zeros are equal whatever their written sign, since zero always parses to sign 0.
        if (result != 0 || a.Sign == 0) return result;
        result = a.Magnitude.CompareTo(b.Magnitude);
        // At equal magnitude, digits are compared padded with '0', so 1.50 equals 1.5.
        if (result == 0)
            for (var i = 0; i < Math.Max(a.Digits.Length, b.Digits.Length); ++i)
            {
                var left = i < a.Digits.Length ? a.Digits[i] : '0';
                result = left.CompareTo(i < b.Digits.Length ? b.Digits[i] : '0');
                if (result != 0) break;
            }
        return result * a.Sign;
    }

    internal static bool IsNumber(string value) => Parse(value) is not null;

    internal static int CompareValues(string? x, string? y, bool numeric)
    {
        // Nulls sort after every value. The numeric mode requires both values to parse.
        if (x is null) return y is null ? 0 : 1;
        if (y is null) return -1;
        return !numeric ? StringComparer.Ordinal.Compare(x, y) : Compare(Parse(x)!, Parse(y)!);
    }

    internal static QueryResult Sort(QueryResult source, int column, bool descending,
                                     out bool numeric, CancellationToken cancellation = default)
    {
        if (column < 0 || column >= source.Columns.Length)
            throw new ArgumentOutOfRangeException(nameof(column));
        if (source.Rows is DiskResultRows disk) return source with
        {
            Rows = disk.Sort(column, descending, out numeric, cancellation)
        };
        cancellation.ThrowIfCancellationRequested();
        var numbers = source.Rows.Select(row => row[column] is { } value ? Parse(value) : null).ToArray();
        // Numeric mode holds only when no non-null cell fails to parse, so an empty or all-null
        // column counts as numeric.
        numeric = !source.Rows.Where((row, i) => row[column] is not null && numbers[i] is null).Any();
        // An out parameter cannot be captured by the lambda, so a local copy is used.
        var useNumbers = numeric;
        var order = Enumerable.Range(0, source.Rows.Count).ToArray();
        Array.Sort(order, (a, b) =>
        {
            var left = source.Rows[a][column];
            var right = source.Rows[b][column];
            // Nulls come first here, and last when descending. The index tie-break is not negated,
            // so equal cells keep their original order in both directions.
            var result = left is null ? right is null ? 0 : -1 :
                         right is null ? 1 :
                         useNumbers ? Compare(numbers[a]!, numbers[b]!) :
                         StringComparer.Ordinal.Compare(left, right);
            result = Math.Sign(result);
            if (descending) result = -result;
            return result != 0 ? result : a.CompareTo(b);
        });
        return source with { Rows = order.Select(i => source.Rows[i]).ToList() };
    }
}
