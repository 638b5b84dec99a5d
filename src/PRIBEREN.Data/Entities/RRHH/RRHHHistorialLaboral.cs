/*
 * Records a job movement of an employee with its type, date, origin and destination as free text,
 * and a note. FechaRegistro takes local time at construction.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_HistorialLaboral (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHHistorialLaboral
{
    public int HistorialId { get; set; }
    public int EmpleadoId { get; set; }
    public string TipoMovimiento { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Origen { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
