/*
 * Resolves the 64-hex-digit HMAC key for a product code. One code maps to a built-in constant, and
 * any other code must get its key from an environment variable named after the code. Get throws
 * InvalidOperationException for a missing or malformed key. TryGet turns that into false plus the
 * message, and GetOfficial looks only at the built-in constant.
 */
namespace RENTATRO.Licensing.Core;

public static class ProductKeyRegistry
{
    private const string PriberenOfficialKey =
        "<PRIBEREN_LICENSE_HMAC_KEY_HEX>";

    public static bool TryGet(string productId, out string key, out string error)
    {
        try
        {
            key = Get(productId);
            error = string.Empty;
            return true;
        }
        catch (InvalidOperationException ex)
        {
            key = string.Empty;
            error = ex.Message;
            return false;
        }
    }

    public static string Get(string productId)
    {
        var normalized = Normalize(productId);
        // Hyphens become underscores in the variable name, so the code "AB-CD" is read from a
        // variable ending in "_AB_CD".
        var variable = "RENTATRO_LICENSE_KEY_" + normalized.Replace('-', '_');

        // The built-in code returns before any environment lookup, so no variable can override it.
        if (normalized == "PRIBEREN")
        {
            return PriberenOfficialKey;
        }

        var configured = ReadConfiguredKey(variable);
        if (string.IsNullOrEmpty(configured))
        {
            throw new InvalidOperationException(
                $"El producto '{normalized}' no tiene una clave oficial registrada y {variable} no está configurada.");
        }

        if (!IsValidKey(configured))
        {
            throw new InvalidOperationException(
                $"La clave configurada en {variable} no es válida. Debe contener 64 caracteres hexadecimales.");
        }

        // 64 hex digits make 32 bytes. A configured key is returned uppercased, while the built-in
        // constant is returned as stored.
        return configured.ToUpperInvariant();
    }

    public static string GetOfficial(string productId)
    {
        return Normalize(productId) switch
        {
            "PRIBEREN" => PriberenOfficialKey,
            _ => throw new InvalidOperationException("El producto no tiene una clave oficial registrada.")
        };
    }

    private static string ReadConfiguredKey(string variable)
    {
        // The process scope wins. On Windows the user scope and then the machine scope follow, and
        // a scope that denies access is skipped instead of failing the lookup.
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

    private static bool IsValidKey(string key)
        => key.Length == 64 && key.All(Uri.IsHexDigit);

    /// <summary>
    /// Unlike the validator's normalizer, this one drops underscores, so "A_B" becomes "AB".
    /// </summary>
    private static string Normalize(string value)
        => new string((value ?? string.Empty).Trim().Where(c => char.IsLetterOrDigit(c) || c == '-').Select(char.ToUpperInvariant).ToArray());
}
