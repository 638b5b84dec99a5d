using System.Security.Cryptography;
using System.Text;
using RENTATRO.Licensing.Core;

namespace PRIBEREN.Services;

internal sealed record InstallationIdentity(string EquipmentId, string MachineKey);

/// <summary>
/// Identidad de esta instalación: el ID de equipo se deriva del nombre del equipo y la clave
/// de máquina se crea una vez y se conserva junto a las constancias locales de prueba y licencia.
/// </summary>
internal static class InstallationIdentityStore
{
    /// <summary>
    /// The equipment ID depends only on the normalized machine name, so it is the same on every
    /// call. The machine key is random and persists through the file.
    /// </summary>
    public static InstallationIdentity GetOrCreate()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var path = Path.Combine(appData, "JAT BIOS", "PRIBEREN", "machine-key-v1.txt");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(HardwareFingerprint.Normalize(Environment.MachineName))));
        // Keeps the first 16 uppercase hex characters in four groups of four after "PRB-".
        var equipmentId = $"PRB-{hash[..4]}-{hash[4..8]}-{hash[8..12]}-{hash[12..16]}";

        try
        {
            var stored = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            // 16 random bytes give exactly 32 hex characters. A missing, short or non-hex file
            // gets a new key, which overwrites it.
            if (stored.Length == 32 && stored.All(Uri.IsHexDigit))
            {
                return new InstallationIdentity(equipmentId, stored);
            }

            var machineKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, machineKey);
            return new InstallationIdentity(equipmentId, machineKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the file cannot be read or written, the equipment ID doubles as the machine key,
            // so the identity still resolves.
            return new InstallationIdentity(equipmentId, equipmentId);
        }
    }
}
