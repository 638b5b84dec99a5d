/*
 * Records an evaluation of an employee in an area, with an integer score, a result text and a
 * note. FechaRegistro takes local time at construction.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_EvaluacionesControl (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHEvaluacionControl
{
    public int EvaluacionControlId { get; set; }
    public int EmpleadoId { get; set; }
    public string Area { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public int Puntuacion { get; set; }
    public string Resultado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
