/*
 * Checks a serial against an expected product, a hardware id and the current time, and returns a
 * LicenseValidationResult; the expected kinds of failure come back as results instead of
 * exceptions. Validate chooses one of two paths by the shape of the serial. One is a short
 * HMAC-tagged format decoded by ShortLicenseCodec. The other is an ECDSA-signed format decoded by
 * AsymmetricLicenseCodec and checked against public keys. Both paths run in the same order:
 * decode, match the readable prefixes against the decoded payload, check authenticity, then
 * product, hardware and, only in Activation mode, the activation deadline. The HMAC key hex and
 * the public key map are set at construction and shared by every call.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography;

namespace RENTATRO.Licensing.Core;

public sealed class LicenseValidator
{
    /// <summary>
    /// Hex text of the symmetric key. It is decoded on each short-format validation, so bad hex
    /// only shows up there, as the generic failure.
    /// </summary>
    private readonly string _productKeyHex;
    /// <summary>
    /// Public keys by key id, consulted before the registry fallback in ValidateAsymmetric.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _publicKeysByKeyId;

    public LicenseValidator(string productKeyHex)
        : this(productKeyHex, null)
    {
    }

    public LicenseValidator(string productKeyHex, IReadOnlyDictionary<string, string>? publicKeysByKeyId)
    {
        _productKeyHex = productKeyHex;
        // With no map given, the default is the registry's set for one built-in product code,
        // which holds a single entry under the current key id.
        _publicKeysByKeyId = publicKeysByKeyId ?? ProductPublicKeyRegistry.GetConfiguredKeys("PRIBEREN");
    }

    public LicenseValidationResult Validate(
        string serial,
        string expectedProductId,
        string hardwareId,
        DateTimeOffset? nowUtc = null,
        LicenseValidationMode mode = LicenseValidationMode.Activation)
    {
        // This is only a shape test. Anything not recognised as the signed format goes to the
        // short path and fails there if it is not a valid short serial.
        if (AsymmetricLicenseCodec.LooksLikeV6(serial))
        {
            return ValidateAsymmetric(serial, expectedProductId, hardwareId, nowUtc, mode);
        }

        return ValidateShort(serial, expectedProductId, hardwareId, nowUtc, mode);
    }

    private LicenseValidationResult ValidateShort(
        string serial,
        string expectedProductId,
        string hardwareId,
        DateTimeOffset? nowUtc,
        LicenseValidationMode mode)
    {
        try
        {
            // Order matters. ExtractBody splits off the two prefixes and the rest is
            // Base32-decoded. Split enforces the exact total length, and Deserialize rejects a
            // wrong version before any key is used.
            var payload = CrockfordBase32.Decode(ShortLicenseCodec.ExtractBody(serial, out var productPrefix, out var typePrefix));
            ShortLicenseCodec.Split(payload, out var payloadBytes, out var tag);
            var license = ShortLicenseCodec.Deserialize(payloadBytes);

            using var hmac = new HMACSHA256(Convert.FromHexString(_productKeyHex));
            // The tag is the first TagLength (10) bytes of the 32-byte HMAC-SHA256 of the payload
            // bytes alone. FixedTimeEquals compares without stopping early at the first differing
            // byte.
            var expectedTag = hmac.ComputeHash(payloadBytes).AsSpan(0, ShortLicenseCodec.TagLength).ToArray();
            if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
            {
                return LicenseValidationResult.Fail("La licencia no es autentica o fue modificada.");
            }

            // The prefixes are outside the tagged bytes, so they are accepted only when they match
            // the product and type decoded from the tagged payload. An unknown prefix throws
            // FormatException and ends in the generic failure.
            var productFromPrefix = ShortLicenseCodec.ProductFromPrefix(productPrefix);
            var typeFromPrefix = ShortLicenseCodec.TypeFromPrefix(typePrefix);
            if (!string.Equals(productFromPrefix, license.ProductId, StringComparison.Ordinal) ||
                !string.Equals(typeFromPrefix, license.LicenseType, StringComparison.Ordinal))
            {
                return LicenseValidationResult.Fail("La licencia fue alterada o tiene prefijos incorrectos.");
            }

            // The caller's product is normalized the same way, so " abc-1 " is compared as
            // "ABC-1".
            var normalizedProduct = NormalizeCode(expectedProductId);
            if (!string.Equals(license.ProductId, normalizedProduct, StringComparison.Ordinal))
            {
                return LicenseValidationResult.Fail($"Esta licencia pertenece a {license.ProductId}, no a {normalizedProduct}.");
            }

            // Rebuilds the machine token from the given hardware id: the first 8 bytes of the
            // fingerprint, Base64Url-encoded. It is compared as ASCII with the token decoded from
            // the payload, and tokens of different lengths simply compare unequal.
            var expectedHardware = Base64Url.Encode(HardwareFingerprint.CreateTokenBytes(hardwareId, false).AsSpan(0, 8));
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(license.HardwareToken),
                    Encoding.ASCII.GetBytes(expectedHardware)))
            {
                return LicenseValidationResult.Fail("La licencia no pertenece a este equipo.");
            }

            var current = (nowUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
            // Compares UTC calendar dates, so the expiry day itself still passes. With expiry on
            // day D, a current time of D 23:59 UTC is accepted and D+1 00:00 is rejected.
            // InstalledLicense mode skips this check and keeps the embedded date.
            if (mode == LicenseValidationMode.Activation && current.UtcDateTime.Date > license.ExpiresAtUtc.UtcDateTime.Date)
            {
                return LicenseValidationResult.Fail("El plazo para activar este serial vencio. Genere un serial nuevo.");
            }

            return LicenseValidationResult.Ok(license);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return LicenseValidationResult.Fail("La licencia esta incompleta, danada o no es compatible.");
        }
    }

    private LicenseValidationResult ValidateAsymmetric(
        string serial,
        string expectedProductId,
        string hardwareId,
        DateTimeOffset? nowUtc,
        LicenseValidationMode mode)
    {
        try
        {
            var payload = CrockfordBase32.Decode(AsymmetricLicenseCodec.ExtractBody(serial, out var productPrefix, out var typePrefix));
            AsymmetricLicenseCodec.Split(payload, out var payloadBytes, out var signature);
            var license = AsymmetricLicenseCodec.Deserialize(payloadBytes);

            // Same prefix tables as the short format. Here the check runs before the signature, so
            // a relabeled serial fails early.
            var productFromPrefix = ShortLicenseCodec.ProductFromPrefix(productPrefix);
            var typeFromPrefix = ShortLicenseCodec.TypeFromPrefix(typePrefix);
            if (!string.Equals(productFromPrefix, license.ProductId, StringComparison.Ordinal) ||
                !string.Equals(typeFromPrefix, license.LicenseType, StringComparison.Ordinal))
            {
                return LicenseValidationResult.Fail("La licencia ECDSA fue alterada o tiene prefijos incorrectos.");
            }

            // The embedded key id is looked up in the constructor's map first. Otherwise the
            // registry either returns a key or throws InvalidOperationException for an unsupported
            // product or unknown id, which is why that type is caught below.
            var keyText = _publicKeysByKeyId.TryGetValue(license.KeyId, out var configuredKey)
                ? configuredKey
                : ProductPublicKeyRegistry.Get(license.ProductId, license.KeyId);
            if (!VerifyAsymmetricSignature(keyText, payloadBytes, signature))
            {
                return LicenseValidationResult.Fail("La licencia ECDSA no es autentica o fue modificada.");
            }

            var normalizedProduct = NormalizeCode(expectedProductId);
            if (!string.Equals(license.ProductId, normalizedProduct, StringComparison.Ordinal))
            {
                return LicenseValidationResult.Fail($"Esta licencia pertenece a {license.ProductId}, no a {normalizedProduct}.");
            }

            var expectedHardware = Base64Url.Encode(HardwareFingerprint.CreateTokenBytes(hardwareId, false).AsSpan(0, 8));
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(license.HardwareToken),
                    Encoding.ASCII.GetBytes(expectedHardware)))
            {
                return LicenseValidationResult.Fail("La licencia no pertenece a este equipo.");
            }

            var current = (nowUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
            if (mode == LicenseValidationMode.Activation && current.UtcDateTime.Date > license.ExpiresAtUtc.UtcDateTime.Date)
            {
                return LicenseValidationResult.Fail("El plazo para activar este serial vencio. Genere un serial nuevo.");
            }

            return LicenseValidationResult.Ok(license);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException or InvalidOperationException)
        {
            return LicenseValidationResult.Fail("La licencia esta incompleta, danada o no es compatible.");
        }
    }

    private static bool VerifyAsymmetricSignature(string publicKeyPemOrBase64, byte[] payloadBytes, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ImportPublicKey(ecdsa, publicKeyPemOrBase64);
            // The signature must be the raw concatenation of fixed-size r and s fields (IEEE
            // P1363), made over the SHA-256 hash of the payload bytes.
            return ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException)
        {
            return false;
        }
    }

    private static void ImportPublicKey(ECDsa ecdsa, string publicKeyPemOrBase64)
    {
        // Text containing the PEM header is imported as PEM. Anything else is read as Base64 of a
        // DER SubjectPublicKeyInfo. Null becomes empty text and then fails to import.
        var value = (publicKeyPemOrBase64 ?? string.Empty).Trim();
        if (value.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal))
        {
            ecdsa.ImportFromPem(value);
            return;
        }

        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(value), out _);
    }

    /// <summary>
    /// Trims, keeps letters, digits, '-' and '_', and uppercases invariantly, so "my_prod 2"
    /// becomes "MY_PROD2".
    /// </summary>
    private static string NormalizeCode(string value)
        => new string((value ?? string.Empty).Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').Select(char.ToUpperInvariant).ToArray());
}
