/*
 * Defines a book category with an optional description; new categories start active.
 */
namespace PRIBEREN.Data.Entities;

public class CategoriaLibro
{
    public int CategoriaLibroId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public bool Activo { get; set; } = true;
}
