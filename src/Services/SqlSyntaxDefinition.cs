/*
 * Builds the word sets and colours for SQL highlighting, either from a JSON settings file or from
 * built-in defaults. Load requires schema_version 1 and all five word arrays, while colours are
 * optional overrides of the seven preset entries. All word sets compare case-insensitively.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RedshiftSQLab.Services;

/// <summary>SQLの予約語をUIに記載せず`setting/redshift_syntax.json`から読む。</summary>
internal sealed class SqlSyntaxDefinition
{
  internal static SqlSyntaxDefinition Load(string path)
  {
    using var stream = File.OpenRead(path);
    if (stream.Length > 1024 * 1024) throw new InvalidDataException("色分け設定は1MB以下にしてください。");
    using var document = JsonDocument.Parse(stream);
    var root = document.RootElement;
    // A root that is not an object, a missing or non-integer version, or any version other than 1
    // is rejected.
    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schema_version", out var version) || !version.TryGetInt32(out var number) || number != 1) throw new InvalidDataException("色分け設定のschema_versionは1を指定してください。");
    var definition = new SqlSyntaxDefinition();
    ReadWords(root, "reserved_words", definition.ReservedWords);
    // Reserved words are copied into Keywords before the keywords list is read, so every reserved
    // word is also a keyword.
    definition.Keywords.UnionWith(definition.ReservedWords);
    ReadWords(root, "keywords", definition.Keywords);
    ReadWords(root, "types", definition.Types);
    ReadWords(root, "functions", definition.Functions);
    ReadWords(root, "bare_functions", definition.BareFunctions);
    if (root.TryGetProperty("colors", out var colors))
    {
      if (colors.ValueKind != JsonValueKind.Object) throw new InvalidDataException("colorsには色の一覧を指定してください。");
      // Iterating a copy of the preset keys lets values be replaced inside the loop; keys outside
      // the presets are ignored.
      foreach (var key in definition.Colors.Keys.ToArray())
        if (colors.TryGetProperty(key, out var value))
        {
          // Only # followed by six hex digits passes, such as #2457c5; three-digit or named
          // colours are rejected.
          if (value.ValueKind != JsonValueKind.String || !Regex.IsMatch(value.GetString()!, "^#[0-9a-fA-F]{6}$")) throw new InvalidDataException($"colors.{key}は #RRGGBB 形式で指定してください。");
          definition.Colors[key] = value.GetString()!;
        }
    }
    return definition;
  }
  private static void ReadWords(JsonElement root, string key, HashSet<string> destination)
  {
    if (!root.TryGetProperty(key, out var values) || values.ValueKind != JsonValueKind.Array) throw new InvalidDataException($"色分け設定の{key}には単語の配列を指定してください。");
    // Each word must be a non-blank string with no whitespace; a repeated word collapses into one
    // set entry.
    foreach (var value in values.EnumerateArray())
      if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()) || value.GetString()!.Any(char.IsWhiteSpace)) throw new InvalidDataException($"{key}に空の単語または空白を含む単語があります。");
      else destination.Add(value.GetString()!);
  }
  internal static SqlSyntaxDefinition Defaults()
  {
    var definition = new SqlSyntaxDefinition();
    definition.ReservedWords.UnionWith("SELECT FROM WHERE GROUP ORDER TABLE USER WITH AS NULL PRIMARY REFERENCES CONSTRAINT".Split(' '));
    definition.Keywords.UnionWith("SELECT FROM WHERE JOIN LEFT RIGHT INNER OUTER ON AS AND OR NOT NULL IS IN WITH GROUP BY ORDER HAVING LIMIT OFFSET DISTINCT UNION ALL INSERT INTO VALUES UPDATE SET DELETE CREATE TABLE DROP ALTER CASE WHEN THEN ELSE END COPY UNLOAD QUALIFY".Split(' '));
    // Here the keywords are copied into ReservedWords, so every default keyword is reserved, while
    // USER, PRIMARY, REFERENCES and CONSTRAINT are reserved without being keywords.
    definition.ReservedWords.UnionWith(definition.Keywords);
    definition.Types.UnionWith("INTEGER INT BIGINT SMALLINT DECIMAL NUMERIC REAL DOUBLE BOOLEAN VARCHAR CHAR DATE TIMESTAMP SUPER".Split(' '));
    definition.Functions.UnionWith("COUNT SUM AVG MIN MAX COALESCE CAST UPPER LOWER TRIM DATEADD DATEDIFF".Split(' '));
    definition.BareFunctions.UnionWith("CURRENT_DATE CURRENT_TIMESTAMP CURRENT_USER SYSDATE".Split(' '));
    return definition;
  }
  /// <summary>
  /// Case-insensitive comparison makes select and SELECT the same word.
  /// </summary>
  internal HashSet<string> ReservedWords { get; } = new(StringComparer.OrdinalIgnoreCase);
  internal HashSet<string> Keywords { get; } = new(StringComparer.OrdinalIgnoreCase);
  internal HashSet<string> Functions { get; } = new(StringComparer.OrdinalIgnoreCase);
  internal HashSet<string> BareFunctions { get; } = new(StringComparer.OrdinalIgnoreCase);
  internal HashSet<string> Types { get; } = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// A colors entry with the same name in the settings file can override each of these defaults.
  /// </summary>
  internal Dictionary<string, string> Colors { get; } = new()
  {
    ["keyword"] = "#2457c5", ["function"] = "#007f83", ["type"] = "#7953a1", ["string"] = "#a33a25",
    ["number"] = "#8b3a9b", ["comment"] = "#3c7f43", ["identifier"] = "#343a40"
  };
}

/// <summary>
/// default(SqlLexState) has the same values as these parameter defaults: depth 0, quote '\0' and a
/// null tag.
/// </summary>
internal readonly record struct SqlLexState(int CommentDepth = 0, char Quote = '\0', string? DollarTag = null);
