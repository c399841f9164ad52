/*
 * Persists CSV COPY preferences as JSON in connection/csv-import.json under the application
 * directory: a selected key plus a map from key to role choice. Load returns defaults when the
 * file is missing or holds JSON null, and malformed JSON throws from the deserializer. Save writes
 * a uniquely named temporary file and moves it over the target with overwrite. It deletes the
 * temporary file if the move did not happen.
 */
using System.Text.Json;

namespace RedshiftSQLab.Services;

internal sealed record CsvCopyPreference(bool UseRole = false, string Role = "");

internal sealed record CsvImportState
{
    public string Selected { get; init; } = "";
    public Dictionary<string, CsvCopyPreference> Profiles { get; init; } = new();

    internal static string DefaultPath =>
        Path.Combine(AppContext.BaseDirectory, "connection", "csv-import.json");

    internal static CsvImportState Load(string? path = null)
    {
        path ??= DefaultPath;
        return File.Exists(path)
            ? JsonSerializer.Deserialize<CsvImportState>(File.ReadAllText(path))
              ?? new CsvImportState()
            : new CsvImportState();
    }

    internal void Save(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
