/*
 * Records a training activity for an employee with a name, kind, whole hours, date and state. Text
 * fields start empty, and FechaRegistro takes local time at construction.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_CapacitacionesDesarrollo (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHCapacitacionDesarrollo
{
    public int CapacitacionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public int Horas { get; set; }
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
