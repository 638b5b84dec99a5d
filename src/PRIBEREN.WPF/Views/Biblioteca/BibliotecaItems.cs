/*
 * Row types for the library views: books, loans, returns, categories, authors and fines. The
 * integer ids identify the database record, while Codigo is the display code. Dates and money get
 * read-only text properties, so grids can bind to preformatted strings while the raw values stay
 * available for logic.
 */
using System.Globalization;

namespace PRIBEREN.WPF.Views.Biblioteca
{
    public class LibroView
    {
        public int LibroId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Titulo { get; set; } = string.Empty;
        public string Autor { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public string ISBN { get; set; } = string.Empty;
        public int CantidadTotal { get; set; }
        public int CantidadDisponible { get; set; }
        /// <summary>
        /// Derived on each read, not set. For example, CantidadTotal 10 and CantidadDisponible 7
        /// give 3. It stays correct only while the two source counts are kept in step.
        /// </summary>
        public int CantidadPrestada => CantidadTotal - CantidadDisponible;
        public string Estado { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries both the loan date and the due date, each with its own text form, so a grid can show
    /// both columns side by side.
    /// </summary>
    public class PrestamoBibliotecaItem
    {
        public int PrestamoLibroId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Libro { get; set; } = string.Empty;
        public string Lector { get; set; } = string.Empty;
        public System.DateTime FechaPrestamo { get; set; }
        public System.DateTime FechaVencimiento { get; set; }
        public string Estado { get; set; } = string.Empty;
        public string FechaPrestamoTexto => FechaPrestamo.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        public string FechaVencimientoTexto => FechaVencimiento.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Unlike the loan row, this has no numeric id, so it can be displayed but not traced back to a
    /// record from this type alone.
    /// </summary>
    public class DevolucionBibliotecaItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Libro { get; set; } = string.Empty;
        public string Lector { get; set; } = string.Empty;
        public System.DateTime Fecha { get; set; }
        public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        public string Condicion { get; set; } = string.Empty;
    }

    public class CategoriaBibliotecaItem
    {
        public int CategoriaLibroId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
    }

    public class AutorBibliotecaItem
    {
        public int AutorId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Nacionalidad { get; set; } = string.Empty;
        public string Especialidad { get; set; } = string.Empty;
    }

    public class MultaBibliotecaItem
    {
        public int BibliotecaMultaId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Lector { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
        public decimal Monto { get; set; }
        /// <summary>
        /// The currency format uses the fixed es-DO culture rather than the current one. Fines show
        /// the same currency symbol and separators on any machine, with exactly two decimals; 150
        /// becomes the es-DO currency form of 150.00.
        /// </summary>
        public string MontoTexto => Monto.ToString("C2", CultureInfo.GetCultureInfo("es-DO"));
        public string Estado { get; set; } = string.Empty;
    }
}
