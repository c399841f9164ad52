/*
 * Keeps a capped SQL history in one file, encrypted with Windows DPAPI for the current user. Load
 * decrypts the file, checks the JSON envelope and every entry against the limits, and returns
 * entries newest first; a missing file or folder counts as empty history. Append holds a lock
 * file, reloads through Load, adds and trims, then encrypts and swaps the file in through a
 * temporary file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RedshiftSQLab.Services;

/// <summary>上限付きで安全に永続化されるSQLローカル履歴。</summary>
internal static class SqlHistoryStore
{
  /// <summary>
  /// Load and Append both enforce these limits: 100 entries, 262,144 characters per SQL text and
  /// 1,048,576 SQL characters across all entries.
  /// </summary>
  internal const int MaxEntries = 100;
  internal const int MaxSqlCharacters = 256 * 1024;
  internal const int MaxTotalCharacters = 1024 * 1024;
  internal static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "SQL", "history.bin");
  /// <summary>
  /// Groups the exception types that file access, DPAPI, JSON parsing and argument checks here can
  /// raise, so callers can tell storage failures from others.
  /// </summary>
  internal static bool IsStorageError(Exception e) => e is IOException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException or System.Security.SecurityException;

  /// <summary>保存場所が未作成ならまっさらな履歴として扱う。それ以外の問題はFAIL FASTする。</summary>
  internal static List<SqlHistoryEntry> Load(string path)
  {
    FileStream stream;
    // FileShare.Delete lets the file be replaced or deleted while this read is open.
    try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
    catch (FileNotFoundException) { return []; }
    catch (DirectoryNotFoundException) { return []; }
    using (stream)
    {
      if (stream.Length > 16 * 1024 * 1024) throw new InvalidDataException("履歴ファイルが大きすぎます。");
      // The 16 MiB cap above keeps the buffer small and means this checked int cast cannot
      // overflow.
      var cipher = new byte[checked((int)stream.Length)];
      stream.ReadExactly(cipher);
      var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
      try
      {
        var envelope = JsonSerializer.Deserialize<Envelope>(plain);
        if (envelope?.Version != 1 || envelope.Entries is null || envelope.Entries.Count > MaxEntries) throw new InvalidDataException("未対応の履歴形式です。");
        foreach (var entry in envelope.Entries) Validate(entry);
        // Lengths are summed as long before the total check; repeated Ids are rejected because
        // Append uses Id to skip duplicates.
        if (envelope.Entries.Sum(e => (long)e.Sql.Length) > MaxTotalCharacters || envelope.Entries.Select(e => e.Id).Distinct().Count() != envelope.Entries.Count) throw new InvalidDataException("履歴の構成が不正です。");
        return envelope.Entries.OrderByDescending(e => e.StartedAt).ToList();
      }
      finally { CryptographicOperations.ZeroMemory(plain); }
    }
  }

  /// <summary>状態を保存し、古いファイルを壊さないよう同一ディレクトリ内の一時ファイルから置き換える。</summary>
  internal static void Append(string path, SqlHistoryEntry entry)
  {
    Validate(entry);
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    using var lockStream = OpenLock(path + ".lock");
    // Reading under the lock means the list includes any entry another Append has just written.
    var entries = Load(path);
    // Appending an Id that is already stored leaves the file unchanged.
    if (entries.Any(e => e.Id == entry.Id)) return;
    entries.Insert(0, entry);
    // After sorting newest first, Take keeps 100, so a new entry older than all 100 kept ones is
    // dropped at once.
    entries = entries.OrderByDescending(e => e.StartedAt).Take(MaxEntries).ToList();
    while (entries.Sum(e => (long)e.Sql.Length) > MaxTotalCharacters) entries.RemoveAt(entries.Count - 1);
    // The oldest entries were dropped until the total fits: five 262,144-character entries total
    // 1,310,720, so one goes and 1,048,576 remains, exactly at the limit.
    var plain = JsonSerializer.SerializeToUtf8Bytes(new Envelope(1, entries));
    byte[] cipher;
    try { cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser); }
    finally { CryptographicOperations.ZeroMemory(plain); }
    var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      File.WriteAllBytes(temp, cipher);
      File.Move(temp, path, overwrite: true);
    }
    finally { if (File.Exists(temp)) File.Delete(temp); }
  }

  /// <summary>別のAppendが持つロックは最大5秒待って取り、その履歴を失わない。</summary>
  private static FileStream OpenLock(string lockPath)
  {
    // Up to 250 retries, 20 ms apart, give about 5 seconds before the sharing violation
    // propagates.
    for (int attempt = 0; ; attempt++)
    {
      try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
      // 32 is ERROR_SHARING_VIOLATION; any other error is thrown at once.
      catch (IOException e) when ((e.HResult & 0xFFFF) == 32 && attempt < 250) { Thread.Sleep(20); }
    }
  }

  private static void Validate(SqlHistoryEntry? entry)
  {
    if (entry is null || entry.Id == Guid.Empty || string.IsNullOrWhiteSpace(entry.Sql) || entry.Sql.Length > MaxSqlCharacters || entry.Connection is null || entry.Connection.Length > 4096 || entry.Outcome is null || entry.Outcome.Length > 4096 || double.IsNaN(entry.Seconds) || double.IsInfinity(entry.Seconds) || entry.Seconds < 0) throw new InvalidDataException("履歴の内容またはサイズが不正です。");
  }

  internal static bool Matches(SqlHistoryEntry entry, string query) => entry.Sql.Contains(query, StringComparison.OrdinalIgnoreCase) || entry.Connection.Contains(query, StringComparison.OrdinalIgnoreCase) || entry.Outcome.Contains(query, StringComparison.OrdinalIgnoreCase);

  private sealed record Envelope(int Version, List<SqlHistoryEntry> Entries);
}
