using System.Globalization;

namespace PRIBEREN.Services;

/// <summary>
/// Representa la información pública de una licencia para mostrar en la interfaz.
/// </summary>
/// <remarks>
/// Se utiliza para enviar datos seguros de la licencia desde la capa de servicios
/// hacia pantallas o controles visuales usando la convención PascalCase.
/// </remarks>
public sealed class LicenciaSistemaDto
{
    public int LicenciaId { get; set; }

    public string TipoLicencia { get; set; } = string.Empty;

    public string Serial { get; set; } = string.Empty;

    /// <summary>
    /// Firma digital asociada a la licencia.
    /// </summary>
    /// <remarks>
    /// Permite verificar la autenticidad y evitar licencias reutilizadas.
    /// </remarks>
    public string FirmaDigital { get; set; } = string.Empty;

    public string Estado { get; set; } = string.Empty;

    public string EquipoId { get; set; } = string.Empty;

    public string UsuarioActivacion { get; set; } = string.Empty;

    public string UsuarioCreacion { get; set; } = string.Empty;

    public string Observacion { get; set; } = string.Empty;

    public string SerialHash { get; set; } = string.Empty;

    public string LicenseKeyId { get; set; } = string.Empty;

    public DateTime? FechaActivacion { get; set; }

    public DateTime FechaExpiracion { get; set; }

    public DateTime FechaCreacion { get; set; }

    public string FechaCreacionTexto => FormatDate(FechaCreacion);

    public string FechaExpiracionTexto => FormatDate(FechaExpiracion);

    /// <summary>
    /// "Pendiente" is shown while no activation date is set.
    /// </summary>
    public string FechaActivacionTexto => FechaActivacion.HasValue
        ? FormatDate(FechaActivacion.Value)
        : "Pendiente";

    /// <summary>
    /// ToLocalTime treats values of Kind Unspecified as UTC and leaves Local values unchanged. The
    /// "/" and ":" in the pattern are replaced by the current culture's date and time separators.
    /// </summary>
    private static string FormatDate(DateTime value)
        => value.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
}
