/*
 * Records one SQL run: connection, text, outcome and duration in seconds.
 */
namespace RedshiftSQLab.Services;

internal sealed record SqlHistoryEntry(Guid Id, DateTimeOffset StartedAt, string Connection, string Sql, string Outcome, double Seconds);
