/*
 * Records a student's enrollment in a school period, grade and section. Estado starts as "Activa",
 * FechaInscripcion as the local date when the object is created, and Pagada as false.
 */
namespace PRIBEREN.Data.Entities;

public class Inscripcion
{
    public int InscripcionId { get; set; }
    public int EstudianteId { get; set; }
    public int PeriodoEscolarId { get; set; }
    public int GradoId { get; set; }
    public int SeccionId { get; set; }
    public string TipoInscripcion { get; set; } = string.Empty;
    public string Estado { get; set; } = "Activa";
    public string? Observacion { get; set; }
    public DateTime FechaInscripcion { get; set; } = DateTime.Today;
    public bool Pagada { get; set; }

    public Estudiante? Estudiante { get; set; }
    public PeriodoEscolar? PeriodoEscolar { get; set; }
    public Grado? Grado { get; set; }
    public Seccion? Seccion { get; set; }
}
