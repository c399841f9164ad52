namespace RedshiftSQLab.Services;

/// <summary>The object kinds MetadataQueries.Objects and ObjectKind number.</summary>
internal static class SqlSourceKind
{
    internal const int Table = 0;
    internal const int View = 1;
    internal const int MaterializedView = 2;
    internal const int ExternalTable = 3;
}
