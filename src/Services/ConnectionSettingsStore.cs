/*
 * Persists connection settings to disk encrypted with Windows DPAPI for the current user, wrapped
 * in a versioned envelope. The envelope carries the password or secret access key only when
 * SaveSecrets is set and the authentication mode uses that secret. RememberLast and LoadLast use a
 * fixed file under the application directory. Save validates before writing, while SaveDraft
 * writes as-is. Every write goes to a temporary file that is then moved over the target, and Load
 * reverses the steps, rebuilding the secret fields from the envelope.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RedshiftSQLab.Services;

internal static class ConnectionSettingsStore
{
    private static string LastPath => Path.Combine(AppContext.BaseDirectory, "connection", "last-connection.dat");

    internal static void RememberLast(ConnectionSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LastPath)!);
        SaveDraft(LastPath, settings);
    }

    /// <summary>
    /// Returns null only when the file is absent; a file that cannot be decrypted or parsed throws
    /// from Load.
    /// </summary>
    internal static ConnectionSettings? LoadLast() => File.Exists(LastPath) ? Load(LastPath) : null;

    public static void Save(string path, ConnectionSettings settings)
    {
        settings.Validate();
        SaveDraft(path, settings);
    }

    public static void SaveDraft(string path, ConnectionSettings settings)
    {
        // For example, SaveSecrets with Iam false stores only the password, while Iam with
        // UseAwsProfile stores neither secret.
        var envelope = new Envelope(
            1,
            settings,
            (settings.SaveSecrets && !settings.Iam) ? settings.Password : null,
            (settings.SaveSecrets && settings.Iam && !settings.UseAwsProfile)
                ? settings.SecretAccessKey
                : null);
        // CurrentUser scope means only the same Windows user account can unprotect these bytes.
        byte[] protectedBytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(envelope),
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);
        // The temporary file sits beside the target so the move stays in one directory, and the
        // random suffix keeps concurrent writers apart.
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, protectedBytes);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // This only finds a file when the write or move failed, because a successful move
            // consumes it.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public static ConnectionSettings Load(string path)
    {
        // The 1 MiB cap is checked before the whole file is read into memory.
        if (new FileInfo(path).Length > 1_048_576)
            throw new InvalidDataException("設定ファイルが大きすぎます。");
        byte[] unprotected = ProtectedData.Unprotect(
            File.ReadAllBytes(path),
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);
        Envelope? envelope = JsonSerializer.Deserialize<Envelope>(unprotected);
        if (envelope?.Version != 1 || envelope.Settings is null)
            throw new InvalidDataException("対応していない設定形式です。");
        // Settings with a RawEndpoint set skip Validate on load.
        if (string.IsNullOrEmpty(envelope.Settings.RawEndpoint))
            envelope.Settings.Validate();
        // Password and SecretAccessKey always come from the envelope, not from the serialized
        // Settings, and become empty strings when they do not apply.
        return envelope.Settings with
        {
            Password = envelope.Settings.SaveSecrets && !envelope.Settings.Iam
                ? envelope.Password ?? ""
                : "",
            SecretAccessKey = envelope.Settings.SaveSecrets && envelope.Settings.Iam
                && !envelope.Settings.UseAwsProfile
                ? envelope.SecretAccessKey ?? ""
                : ""
        };
    }

    /// <summary>
    /// Null secrets are omitted from the JSON, so a file saved without secrets contains no secret
    /// properties.
    /// </summary>
    private sealed record Envelope(
        int Version,
        ConnectionSettings Settings,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? Password = null,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? SecretAccessKey = null);
}
