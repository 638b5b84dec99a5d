/*
 * Converts between a LicensePayload and the compact short serial. The serial is a fixed 19-byte
 * payload plus a 10-byte tag, written as a Base32 body in groups after product and type prefixes.
 * Serialize and Deserialize handle the byte layout, Join and Split the payload and tag, and Format
 * and ExtractBody the text form. The lookup tables map product and type codes to bytes and to
 * prefixes. Only the expiry date is stored; the issue date, key id and customer id are rebuilt on
 * decode.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RENTATRO.Licensing.Core;

internal static class ShortLicenseCodec
{
    /// <summary>
    /// Byte 0 of every payload; Deserialize rejects any other value.
    /// </summary>
    public const byte CurrentVersion = 5;
    /// <summary>
    /// Layout: version, product, type, a 2-byte expiry day count, an 8-byte hardware token, a
    /// 4-byte license id and a 2-byte nonce, 19 bytes in all.
    /// </summary>
    public const int PayloadLength = 19;
    public const int TagLength = 10;
    /// <summary>
    /// 29 bytes in total.
    /// </summary>
    public const int TotalLength = PayloadLength + TagLength;

    /// <summary>
    /// Day zero for the stored expiry. The count is a ushort, so the expiry must fall within 65535
    /// days after it.
    /// </summary>
    private static readonly DateTimeOffset Epoch = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static byte[] Serialize(LicensePayload payload)
    {
        var data = new byte[PayloadLength];
        data[0] = CurrentVersion;
        data[1] = EncodeProduct(payload.ProductId);
        data[2] = EncodeLicenseType(payload.LicenseType);
        // Big-endian day count; an expiry ten days after the epoch is stored as 00 0A.
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(3, 2), ToEpochDays(payload.ExpiresAtUtc));

        HardwareFingerprint.CreateTokenBytes(payload.HardwareToken, true).AsSpan(0, 8).CopyTo(data.AsSpan(5, 8));
        // The license id must decode from hex to at least 4 bytes and the nonce to at least 2.
        // Extra bytes are dropped, and shorter input throws.
        Convert.FromHexString(payload.LicenseId).AsSpan(0, 4).CopyTo(data.AsSpan(13, 4));
        Convert.FromHexString(payload.Nonce).AsSpan(0, 2).CopyTo(data.AsSpan(17, 2));
        return data;
    }

    public static LicensePayload Deserialize(ReadOnlySpan<byte> data)
    {
        if (data.Length != PayloadLength || data[0] != CurrentVersion)
        {
            throw new FormatException("La licencia no tiene una versión compatible.");
        }

        var product = DecodeProduct(data[1]);
        var type = DecodeLicenseType(data[2]);
        // The expiry comes back at midnight UTC of the stored day, so any time of day passed to
        // Serialize is lost.
        var expires = Epoch.AddDays(BinaryPrimitives.ReadUInt16BigEndian(data.Slice(3, 2)));
        var hardware = Base64Url.Encode(data.Slice(5, 8));
        var licenseId = Convert.ToHexString(data.Slice(13, 4));
        var nonce = Convert.ToHexString(data.Slice(17, 2));
        var duration = DurationDays(type, expires);
        // The issue date is derived, not stored. A PRO1Y license stored as day 400 gets day 35 as
        // its issue and not-before date.
        var issued = expires.AddDays(-duration);

        // Every decoded payload gets the same fixed key id and customer id.
        return new LicensePayload(
            SchemaVersion: CurrentVersion,
            KeyId: "JB-SHORT-2026-01",
            LicenseId: licenseId,
            ProductId: product,
            CustomerId: "ENTERPRISE",
            LicenseType: type,
            IssuedAtUtc: issued,
            NotBeforeUtc: issued,
            ExpiresAtUtc: expires,
            HardwareToken: hardware,
            Nonce: nonce);
    }

    public static byte[] Join(byte[] payload, byte[] tag)
    {
        if (payload.Length != PayloadLength || tag.Length != TagLength)
        {
            throw new ArgumentException("Tamaño de licencia inválido.");
        }

        var result = new byte[TotalLength];
        Buffer.BlockCopy(payload, 0, result, 0, payload.Length);
        Buffer.BlockCopy(tag, 0, result, payload.Length, tag.Length);
        return result;
    }

    public static void Split(byte[] data, out byte[] payload, out byte[] tag)
    {
        if (data.Length != TotalLength)
        {
            throw new FormatException("La licencia está incompleta o tiene una longitud incorrecta.");
        }

        payload = data.AsSpan(0, PayloadLength).ToArray();
        tag = data.AsSpan(PayloadLength, TagLength).ToArray();
    }

    public static string Format(string product, string type, string body)
    {
        // The body is cut into groups of five, and the last group may be shorter. A 12-character
        // body gives 3 groups of 5, 5 and 2, joined by hyphens after the two prefixes.
        return ProductPrefix(product) + "-" + TypePrefix(type) + "-" + string.Join("-", Enumerable.Range(0, (body.Length + 4) / 5)
            .Select(i => body.Substring(i * 5, Math.Min(5, body.Length - i * 5))));
    }

    public static string ExtractBody(string serial, out string productPrefix, out string typePrefix)
    {
        // Whitespace is removed everywhere and the text is uppercased before splitting, so spaced
        // or lowercase input still parses.
        var clean = new string((serial ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray())
            .ToUpperInvariant();
        var parts = clean.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // At least four parts are needed: two prefixes and a body of two or more groups.
        if (parts.Length < 4)
        {
            throw new FormatException("Formato de licencia no válido.");
        }

        productPrefix = parts[0];
        typePrefix = parts[1];
        // The remaining groups are concatenated, so the positions of hyphens inside the body don't
        // matter.
        return CrockfordBase32.Normalize(string.Concat(parts.Skip(2)));
    }

    public static string ProductPrefix(string product) => Normalize(product) switch
    {
        "TRINY" => "TRN",
        "PRIBEREN" => "EDU",
        "UNIV-CREDIT" => "UNC",
        "SIVACOR" => "SIV",
        "REVALTO" => "REV",
        _ => throw new ArgumentException("Producto no registrado.")
    };

    public static string ProductFromPrefix(string prefix) => prefix switch
    {
        "TRN" => "TRINY",
        "EDU" => "PRIBEREN",
        "UNC" => "UNIV-CREDIT",
        "SIV" => "SIVACOR",
        "REV" => "REVALTO",
        _ => throw new FormatException("Prefijo de producto desconocido.")
    };

    public static string TypePrefix(string type) => Normalize(type) switch
    {
        "DEMO7" => "D7",
        "TRIAL10" => "T10",
        "PRO1Y" => "P1",
        "PRO2Y" => "P2",
        "CUSTOM" => "C",
        _ => throw new ArgumentException("Tipo de licencia no registrado.")
    };

    public static string TypeFromPrefix(string prefix) => prefix switch
    {
        "D7" => "DEMO7",
        "T10" => "TRIAL10",
        "P1" => "PRO1Y",
        "P2" => "PRO2Y",
        "C" => "CUSTOM",
        _ => throw new FormatException("Prefijo de licencia desconocido.")
    };

    private static ushort ToEpochDays(DateTimeOffset value)
    {
        // The time of day is discarded; only the UTC calendar day counts.
        var days = (int)Math.Floor((value.ToUniversalTime().Date - Epoch.Date).TotalDays);
        if (days < 0 || days > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        return (ushort)days;
    }

    /// <summary>
    /// CUSTOM and any other type fall back to one day. The expires argument is not used.
    /// </summary>
    private static int DurationDays(string type, DateTimeOffset expires) => type switch
    {
        "DEMO7" => 7,
        "TRIAL10" => 10,
        "PRO1Y" => 365,
        "PRO2Y" => 730,
        _ => 1
    };

    /// <summary>
    /// These byte codes must stay in step with DecodeProduct, and the type codes with
    /// DecodeLicenseType, because existing serials depend on them.
    /// </summary>
    internal static byte EncodeProduct(string value) => Normalize(value) switch
    {
        "TRINY" => 1,
        "PRIBEREN" => 2,
        "UNIV-CREDIT" => 3,
        "SIVACOR" => 4,
        "REVALTO" => 5,
        _ => throw new ArgumentException("Producto no registrado.")
    };

    internal static string DecodeProduct(byte value) => value switch
    {
        1 => "TRINY",
        2 => "PRIBEREN",
        3 => "UNIV-CREDIT",
        4 => "SIVACOR",
        5 => "REVALTO",
        _ => throw new FormatException("Producto desconocido.")
    };

    internal static byte EncodeLicenseType(string value) => Normalize(value) switch
    {
        "DEMO7" => 1,
        "TRIAL10" => 2,
        "PRO1Y" => 3,
        "PRO2Y" => 4,
        "CUSTOM" => 5,
        _ => throw new ArgumentException("Tipo de licencia no registrado.")
    };

    internal static string DecodeLicenseType(byte value) => value switch
    {
        1 => "DEMO7",
        2 => "TRIAL10",
        3 => "PRO1Y",
        4 => "PRO2Y",
        5 => "CUSTOM",
        _ => throw new FormatException("Tipo de licencia desconocido.")
    };

    /// <summary>
    /// Keeps letters, digits and '-' only, uppercased; underscores are dropped.
    /// </summary>
    private static string Normalize(string value)
        => new string((value ?? string.Empty).Trim().Where(c => char.IsLetterOrDigit(c) || c == '-').Select(char.ToUpperInvariant).ToArray());
}
