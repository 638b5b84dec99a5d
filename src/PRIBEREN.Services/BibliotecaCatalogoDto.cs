/*
 * Library catalogue rows for books, categories, authors and fines. Unlike the academic rows, each
 * carries its numeric id next to its Codigo, and every text field defaults to an empty string
 * rather than null.
 */
namespace PRIBEREN.Services;

public sealed class BibliotecaLibroDto
{
    public int LibroId { get; set; }

    public string Codigo { get; set; } = string.Empty;

    public string Titulo { get; set; } = string.Empty;

    public string Autor { get; set; } = string.Empty;

    public string Categoria { get; set; } = string.Empty;

    public string ISBN { get; set; } = string.Empty;

    /// <summary>
    /// CantidadTotal and CantidadDisponible are independent integers; nothing in this class ties
    /// one to the other.
    /// </summary>
    public int CantidadTotal { get; set; }

    public int CantidadDisponible { get; set; }

    public string Estado { get; set; } = string.Empty;
}

public sealed class BibliotecaCategoriaDto
{
    public int CategoriaLibroId { get; set; }

    public string Codigo { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string Descripcion { get; set; } = string.Empty;

    public string Estado { get; set; } = string.Empty;
}

public sealed class BibliotecaAutorDto
{
    public int AutorId { get; set; }

    public string Codigo { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string Nacionalidad { get; set; } = string.Empty;

    public string Especialidad { get; set; } = string.Empty;
}

public sealed class BibliotecaMultaDto
{
    public int BibliotecaMultaId { get; set; }

    public string Codigo { get; set; } = string.Empty;

    /// <summary>
    /// Lector is the reader as display text, with no id.
    /// </summary>
    public string Lector { get; set; } = string.Empty;

    public string Motivo { get; set; } = string.Empty;

    /// <summary>
    /// Monto is decimal for exact currency amounts.
    /// </summary>
    public decimal Monto { get; set; }

    public string Estado { get; set; } = string.Empty;
}
