/*
 * Pairs a SQL text with its string parameter values.
 */
namespace RedshiftSQLab.Services;

/// <summary>
/// Passing only Sql gives an empty Parameters array.
/// </summary>
internal sealed record MetadataRequest(string Sql, params string[] Parameters);
