/*
 * Records a sanction for an employee, keeping the fault type and the sanction type as separate
 * texts, with a date, state and note. FechaRegistro takes local time.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_SancionesControl (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHSancionControl
{
    public int SancionControlId { get; set; }
    public int EmpleadoId { get; set; }
    public string TipoFalta { get; set; } = string.Empty;
    public string TipoSancion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
