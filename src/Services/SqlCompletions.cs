namespace RedshiftSQLab.Services;

/// <summary>
/// Kind is "キーワード", "スキーマ", "オブジェクト" or "列"; Label is what the list shows and must be
/// unique within one list.
/// </summary>
internal sealed record SqlCompletionItem(string Kind, string Name, string? Database, string? Schema, string? Table, string Label, string InsertText);

internal static class SqlCompletions
{
    internal const int MaxItems = 200;

    internal static SqlCompletionItem[] Find(string prefix, IEnumerable<string> words, IEnumerable<SqlCompletionItem> metadata) =>
        metadata.Concat(words.Select(w => new SqlCompletionItem("キーワード", w, null, null, null, w, w)))
            // '|' separates the labels in the editor's list, so a label holding it cannot be shown.
            .Where(c => c.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && c.Label.Length > 0 && !c.Label.Contains('|'))
            // The first item wins a shared label, so metadata names come before keywords.
            .GroupBy(c => c.Label, StringComparer.Ordinal).Select(g => g.First())
            .OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Label, StringComparer.Ordinal)
            .Take(MaxItems).ToArray();
}
