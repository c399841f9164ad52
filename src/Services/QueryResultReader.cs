/*
 * Reads a data reader into string rows for display, capped by a row count and an estimated
 * character budget, while still counting every row. QueryResult carries the outcome, and when its
 * rows are a DiskResultRows store, Retain and Dispose pass through to that store.
 */
using System.Data.Common;

namespace RedshiftSQLab.Services;

internal sealed record QueryResult(string[] Columns, IReadOnlyList<string[]> Rows, long TotalRows, bool Truncated, int RecordsAffected)
    : IDisposable
{
    internal bool[] NumericColumns { get; init; } = [];
    internal QueryResult Retain() => Rows is DiskResultRows store ? this with { Rows = store.Retain() } : this with { };
    public void Dispose() { if (Rows is DiskResultRows store) store.Dispose(); }
}

internal static class QueryResultReader
{
    internal const int MaxRows = 10_000;
    internal const long MaxCharacters = 8L * 1024 * 1024;

    internal static QueryResult Read(DbDataReader reader, Func<bool> cancelled, Action<long>? progress = null, int maxRows = MaxRows, long maxCharacters = MaxCharacters)
    {
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var rows = new List<string[]>();
        long total = 0;
        long characters = 0;
        var truncated = false;
        while (reader.Read())
        {
            if (cancelled()) throw new OperationCanceledException();
            // Every row is counted in total, even after truncation, so the full row count is still
            // reported.
            total++;
            if (!truncated && rows.Count < maxRows)
            {
                // Each kept row costs 16 per column plus its value lengths, so with 10 columns it
                // costs 160 before any values. A row that crosses the budget is dropped whole and
                // ends collection.
                characters += columns.Length * 16L;
                if (characters > maxCharacters) { truncated = true; continue; }
                var values = new string[columns.Length];
                for (var i = 0; i < columns.Length; i++)
                {
                    if (reader.IsDBNull(i)) continue;
                    var value = reader.GetValue(i);
                    // Binary values become hex text and others use invariant culture; a NULL stays
                    // a null entry.
                    values[i] = value is byte[] bytes ? Convert.ToHexString(bytes) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
                    characters += values[i]?.Length ?? 0;
                    if (characters > maxCharacters) { truncated = true; break; }
                }
                if (!truncated) rows.Add(values);
            }
            else
            {
                truncated = true;
            }
            if (total % 1000 == 0) progress?.Invoke(total);
        }
        return new(columns, rows, total, truncated, reader.RecordsAffected);
    }
}
