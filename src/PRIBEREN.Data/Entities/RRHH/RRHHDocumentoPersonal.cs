/*
 * Records a personal document of an employee with a type, name, issue date, state and note.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_DocumentosPersonal (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHDocumentoPersonal
{
    public int DocumentoId { get; set; }
    public int EmpleadoId { get; set; }
    public string TipoDocumento { get; set; } = string.Empty;
    public string NombreDocumento { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; }
    /// <summary>
    /// FechaVencimiento is nullable, so a document can have no expiry. FechaEmision has no default.
    /// </summary>
    public DateTime? FechaVencimiento { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
