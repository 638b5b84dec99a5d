/*
 * Holds a student's identity, contact data and status, with tutor links and enrollments as
 * collections.
 */
namespace PRIBEREN.Data.Entities;

public class Estudiante
{
    public int EstudianteId { get; set; }
    public string CodigoEstudiante { get; set; } = string.Empty;
    public string Matricula { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string? Sexo { get; set; }
    public string? Telefono { get; set; }
    public string? Correo { get; set; }
    public string? Direccion { get; set; }
    public string? CursoActual { get; set; }
    public string Estado { get; set; } = "Activo";
    public bool Activo { get; set; } = true;
    public DateTime FechaIngreso { get; set; } = DateTime.Today;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;

    /// <summary>
    /// Both collections start as empty lists, so code can add to them without a null check. EF
    /// fills them only when they are loaded.
    /// </summary>
    public ICollection<EstudianteTutor> EstudianteTutores { get; set; } = new List<EstudianteTutor>();
    public ICollection<Inscripcion> Inscripciones { get; set; } = new List<Inscripcion>();
}
