using System.Globalization;

namespace PRIBEREN.Services;

/// <summary>
/// Reglas compartidas de consultas/reportes para PDF, pantalla y CSV.
/// </summary>
public static class ReportQueryRules
{
    /// <summary>
    /// Máxima cantidad de filas que un reporte puede retornar.
    /// </summary>
    public const int MaxRows = 50000;
    /// <summary>
    /// Membership is case-insensitive, but NormalizeFormat upper-cases the value first, so a stored
    /// format is always one of these three upper-case spellings.
    /// </summary>
    private static readonly HashSet<string> AllowedFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "PDF",
        "CSV",
        "IMPRESION"
    };

    /// <summary>
    /// Normaliza un rango de fechas a un límite superior exclusivo seguro.
    /// </summary>
    /// <param name="desde">Fecha desde opcional.</param>
    /// <param name="hasta">Fecha hasta opcional.</param>
    /// <returns>Rango normalizado con límite exclusivo.</returns>
    public static ReporteRangoFechas NormalizeRange(DateTime? desde, DateTime? hasta)
    {
        // The time of day is dropped so both ends compare as whole days; a null end stays null and
        // means that side is open.
        DateTime? normalizedDesde = desde?.Date;
        DateTime? normalizedHasta = hasta?.Date;

        // This check runs only when both ends are present. Equal dates pass and give a single-day
        // range.
        if (normalizedDesde.HasValue && normalizedHasta.HasValue && normalizedDesde.Value > normalizedHasta.Value)
        {
            throw new ArgumentException("La fecha inicial no puede ser posterior a la fecha final.", nameof(desde));
        }

        // The upper bound becomes midnight of the next day, so a query using "< HastaExclusive"
        // covers all of the last day. For example, hasta at 14:30 on day D becomes 00:00 on day
        // D+1. AddDays throws if hasta falls on the last representable day.
        DateTime? exclusiveUpper = normalizedHasta?.AddDays(1);

        return new ReporteRangoFechas(normalizedDesde, normalizedHasta, exclusiveUpper);
    }

    /// <summary>
    /// Normaliza un código de reporte para que sea trazable y sin espacios.
    /// </summary>
    /// <param name="code">Código recibido desde la UI.</param>
    /// <returns>Código normalizado.</returns>
    public static string NormalizeReportCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("Debe seleccionar un reporte.", nameof(code));
        }

        // Trimming happens before the length check, so surrounding spaces do not count toward the
        // 20-character limit.
        string normalized = code.Trim().ToUpperInvariant();

        if (normalized.Length > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(code), "El código de reporte excede la longitud permitida.");
        }

        return normalized;
    }

    /// <summary>
    /// Normaliza y valida el formato del reporte solicitado.
    /// </summary>
    /// <param name="format">Formato solicitado.</param>
    /// <returns>Formato normalizado.</returns>
    public static string NormalizeFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            throw new ArgumentException("Debe indicar el formato del reporte.", nameof(format));
        }

        string normalized = format.Trim().ToUpperInvariant();

        if (!AllowedFormats.Contains(normalized))
        {
            throw new ArgumentException("El formato indicado no está permitido.", nameof(format));
        }

        return normalized;
    }

    /// <summary>
    /// Garantiza que un reporte no supere el límite técnico permitido.
    /// </summary>
    /// <param name="count">Cantidad de filas calculada.</param>
    public static void EnsureRowLimit(int count)
    {
        // A negative count is rejected as an argument error. Exactly MaxRows rows is still
        // allowed.
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        if (count > MaxRows)
        {
            throw new InvalidOperationException($"El reporte supera el límite de {MaxRows:N0} registros. Aplique un rango de fechas más específico.");
        }
    }

    /// <summary>
    /// Construye una descripción legible del rango aplicado al reporte.
    /// </summary>
    /// <param name="range">Rango a describir.</param>
    /// <returns>Texto de resumen.</returns>
    public static string BuildFilterSummary(ReporteRangoFechas range)
    {
        if (range.Desde is null && range.Hasta is null)
        {
            return "Sin filtro de fecha";
        }

        // The "/" in this custom format is replaced by the current culture's date separator, so
        // the text can vary by culture. A missing end is shown as "Inicio" or "Hoy" instead.
        string desde = range.Desde?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? "Inicio";
        string hasta = range.Hasta?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? "Hoy";

        return $"Desde {desde} hasta {hasta}";
    }
}

/// <summary>
/// Rango normalizado para consultas datetime2 compatibles con SQL Server.
/// </summary>
public sealed record ReporteRangoFechas(
    DateTime? Desde,
    DateTime? Hasta,
    DateTime? HastaExclusive);
