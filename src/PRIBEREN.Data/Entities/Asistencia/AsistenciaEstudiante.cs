/*
 * Stores one attendance mark for a student in a course on one date. Estado has no default and
 * starts empty, so callers must set it.
 */
namespace PRIBEREN.Data.Entities;

public class AsistenciaEstudiante
{
    public int AsistenciaEstudianteId { get; set; }
    public int EstudianteId { get; set; }
    public int CursoId { get; set; }
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string? Observacion { get; set; }
    public DateTime FechaRegistro { get; set; } = DateTime.Now;

    public Estudiante? Estudiante { get; set; }
    public Curso? Curso { get; set; }
}
