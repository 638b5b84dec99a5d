/*
 * Holds a section of a grade, with an optional classroom name and a seating capacity.
 */
namespace PRIBEREN.Data.Entities;

public class Seccion
{
    public int SeccionId { get; set; }
    public int GradoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Aula { get; set; }
    public int Capacidad { get; set; }
    public bool Activo { get; set; } = true;

    public Grado? Grado { get; set; }
}
