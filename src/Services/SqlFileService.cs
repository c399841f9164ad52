using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RedshiftSQLab.Services;

/// <summary>
/// Text has "\n" line ends as the editor keeps them; NewLine is the file's own line end, restored
/// on save. Digest is the SHA-256 of the bytes read or last written.
/// </summary>
internal sealed record SqlFileContent(string Path, string Text, Encoding Encoding, string NewLine, byte[] Digest);

/// <summary>Thrown instead of overwriting a file that changed on disk after it was read.</summary>
internal sealed class SqlFileChangedException(string path) : IOException($"{System.IO.Path.GetFileName(path)} は読み込んだ後に他で変更されています。")
{
    internal string FilePath { get; } = path;
}

internal static class SqlFileService
{
    internal static Encoding NewFileEncoding { get; } = new UTF8Encoding(false);

    internal static SqlFileContent Read(string path)
    {
        path = Path.GetFullPath(path);
        var bytes = File.ReadAllBytes(path);
        Encoding encoding;
        var skip = 0;
        // A byte order mark is kept on save; without one the text is UTF-8 when it decodes
        // strictly, else the Japanese Windows code page.
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) (encoding, skip) = (new UTF8Encoding(true), 3);
        else if (bytes is [0xFF, 0xFE, ..]) (encoding, skip) = (new UnicodeEncoding(false, true), 2);
        else if (bytes is [0xFE, 0xFF, ..]) (encoding, skip) = (new UnicodeEncoding(true, true), 2);
        else encoding = IsUtf8(bytes) ? NewFileEncoding : Encoding.GetEncoding(932);
        var text = encoding.GetString(bytes, skip, bytes.Length - skip);
        var first = Regex.Match(text, "\r\n|\r|\n");
        return new(path, Regex.Replace(text, "\r\n|\r", "\n"), encoding, first.Success ? first.Value : "\r\n", Digest(bytes));
    }

    /// <summary>
    /// Writes text with newLine line ends through a temporary file and returns the new digest.
    /// With expectedDigest set, a file on disk whose bytes differ from it is not overwritten; null
    /// (a new file, or an overwrite the user confirmed) writes unchecked.
    /// </summary>
    internal static byte[] Save(string path, string text, Encoding encoding, string newLine, byte[]? expectedDigest)
    {
        path = Path.GetFullPath(path);
        byte[] bytes;
        try
        {
            var strict = (Encoding)encoding.Clone();
            strict.EncoderFallback = EncoderFallback.ExceptionFallback;
            bytes = [.. encoding.GetPreamble(), .. strict.GetBytes(Regex.Replace(text, "\r\n|\r|\n", newLine))];
        }
        // Characters the file's encoding cannot hold would otherwise be written as "?".
        catch (EncoderFallbackException) { throw new IOException($"{encoding.EncodingName} で表せない文字があるため保存できません。"); }
        if (expectedDigest is not null && File.Exists(path) && !Digest(File.ReadAllBytes(path)).SequenceEqual(expectedDigest))
            throw new SqlFileChangedException(path);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return Digest(bytes);
    }

    private static bool IsUtf8(byte[] bytes)
    {
        try { new UTF8Encoding(false, true).GetCharCount(bytes); return true; }
        catch (DecoderFallbackException) { return false; }
    }

    private static byte[] Digest(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(bytes);
    }
}
