/*
 * Stores one S3 profile per file as a versioned JSON envelope, encrypted with DPAPI for the
 * current Windows user, and reads it back. Save validates the settings and writes through a
 * temporary file. Load checks the size, decrypts, checks the version and validates again. It puts
 * the secret key back into the settings only when access keys are used.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RedshiftSQLab.Services;

/// <summary>
/// Saves S3 profiles protected with DPAPI like ConnectionSettingsStore; the secret key is kept only
/// for access-key authentication.
/// </summary>
internal static class S3SettingsStore
{
    public static void Save(string path, S3Settings settings)
    {
        settings.Validate();
        settings.ValidateAuthentication(false);
        // The secret goes into the envelope only when access keys are in use and it is not empty.
        // Otherwise it stays null, and the JsonIgnore rule leaves it out of the JSON.
        var envelope = new Envelope(1, settings, settings.UseAccessKeys && settings.SecretAccessKey.Length > 0 ? settings.SecretAccessKey : null);
        byte[] protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(envelope), null, DataProtectionScope.CurrentUser);
        // Written beside the target and moved over it, so a crash never leaves half a profile.
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, protectedBytes);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // The temporary file still exists here only if the write or the move failed, so none
            // is left behind.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public static S3Settings Load(string path)
    {
        // Files over 1,048,576 bytes are refused before any decryption.
        if (new FileInfo(path).Length > 1_048_576) throw new InvalidDataException("設定ファイルが大きすぎます。");
        byte[] unprotected = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        Envelope? envelope = JsonSerializer.Deserialize<Envelope>(unprotected);
        if (envelope?.Version != 1 || envelope.Settings is null) throw new InvalidDataException("対応していない設定形式です。");
        envelope.Settings.Validate();
        // When access keys are off, the secret is always the empty string. When they are on, a
        // missing secret also becomes the empty string.
        return envelope.Settings with { SecretAccessKey = envelope.Settings.UseAccessKeys ? envelope.SecretAccessKey ?? "" : "" };
    }

    private sealed record Envelope(
        int Version,
        S3Settings Settings,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? SecretAccessKey = null);
}
