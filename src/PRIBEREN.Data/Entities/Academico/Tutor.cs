/*
 * Holds a guardian's name, contact data and kind. Students are linked through the EstudianteTutor
 * collection, which starts as an empty list, so callers can add to it without a null check.
 */
namespace PRIBEREN.Data.Entities;

public class Tutor
{
    public int TutorId { get; set; }
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string? Cedula { get; set; }
    public string? Telefono { get; set; }
    public string? Correo { get; set; }
    public string? Direccion { get; set; }
    public string TipoTutor { get; set; } = string.Empty;
    public bool Activo { get; set; } = true;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;

    public ICollection<EstudianteTutor> EstudianteTutores { get; set; } = new List<EstudianteTutor>();
}
