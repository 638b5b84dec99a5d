/*
 * Plain data shapes for a library module. One aggregate groups lists of books, loans, returns,
 * categories, authors and fines. The loan and return records carry the book and the reader as
 * strings, not as linked objects.
 */
namespace PRIBEREN.Services;

public sealed class BibliotecaModuloDto
{
    /// <summary>
    /// Each list starts empty, so callers can enumerate or add without a null check.
    /// </summary>
    public List<BibliotecaLibroDto> Libros { get; set; } = [];

    public List<BibliotecaPrestamoDto> Prestamos { get; set; } = [];

    public List<BibliotecaDevolucionDto> Devoluciones { get; set; } = [];

    public List<BibliotecaCategoriaDto> Categorias { get; set; } = [];

    public List<BibliotecaAutorDto> Autores { get; set; } = [];

    public List<BibliotecaMultaDto> Multas { get; set; } = [];
}

public sealed class BibliotecaPrestamoDto
{
    /// <summary>
    /// Only loans carry a numeric key; a return record is identified only by its code and strings.
    /// </summary>
    public int PrestamoLibroId { get; set; }

    public string Codigo { get; set; } = string.Empty;

    public string Libro { get; set; } = string.Empty;

    public string Lector { get; set; } = string.Empty;

    public DateTime FechaPrestamo { get; set; }

    public DateTime FechaVencimiento { get; set; }

    public string Estado { get; set; } = string.Empty;
}

public sealed class BibliotecaDevolucionDto
{
    public DateTime Fecha { get; set; }

    public string Codigo { get; set; } = string.Empty;

    public string Libro { get; set; } = string.Empty;

    public string Lector { get; set; } = string.Empty;

    public string Condicion { get; set; } = string.Empty;
}
