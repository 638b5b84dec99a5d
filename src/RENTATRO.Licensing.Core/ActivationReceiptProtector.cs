/*
 * Binds a product, equipment id, serial and resolved activation window into an HMAC-SHA256 proof,
 * and checks a stored proof against it. CreateProof builds the signed text. VerifyProof recomputes
 * it from the same inputs, so both calls must receive identical values for a match.
 */
using System.Security.Cryptography;
using System.Text;

namespace RENTATRO.Licensing.Core;

/// <summary>
/// Constancia HMAC de una activación: une producto, equipo, serial y vigencia resuelta.
/// </summary>
public static class ActivationReceiptProtector
{
    public const int CurrentSchemaVersion = 1;

    public static string CreateProof(
        string keyHex,
        string productId,
        string equipmentId,
        string serial,
        DateTimeOffset activatedAtUtc,
        DateTimeOffset expiresAtUtc)
    {
        var key = Convert.FromHexString(keyHex);
        // The text has six newline-separated fields. Normalize uppercases each value and drops
        // everything but letters, digits, '-' and '_', so "ab c" and "ABC" sign alike. UTC ticks
        // make equal instants given with different offsets match.
        var material = string.Join("\n",
            CurrentSchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            HardwareFingerprint.Normalize(productId),
            HardwareFingerprint.Normalize(equipmentId),
            HardwareFingerprint.Normalize(serial),
            activatedAtUtc.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            expiresAtUtc.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));

        using var hmac = new HMACSHA256(key);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(material)));
    }

    public static bool VerifyProof(
        string keyHex,
        string productId,
        string equipmentId,
        string serial,
        DateTimeOffset activatedAtUtc,
        DateTimeOffset expiresAtUtc,
        string proofHex)
    {
        if (string.IsNullOrWhiteSpace(proofHex))
        {
            return false;
        }

        try
        {
            var received = Convert.FromHexString(proofHex.Trim());
            var expected = Convert.FromHexString(CreateProof(keyHex, productId, equipmentId, serial, activatedAtUtc, expiresAtUtc));
            // A proof of the wrong length simply compares false. Bad hex, or a null key, lands in
            // the catch instead of throwing.
            return CryptographicOperations.FixedTimeEquals(received, expected);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }
    }
}
