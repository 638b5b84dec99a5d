/*
 * Keeps one LocalTrialRecord in a JSON file under the local application data folder. It uses the
 * same temp-file-then-move save and DPAPI wrapping as the license store, but with its own prefix,
 * file name and entropy. TryLoad reads the file, unwraps it when the prefix is present and
 * deserializes it. When the text lacked the prefix, TryLoad immediately calls TrySave so the
 * record is rewritten. Handled I/O, access, JSON, format and crypto errors yield false.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PRIBEREN.Services;

internal sealed record LocalTrialRecord(
    int SchemaVersion,
    string ProductId,
    string EquipmentId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset LastSeenUtc,
    string Proof);

internal sealed class LocalTrialStore
{
    private const string ProtectedPrefix = "PRIBEREN-TRIAL-DPAPI-V2:";
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private readonly string _path;

    public LocalTrialStore()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _path = Path.Combine(appData, "JAT BIOS", "PRIBEREN", "trial-v1.json");
    }

    internal LocalTrialStore(string path) => _path = path;

    public bool TryLoad(out LocalTrialRecord? record)
    {
        record = null;
        try
        {
            if (!File.Exists(_path)) return false;
            var stored = File.ReadAllText(_path);
            // True when the stored text lacks ProtectedPrefix, meaning it is read as bare JSON.
            var encrypted = !stored.StartsWith(ProtectedPrefix, StringComparison.Ordinal);
            var json = Unprotect(stored);
            record = JsonSerializer.Deserialize<LocalTrialRecord>(json, SerializerOptions);
            // Rewrites bare-JSON records through TrySave, which on Windows stores them prefixed
            // and DPAPI-wrapped, so the next load takes the Unprotect path.
            if (record is not null && encrypted) TrySave(record);
            return record is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or CryptographicException or FormatException)
        {
            return false;
        }
    }

    public bool TrySave(LocalTrialRecord record)
    {
        string? temporaryPath = null;
        try
        {
            // A path with no directory part throws InvalidOperationException, which escapes
            // TrySave because the catch filter does not list it.
            var directory = Path.GetDirectoryName(_path)
                ?? throw new InvalidOperationException("No se pudo resolver el almacén de prueba.");
            Directory.CreateDirectory(directory);
            temporaryPath = Path.Combine(directory, $".trial-{Guid.NewGuid():N}.tmp");
            var json = JsonSerializer.Serialize(record, SerializerOptions);
            File.WriteAllText(temporaryPath, Protect(json));
            // Move with overwrite replaces the previous trial file only after the new content is
            // fully written to the temporary file.
            File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
        finally
        {
            // A temp file still exists here only when writing or moving failed. Cleanup errors are
            // swallowed so they do not replace the result.
            if (!string.IsNullOrWhiteSpace(temporaryPath) && File.Exists(temporaryPath))
            {
                try { File.Delete(temporaryPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private static string Protect(string json)
    {
        if (!OperatingSystem.IsWindows()) return json;
        var plain = System.Text.Encoding.UTF8.GetBytes(json);
        var protectedBytes = ProtectedData.Protect(plain, OptionalEntropy(), DataProtectionScope.CurrentUser);
        return ProtectedPrefix + Convert.ToBase64String(protectedBytes);
    }

    private static string Unprotect(string stored)
    {
        // Unprefixed text is returned unchanged so bare JSON still loads. Prefixed text read off
        // Windows throws, and TryLoad returns false.
        if (!stored.StartsWith(ProtectedPrefix, StringComparison.Ordinal)) return stored;
        if (!OperatingSystem.IsWindows()) throw new CryptographicException("La prueba local protegida requiere Windows DPAPI.");
        var protectedBytes = Convert.FromBase64String(stored[ProtectedPrefix.Length..]);
        var plainBytes = ProtectedData.Unprotect(protectedBytes, OptionalEntropy(), DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(plainBytes);
    }

    private static byte[] OptionalEntropy()
        => System.Text.Encoding.UTF8.GetBytes("RENTATRO.PRIBEREN.LocalTrialStore.v2");
}
