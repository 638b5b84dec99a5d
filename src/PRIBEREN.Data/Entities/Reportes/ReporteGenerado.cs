/*
 * Logs a generated report: its code, name, type, output file path, record count, filter summary
 * and a local-time generation stamp.
 */
namespace PRIBEREN.Data.Entities;

public class ReporteGenerado
{
    public int ReporteGeneradoId { get; set; }
    public int? UsuarioId { get; set; }
    public string CodigoReporte { get; set; } = string.Empty;
    public string NombreReporte { get; set; } = string.Empty;
    public string TipoReporte { get; set; } = string.Empty;
    public string RutaArchivo { get; set; } = string.Empty;
    public int CantidadRegistros { get; set; }
    public string FiltroResumen { get; set; } = string.Empty;
    /// <summary>
    /// Sha256 is nullable, so a report can be logged without a hash.
    /// </summary>
    public string? Sha256 { get; set; }
    public DateTime FechaGeneracion { get; set; } = DateTime.Now;
}
