/*
 * Supplies ECDSA public keys for signed licenses. All recognised product codes share one embedded
 * PEM key under a single current key id. GetConfiguredKeys builds a lookup map for a product, and
 * Get returns the key for a product and key id or throws InvalidOperationException. Unrecognised
 * products get no embedded key and can only get one from an environment variable.
 */
namespace RENTATRO.Licensing.Core;

public static class ProductPublicKeyRegistry
{
    private const string CurrentKeyId = "JB-ECDSA-2026-01";

    private const string UnifiedPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPDXUFiehtl5+OFhX8dR+vJRkm+wR
        aNNlS4ywkGJlJUTOW4qOgv26XzncoinwkJ72BX7schNtYGwdDLTvw8GPDA==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Returns at most one entry. For an unrecognised product with no variable set, the map is
    /// empty, so a validator using it falls back to Get, which throws for that product.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetConfiguredKeys(string productId)
    {
        var normalizedProduct = Normalize(productId);
        // Ordinal comparer: a key id from a license must match exactly, including case; otherwise
        // the lookup falls through to Get.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        // La llave pública debe ser la misma para validar todos los productos firmados con la maestra.
        if (IsSupportedProduct(normalizedProduct))
        {
            result[CurrentKeyId] = UnifiedPublicKeyPem;
        }
        else
        {
            // Solo productos no reconocidos mantienen fallback arbitrario desde el registro para compatibilidad futura.
            AddConfiguredKey(result, normalizedProduct, CurrentKeyId);
        }

        return result;
    }

    public static string GetCurrentKeyId(string productId)
    {
        EnsureSupportedProduct(productId);
        return CurrentKeyId;
    }

    public static string Get(string productId, string keyId)
    {
        EnsureSupportedProduct(productId);
        // Both ids are normalized first, so surrounding spaces and lowercase still match the
        // current id.
        if (!string.Equals(Normalize(keyId), Normalize(CurrentKeyId), StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"La clave publica '{keyId}' no esta registrada para {productId}.");
        }

        return UnifiedPublicKeyPem;
    }

    private static void AddConfiguredKey(Dictionary<string, string> keys, string productId, string keyId)
    {
        // The variable name is a fixed prefix, then the product code, then the key id, with
        // hyphens in each turned into underscores.
        var variable = "RENTATRO_LICENSE_PUBLIC_KEY_" + productId.Replace('-', '_') + "_" + keyId.Replace('-', '_');
        var configured = ReadConfiguredValue(variable);
        // A value that is only whitespace is ignored and adds no entry.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            keys[keyId] = configured;
        }
    }

    /// <summary>
    /// Process scope first, then the user and machine scopes on Windows only. Scopes that deny
    /// access are skipped.
    /// </summary>
    private static string ReadConfiguredValue(string variable)
    {
        var process = (Environment.GetEnvironmentVariable(variable) ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(process))
        {
            return process;
        }

        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        foreach (var target in new[] { EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
        {
            try
            {
                var value = (Environment.GetEnvironmentVariable(variable, target) ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return string.Empty;
    }

    private static string Normalize(string value)
        => new string((value ?? string.Empty).Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').Select(char.ToUpperInvariant).ToArray());

    private static void EnsureSupportedProduct(string productId)
    {
        if (!IsSupportedProduct(Normalize(productId)))
        {
            throw new InvalidOperationException("El producto '" + productId + "' no esta configurado para ECDSA V6.");
        }
    }

    /// <summary>
    /// Expects a code that is already normalized. Five codes are recognised.
    /// </summary>
    private static bool IsSupportedProduct(string normalizedProduct)
        => normalizedProduct is "TRINY" or "PRIBEREN" or "UNIV-CREDIT" or "SIVACOR" or "REVALTO";
}
