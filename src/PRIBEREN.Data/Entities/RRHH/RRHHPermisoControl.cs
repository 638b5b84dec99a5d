/*
 * Records a permission for an employee on one date, with type, state and reason. Its hours are a
 * decimal, so part hours such as 1.5 fit.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_PermisosControl (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHPermisoControl
{
    public int PermisoControlId { get; set; }
    public int EmpleadoId { get; set; }
    public string TipoPermiso { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Horas { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
