namespace RedshiftSQLab.Services;

/// <summary>
/// SortOrder 0 means no sort key; a negative order marks an interleaved key. SortType is the
/// server's own sort key type when it reports one.
/// </summary>
internal sealed record TableKeyColumn(string Column, string Encoding, bool DistKey, int SortOrder)
{
    internal string? SortType { get; init; }
}
