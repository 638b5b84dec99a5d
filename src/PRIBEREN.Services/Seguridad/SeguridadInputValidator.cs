/*
 * Validates and normalizes user-supplied security fields, and throws ArgumentException or
 * ArgumentOutOfRangeException with a Spanish message when it rejects input. Text is trimmed before
 * any length check, and optional text turns null into an empty string. The status methods return
 * the canonical spelling from a fixed list, so stored values keep one casing. The email and status
 * checks build on the general required and optional normalizers.
 */
using System.Net.Mail;

namespace PRIBEREN.Services.Seguridad;

public static class SeguridadInputValidator
{
    private static readonly string[] EstadosUsuarioPermitidos = ["Activo", "Inactivo", "Bloqueado"];
    private static readonly string[] EstadosBasicosPermitidos = ["Activo", "Inactivo"];

    /// <summary>
    /// Zero and negative ids are rejected; the id comes back unchanged, so the call can be used
    /// inline.
    /// </summary>
    public static int ValidateId(int id, string fieldName)
    {
        if (id <= 0)
        {
            throw new ArgumentOutOfRangeException(fieldName, $"El campo {fieldName} debe ser mayor que cero.");
        }

        return id;
    }

    /// <summary>
    /// Null becomes empty and is trimmed first, so "   " counts as missing and the length limit
    /// applies to the trimmed text.
    /// </summary>
    public static string NormalizeRequired(string? value, string fieldName, int maxLength)
    {
        var normalized = (value ?? string.Empty).Trim();

        if (normalized.Length == 0)
        {
            throw new ArgumentException($"El campo {fieldName} es obligatorio.", fieldName);
        }

        if (normalized.Length > maxLength)
        {
            throw new ArgumentException($"El campo {fieldName} no puede exceder {maxLength} caracteres.", fieldName);
        }

        return normalized;
    }

    public static string NormalizeOptional(string? value, string fieldName, int maxLength)
    {
        var normalized = (value ?? string.Empty).Trim();

        if (normalized.Length > maxLength)
        {
            throw new ArgumentException($"El campo {fieldName} no puede exceder {maxLength} caracteres.", fieldName);
        }

        return normalized;
    }

    public static string NormalizeEmail(string? value)
    {
        var normalized = NormalizeOptional(value, "correo", 256);
        if (normalized.Length == 0)
        {
            return normalized;
        }

        try
        {
            var address = new MailAddress(normalized);
            // MailAddress also accepts forms such as a display name followed by the address in
            // angle brackets; comparing its Address to the whole input rejects anything beyond a
            // bare address.
            if (!address.Address.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("El correo no tiene un formato valido.", nameof(value));
            }
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("El correo no tiene un formato valido.", nameof(value), ex);
        }

        return normalized;
    }

    public static string NormalizeEstadoUsuario(string? value)
    {
        var normalized = NormalizeRequired(value, "estado", 20);
        if (!EstadosUsuarioPermitidos.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException("El estado del usuario debe ser Activo, Inactivo o Bloqueado.", nameof(value));
        }

        // Returns the list entry rather than the input, so "bloqueado" is stored as "Bloqueado".
        return EstadosUsuarioPermitidos.First(x => x.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    public static string NormalizeEstadoBasico(string? value)
    {
        var normalized = NormalizeRequired(value, "estado", 20);
        if (!EstadosBasicosPermitidos.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException("El estado debe ser Activo o Inactivo.", nameof(value));
        }

        return EstadosBasicosPermitidos.First(x => x.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }
}
