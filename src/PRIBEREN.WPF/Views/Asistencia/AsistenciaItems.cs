/*
 * Row types for the attendance views: lateness, absence, excuse and attendance-report rows. Each
 * keeps its date as a DateTime and exposes a read-only FechaTexto string for display, so sorting
 * can use the real date while the grid shows text.
 */
using System.Globalization;

namespace PRIBEREN.WPF.Views.Asistencia;

public class TardanzaItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Curso { get; set; } = string.Empty;
    public string HoraLlegada { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Recomputed on every read, never stored. In the custom format the slash is the current
    /// culture's date separator, and day and month are zero-padded, so day 5 of month 3 prints as
    /// 05/03 followed by the four-digit year.
    /// </summary>
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    public string Estado { get; set; } = string.Empty;
}

public class AusenciaItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Curso { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    public string Estado { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
}

public class JustificacionItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    public string Estado { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}

/// <summary>
/// Unlike the other three rows, this one names its subject Nombre rather than Estudiante and has a
/// free Tipo, so one grid can list mixed kinds of entries.
/// </summary>
public class ReporteAsistenciaItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    public string Estado { get; set; } = string.Empty;
}
