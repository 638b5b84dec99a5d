/*
 * Describes a book by title, optional ISBN, author and category, with copy counts and a state.
 */
namespace PRIBEREN.Data.Entities;

public class Libro
{
    public int LibroId { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string? ISBN { get; set; }
    public int AutorId { get; set; }
    public int CategoriaLibroId { get; set; }
    /// <summary>
    /// Both counts start at zero and are set separately by callers; Estado starts as "Disponible".
    /// </summary>
    public int CantidadTotal { get; set; }
    public int CantidadDisponible { get; set; }
    public string Estado { get; set; } = "Disponible";

    public Autor? Autor { get; set; }
    public CategoriaLibro? CategoriaLibro { get; set; }
}
