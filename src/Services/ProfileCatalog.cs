/*
 * Maps profile names to files with one fixed extension in a single directory. Save and Delete pass
 * the name through PathFor first, so an invalid name throws before any disk access. List
 * enumerates the files that already exist.
 */
using System.Text.RegularExpressions;

namespace RedshiftSQLab.Services;
internal sealed record SavedProfile(string Name, string Path) {
    public override string ToString() => Name;
}

internal sealed class ProfileCatalog {
    private readonly string directory;
    private readonly string extension;
    internal static string DefaultDirectory => Path.Combine(AppContext.BaseDirectory, "connection");

    internal ProfileCatalog(string extension, string? directory = null) {
        // Only these two extensions are accepted.
        if (!(extension is ".rsconn" or ".rss3")) throw new ArgumentException("設定種別が不正です。");
        this.extension = extension;
        this.directory = Path.GetFullPath(directory ?? DefaultDirectory);
    }

    internal string PathFor(string name) {
        // Windowsの予約名でも異なる大文字小文字のファイル作成は成功することがあるため明示する。
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.Length > 80 ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Any(char.IsControl) ||
            name is "." or ".." || name.EndsWith('.') ||
            Regex.IsMatch(name, "\\A(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(?:\\.|\\z)", RegexOptions.IgnoreCase))
            throw new ArgumentException("設定名は80文字以内で入力してください。ファイル名に使えない文字・予約名・前後空白は使えません。");
        return Path.Combine(directory, name + extension);
    }
    internal SavedProfile[] List() {
        if (!Directory.Exists(directory)) return [];
        // A missing directory yields an empty list; names are file names without the extension,
        // sorted case-insensitively.
        return Directory.EnumerateFiles(directory, "*" + extension).Select(p => new SavedProfile(Path.GetFileNameWithoutExtension(p)!, p)).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    internal void Save<T>(string name, T value, Action<string, T> save) {
        string path = PathFor(name);
        // Creates the directory before handing the path to the caller-supplied writer.
        Directory.CreateDirectory(directory);
        save(path, value);
    }
    internal void Delete(string name) => File.Delete(PathFor(name));
}
