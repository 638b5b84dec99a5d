/*
 * Stores one day's attendance for an employee, with a state, an optional note, and entry and exit
 * times as nullable TimeSpan values.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_Asistencias (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHAsistencia
{
    public int AsistenciaId { get; set; }
    public int EmpleadoId { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Either time may be null, for example when only the entry was recorded.
    /// </summary>
    public TimeSpan? HoraEntrada { get; set; }
    public TimeSpan? HoraSalida { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string? Observacion { get; set; }
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
