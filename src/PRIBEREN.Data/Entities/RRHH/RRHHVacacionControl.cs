/*
 * Records a vacation span for an employee with start and end dates, a state and a note.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_VacacionesControl (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHVacacionControl
{
    public int VacacionControlId { get; set; }
    public int EmpleadoId { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// FechaRegistro uses DateTime.Today, so it keeps only the date, while the other RRHH rows take
    /// the full local time.
    /// </summary>
    public DateTime FechaRegistro { get; set; } = DateTime.Today;
    public string Observacion { get; set; } = string.Empty;
}
