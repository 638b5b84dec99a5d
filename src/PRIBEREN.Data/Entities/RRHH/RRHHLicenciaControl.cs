/*
 * Records a leave for an employee with its type, start and end dates, state and note. Neither date
 * has a default, and FechaRegistro takes local time.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_LicenciasControl (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHLicenciaControl
{
    public int LicenciaControlId { get; set; }
    public int EmpleadoId { get; set; }
    public string TipoLicencia { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
    public string Observacion { get; set; } = string.Empty;
}
