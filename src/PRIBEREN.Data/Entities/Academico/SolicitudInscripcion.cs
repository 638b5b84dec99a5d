/*
 * Records a student's enrollment request for a school period, with a request type, a state and an
 * optional note.
 */
namespace PRIBEREN.Data.Entities;

public class SolicitudInscripcion
{
    public int SolicitudInscripcionId { get; set; }
    public int EstudianteId { get; set; }
    public int PeriodoEscolarId { get; set; }
    /// <summary>
    /// FechaSolicitud defaults to the local date at midnight, while FechaCreacion takes the full
    /// local time, both when the object is built.
    /// </summary>
    public DateTime FechaSolicitud { get; set; } = DateTime.Today;
    /// <summary>
    /// New requests start as "Nuevo Ingreso" and "Pendiente" unless the caller sets other text.
    /// </summary>
    public string TipoSolicitud { get; set; } = "Nuevo Ingreso";
    public string Estado { get; set; } = "Pendiente";
    public string? Observacion { get; set; }
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime? FechaActualizacion { get; set; }

    public Estudiante? Estudiante { get; set; }
    public PeriodoEscolar? PeriodoEscolar { get; set; }
}
