/*
 * Runs the short licence serial through a full round trip. A local helper builds the payload,
 * signs it with HMAC-SHA256 under a random hex key and encodes it the way an issuer would.
 * LicenseValidator then decodes it and checks it against the product, machine and time. Other
 * tests flip one character, use the registered product key instead, and check the trial proof.
 */
using System.Security.Cryptography;
using RENTATRO.Licensing.Core;
using Xunit;

namespace PRIBEREN.Tests.Licensing;

public sealed class LicensingCoreTests
{
    private const string Producto = "PRIBEREN";
    private const string Equipo = "EQ-PRUEBA-01";
    /// <summary>
    /// A new random 32-byte key is made on each run, so a serial validates only when the validator
    /// gets this same hex string.
    /// </summary>
    private static readonly string ClaveDePrueba = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private static readonly DateTimeOffset Ahora = DateTimeOffset.UtcNow;

    private static string EmitirSerial()
    {
        // The payload binds the product, the licence type and the first 8 bytes of the machine
        // token for Equipo, and it expires 30 days after Ahora.
        var payload = ShortLicenseCodec.Serialize(new LicensePayload(
            ShortLicenseCodec.CurrentVersion, "JB-SHORT-2026-01", "0A1B2C3D", Producto, "ENTERPRISE", "PRO1Y",
            Ahora, Ahora, Ahora.AddDays(30),
            Base64Url.Encode(HardwareFingerprint.CreateTokenBytes(Equipo, false).AsSpan(0, 8)), "BEEF"));
        using var hmac = new HMACSHA256(Convert.FromHexString(ClaveDePrueba));
        // Only the first TagLength bytes of the MAC go into the serial, appended after the payload
        // before Base32 encoding.
        var tag = hmac.ComputeHash(payload).AsSpan(0, ShortLicenseCodec.TagLength).ToArray();
        return ShortLicenseCodec.Format(Producto, "PRO1Y", CrockfordBase32.Encode(ShortLicenseCodec.Join(payload, tag)));
    }

    [Fact]
    public void SerialCortoEmitidoSeDecodificaYValida()
    {
        var result = new LicenseValidator(ClaveDePrueba).Validate(EmitirSerial(), Producto, Equipo, Ahora);

        Assert.True(result.IsValid, result.Message);
        // The expiry comes back at whole-day precision: Ahora plus 30 days is expected truncated
        // to its UTC date.
        Assert.Equal(("PRIBEREN", "PRO1Y", "0A1B2C3D", Ahora.UtcDateTime.Date.AddDays(30)),
            (result.Payload!.ProductId, result.Payload.LicenseType, result.Payload.LicenseId, result.Payload.ExpiresAtUtc.UtcDateTime));
    }

    [Fact]
    public void SerialAlteradoSeRechaza()
    {
        var serial = EmitirSerial().ToCharArray();
        serial[33] = serial[33] == '7' ? '8' : '7'; // un carácter del LicenseId

        var result = new LicenseValidator(ClaveDePrueba).Validate(new string(serial), Producto, Equipo, Ahora);

        Assert.False(result.IsValid);
        Assert.Equal("La licencia no es autentica o fue modificada.", result.Message);
    }

    [Fact]
    public void ClaveOficialDeMarcadorRechazaElSerial()
    {
        // The registered key for the product is not the random test key, so the tag check has to
        // fail.
        var result = new LicenseValidator(ProductKeyRegistry.GetOfficial(Producto)).Validate(EmitirSerial(), Producto, Equipo, Ahora);

        Assert.False(result.IsValid);
    }

    [Fact]
    public void ConstanciaDePruebaSeVerificaYAlteradaSeRechaza()
    {
        var fin = Ahora.AddDays(15);
        var proof = TrialReceiptProtector.CreateProof(ClaveDePrueba, Producto, Equipo, Ahora, fin);

        Assert.True(TrialReceiptProtector.VerifyProof(ClaveDePrueba, Producto, Equipo, Ahora, fin, proof));
        // Moving the end date by 30 days changes the proof input, so the same proof no longer
        // verifies.
        Assert.False(TrialReceiptProtector.VerifyProof(ClaveDePrueba, Producto, Equipo, Ahora, fin.AddDays(30), proof));
    }
}
