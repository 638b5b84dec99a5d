/*
 * Holds a subject with a code, a name, an optional description and an active flag that starts
 * true.
 */
namespace PRIBEREN.Data.Entities;

public class Materia
{
    public int MateriaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public bool Activo { get; set; } = true;
}
