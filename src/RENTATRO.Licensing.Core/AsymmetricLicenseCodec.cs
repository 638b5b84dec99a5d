/*
 * Recognises, splits and decodes version 6 serials. LooksLikeV6 decodes the Crockford body and
 * tests its version byte. Split peels the trailing 64-byte signature off the decoded bytes.
 * Deserialize reads the remaining payload into a LicensePayload. Nothing here checks the signature
 * itself.
 */
using System.Buffers.Binary;
using System.Text;

namespace RENTATRO.Licensing.Core;

/// <summary>
/// Serial V6 firmado con ECDSA P-256: mismos prefijos que el serial corto; el cuerpo lleva
/// versión, producto, tipo, emisión y vencimiento (días), huella (8), licencia (4), nonce (2),
/// la clave pública usada (longitud + ASCII) y al final la firma IEEE P1363 de 64 bytes.
/// </summary>
internal static class AsymmetricLicenseCodec
{
    public const byte CurrentVersion = 6;
    public const int SignatureLength = 64;
    /// <summary>
    /// These are the bytes before the key-id text: version, product, type, two day counts, token
    /// (8), license id (4), nonce (2), and the key-id length byte at index 21.
    /// </summary>
    private const int FixedLength = 21;

    private static readonly DateTimeOffset Epoch = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static bool LooksLikeV6(string serial)
    {
        try
        {
            var data = CrockfordBase32.Decode(ExtractBody(serial, out _, out _));
            return data.Length > ShortLicenseCodec.TotalLength && data[0] == CurrentVersion;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string ExtractBody(string serial, out string productPrefix, out string typePrefix)
        => ShortLicenseCodec.ExtractBody(serial, out productPrefix, out typePrefix);

    public static void Split(byte[] data, out byte[] payload, out byte[] signature)
    {
        // At least one byte must follow the fixed part plus the signature, so the payload handed
        // to Deserialize is always longer than 21 bytes.
        if (data.Length <= FixedLength + SignatureLength)
        {
            throw new FormatException("La licencia está incompleta o tiene una longitud incorrecta.");
        }

        payload = data.AsSpan(0, data.Length - SignatureLength).ToArray();
        signature = data.AsSpan(data.Length - SignatureLength).ToArray();
    }

    public static LicensePayload Deserialize(ReadOnlySpan<byte> data)
    {
        // The length byte at index 21 must account for every remaining byte. A two-character key
        // id therefore needs exactly 24 bytes.
        if (data.Length <= FixedLength || data[0] != CurrentVersion || data.Length != FixedLength + 1 + data[FixedLength])
        {
            throw new FormatException("La licencia no tiene una versión compatible.");
        }

        // The day counts are big-endian and run from Epoch, so 256 (0x0100) gives Epoch plus 256
        // days. The same issue date also fills NotBeforeUtc.
        var issued = Epoch.AddDays(BinaryPrimitives.ReadUInt16BigEndian(data.Slice(3, 2)));
        return new LicensePayload(
            SchemaVersion: CurrentVersion,
            KeyId: Encoding.ASCII.GetString(data.Slice(FixedLength + 1)),
            LicenseId: Convert.ToHexString(data.Slice(15, 4)),
            ProductId: ShortLicenseCodec.DecodeProduct(data[1]),
            CustomerId: "ENTERPRISE",
            LicenseType: ShortLicenseCodec.DecodeLicenseType(data[2]),
            IssuedAtUtc: issued,
            NotBeforeUtc: issued,
            ExpiresAtUtc: Epoch.AddDays(BinaryPrimitives.ReadUInt16BigEndian(data.Slice(5, 2))),
            HardwareToken: Base64Url.Encode(data.Slice(7, 8)),
            Nonce: Convert.ToHexString(data.Slice(19, 2)));
    }
}
