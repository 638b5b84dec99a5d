using System.Security.Cryptography;
using System.Text;

namespace RENTATRO.Licensing.Core;

public static class HardwareFingerprint
{
    /// <summary>
    /// Only letters, digits, '-' and '_' survive, upper-cased, so spacing or case differences hash
    /// to the same fingerprint.
    /// </summary>
    public static string Normalize(string value)
        => new string((value ?? string.Empty).Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Con <paramref name="isToken"/> el valor ya es el token Base64Url embebido en la licencia;
    /// sin él es el identificador del equipo y se obtiene su huella SHA-256.
    /// </summary>
    public static byte[] CreateTokenBytes(string value, bool isToken)
        => isToken
            ? Base64Url.Decode(value)
            : SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(value)));
}
