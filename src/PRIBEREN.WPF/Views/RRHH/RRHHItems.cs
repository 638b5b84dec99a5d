/*
 * Row models that the RRHH views bind to grids: three dated record types for dashboard indicators,
 * trainings and reports, plus the ranking rows and department headcount rows that RRHHPage fills.
 * Each is a plain bag of settable properties whose strings default to empty. The dated types also
 * expose a read-only text form of Fecha.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace PRIBEREN.WPF.Views.RRHH
{
    #region Modelos de datos

    public class RRHHDashboardDesarrolloItem
    {
        public int IndicadorId { get; set; }
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Computed on each read, so it always follows Fecha; the day/month/year order is fixed and
        /// the culture only supplies the separator that replaces '/'.
        /// </summary>
        public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        public string Indicador { get; set; } = string.Empty;
        public string Valor { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
    }

    public class RRHHCapacitacionDesarrolloItem
    {
        public int CapacitacionId { get; set; }
        public int EmpleadoId { get; set; }
        public int Horas { get; set; }
        public DateTime Fecha { get; set; }
        public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        public string Empleado { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
    }

    public class RRHHReporteDesarrolloItem
    {
        public int ReporteId { get; set; }
        public DateTime Fecha { get; set; }
        public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        public string TipoReporte { get; set; } = string.Empty;
        public string Empleado { get; set; } = string.Empty;
        public string Departamento { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
    }

    public class RankingEmpleadoItem
    {
        public int Posicion { get; set; }
        public string Empleado { get; set; } = string.Empty;
        public string Cargo { get; set; } = string.Empty;
        public string Departamento { get; set; } = string.Empty;
        /// <summary>
        /// Score from RRHHPage.CalcularPuntuacion, which lies between 82 and 100 and is shown with
        /// one decimal.
        /// </summary>
        public double Puntuacion { get; set; }
    }

    public class DepartamentoRRHHItem
    {
        public string Departamento { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        /// <summary>
        /// Already formatted text such as "25%", not a number, so it is compared as text wherever
        /// it is sorted.
        /// </summary>
        public string Porcentaje { get; set; } = string.Empty;
    }

    #endregion
}
