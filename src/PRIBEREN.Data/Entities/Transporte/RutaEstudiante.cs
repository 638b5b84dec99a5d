/*
 * Assigns a student to a route with optional pickup address; Ruta and Estudiante use null! and
 * stay null until assigned.
 */
namespace PRIBEREN.Data.Entities;

public class RutaEstudiante
{
    public int RutaEstudianteId { get; set; }
    public int RutaId { get; set; }
    public int EstudianteId { get; set; }
    public string? DireccionRecogida { get; set; }
    public bool Activo { get; set; } = true;

    public Ruta Ruta { get; set; } = null!;
    public Estudiante Estudiante { get; set; } = null!;
}
