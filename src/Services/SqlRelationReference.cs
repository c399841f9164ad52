namespace RedshiftSQLab.Services;

/// <summary>FROM句の対象として参照可能な関係名。</summary>
internal sealed record SqlRelationReference(string? Database, string Schema, string Table);
