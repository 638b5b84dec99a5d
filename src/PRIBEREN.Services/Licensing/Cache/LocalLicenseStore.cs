/*
 * Persists one LocalLicenseRecord as a single JSON file under the local application data folder,
 * outside the SQL database. TrySave serializes the record, wraps it with DPAPI on Windows behind a
 * version prefix, writes a temporary file in the same folder and moves it over the target. TryLoad
 * reverses these steps and accepts either prefixed or bare JSON. Expected I/O, access, JSON,
 * format and crypto failures become a false result rather than an exception, and Delete ignores
 * I/O and access errors.
 */
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Text.Json;

namespace PRIBEREN.Services;

/// <summary>
/// Stores the latest Server proof outside the SQL database so the desktop can
/// resist the common removal of local connection strings during cleanup.
/// </summary>
internal sealed record LocalLicenseRecord(
    int SchemaVersion,
    string ProductId,
    string EquipmentId,
    string MachineKey,
    string Serial,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string ActivationProof);

internal sealed class LocalLicenseStore
{
    /// <summary>
    /// Marks DPAPI-wrapped content; Unprotect treats any text without it as plain JSON.
    /// </summary>
    private const string ProtectedPrefix = "PRIBEREN-LICENSE-DPAPI-V3:";
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private readonly string _path;

    public LocalLicenseStore()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _path = Path.Combine(appData, "JAT BIOS", "PRIBEREN", "license-v2.json");
    }

    internal LocalLicenseStore(string path) => _path = path;

    public bool TryLoad(out LocalLicenseRecord? record)
    {
        record = null;
        try
        {
            // A missing file returns false and leaves record null.
            if (!File.Exists(_path)) return false;
            var stored = File.ReadAllText(_path);
            var json = Unprotect(stored);
            record = JsonSerializer.Deserialize<LocalLicenseRecord>(json, SerializerOptions);
            // A file holding the JSON literal null deserializes to null and also reports false.
            return record is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or CryptographicException or FormatException)
        {
            return false;
        }
    }

    public bool TrySave(LocalLicenseRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        string? temporaryPath = null;
        try
        {
            // A path with no directory part throws InvalidOperationException, which the catch
            // filter does not list, so it escapes TrySave.
            var directory = Path.GetDirectoryName(_path)
                ?? throw new InvalidOperationException("No se pudo resolver el directorio de licencia.");
            Directory.CreateDirectory(directory);
            temporaryPath = Path.Combine(directory, $".license-{Guid.NewGuid():N}.tmp");
            var json = JsonSerializer.Serialize(record, SerializerOptions);
            // Writing to a temporary file first means a failure here leaves any previous license
            // file untouched.
            File.WriteAllText(temporaryPath, Protect(json));
            File.Move(temporaryPath, _path, overwrite: true);
            TryRestrictToCurrentUser(_path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
        finally
        {
            // After a successful Move the temporary file no longer exists, so this cleanup only
            // acts on failure paths.
            if (!string.IsNullOrWhiteSpace(temporaryPath) && File.Exists(temporaryPath))
            {
                try { File.Delete(temporaryPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    public void Delete()
    {
        try
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string Protect(string json)
    {
        // Off Windows the JSON is stored unwrapped and without the prefix.
        if (!OperatingSystem.IsWindows()) return json;
        var plain = System.Text.Encoding.UTF8.GetBytes(json);
        var protectedBytes = ProtectedData.Protect(plain, OptionalEntropy(), DataProtectionScope.CurrentUser);
        return ProtectedPrefix + Convert.ToBase64String(protectedBytes);
    }

    private static string Unprotect(string stored)
    {
        if (!stored.StartsWith(ProtectedPrefix, StringComparison.Ordinal)) return stored;
        // Prefixed content read off Windows throws here, and TryLoad turns that into false.
        if (!OperatingSystem.IsWindows()) throw new CryptographicException("La copia local protegida requiere Windows DPAPI.");
        var protectedBytes = Convert.FromBase64String(stored[ProtectedPrefix.Length..]);
        var plainBytes = ProtectedData.Unprotect(protectedBytes, OptionalEntropy(), DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// Protect and Unprotect must get the same bytes. This value differs from the trial store's, so
    /// DPAPI data from one store does not unprotect in the other.
    /// </summary>
    private static byte[] OptionalEntropy()
        => System.Text.Encoding.UTF8.GetBytes("RENTATRO.PRIBEREN.LocalLicenseStore.v3");

    private static void TryRestrictToCurrentUser(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var info = new FileInfo(path);
            var security = info.GetAccessControl();
            // Stops inheriting rules from the parent folder and copies the rules it currently
            // inherits onto the file as explicit rules.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);
            info.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SystemException) { }
    }
}
