/*
 * Produces and checks an HMAC-SHA256 proof that ties a trial's product, equipment id, start
 * instant and expiry instant together, so a stored trial record can be checked for changes.
 * VerifyProof recomputes the proof with CreateProof and compares the two in constant time.
 */
using System.Security.Cryptography;
using System.Text;

namespace RENTATRO.Licensing.Core;

public static class TrialReceiptProtector
{
    public const int CurrentSchemaVersion = 1;

    public static string CreateProof(
        string keyHex,
        string productId,
        string equipmentId,
        DateTimeOffset startedAtUtc,
        DateTimeOffset expiresAtUtc)
    {
        var key = Convert.FromHexString(keyHex);
        // Fields are joined with newlines in a fixed order, with invariant-culture numbers. Times
        // are UTC ticks, so the same instant given with different offsets yields the same proof.
        var material = string.Join("\n",
            CurrentSchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Normalize(productId),
            HardwareFingerprint.Normalize(equipmentId),
            startedAtUtc.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            expiresAtUtc.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));

        using var hmac = new HMACSHA256(key);
        // The 32-byte MAC is returned as 64 uppercase hex characters.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(material)));
    }

    public static bool VerifyProof(
        string keyHex,
        string productId,
        string equipmentId,
        DateTimeOffset startedAtUtc,
        DateTimeOffset expiresAtUtc,
        string proofHex)
    {
        if (string.IsNullOrWhiteSpace(proofHex))
        {
            return false;
        }

        try
        {
            // Hex parsing accepts either case. Malformed hex in the proof or the key yields false,
            // and a proof of the wrong length compares unequal.
            var received = Convert.FromHexString(proofHex.Trim());
            var expected = Convert.FromHexString(CreateProof(keyHex, productId, equipmentId, startedAtUtc, expiresAtUtc));
            return CryptographicOperations.FixedTimeEquals(received, expected);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }
    }

    private static string Normalize(string value)
        => new string((value ?? string.Empty).Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').Select(char.ToUpperInvariant).ToArray());
}
