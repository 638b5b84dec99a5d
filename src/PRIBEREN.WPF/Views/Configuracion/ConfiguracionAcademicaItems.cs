/*
 * Holds the display rows for the academic configuration screens, one class per kind of item. Each
 * row holds plain text and numbers, and rows that carry dates add read-only text properties for
 * showing them. The period and school-year rows differ only in the Tipo column.
 */
using System;
using System.Globalization;

namespace PRIBEREN.WPF.Views.Configuracion
{
    /// <summary>
    /// Unlike AcademicoPeriodoItem, this row carries no Tipo.
    /// </summary>
    public class AcademicoAnoEscolarItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public DateTime FechaInicio { get; set; }
        public DateTime FechaFin { get; set; }
        public string Estado { get; set; } = string.Empty;
        /// <summary>
        /// In a custom format the "/" is replaced by the current culture's date separator. So 1
        /// August 2026 shows as "01/08/2026" where the separator is "/", and as "01.08.2026" where
        /// it is ".". Day and month always come first.
        /// </summary>
        public string InicioTexto => FechaInicio.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        public string FinTexto => FechaFin.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    }

    public class AcademicoPeriodoItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public DateTime FechaInicio { get; set; }
        public DateTime FechaFin { get; set; }
        public string Estado { get; set; } = string.Empty;
        /// <summary>
        /// These use the same format as the school-year row, so both grids show dates alike under
        /// any culture.
        /// </summary>
        public string InicioTexto => FechaInicio.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        public string FinTexto => FechaFin.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    }

    public class AcademicoNivelItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// The non-null default spares the view a null check when the service DTO has no
        /// description.
        /// </summary>
        public string Descripcion { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
    }

    public class AcademicoGradoItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public int Capacidad { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public class AcademicoSeccionItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Grado { get; set; } = string.Empty;
        /// <summary>
        /// GradoCodigo keeps the exact grade apart from Grado, because two levels may each have a
        /// grade with the same display name.
        /// </summary>
        public string GradoCodigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Aula { get; set; } = string.Empty;
        public int Capacidad { get; set; }
    }

    public class AcademicoMateriaItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
        /// <summary>
        /// A plain integer with no formatting property, so the grid shows it as a number.
        /// </summary>
        public int HorasSemanales { get; set; }
        public string Estado { get; set; } = string.Empty;
    }
}
