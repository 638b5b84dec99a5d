/*
 * Plain row classes for lists about inscriptions, each with settable properties whose strings
 * start as empty so a new instance never holds null text. The solicitud, documento and reporte
 * items keep Fecha as a DateTime and add a read-only FechaTexto for display.
 * InscripcionEnterpriseItem instead stores Fecha as ready-made text.
 */
using System.Globalization;

namespace PRIBEREN.WPF.Views.Inscripciones;

public class SolicitudInscripcionItem
{
    public int SolicitudInscripcionId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Computed on every read, so it always follows Fecha. In a custom format string the "/" is the
    /// culture's date separator, so under a culture that uses "-" or "." the text shows that
    /// character instead. Day and month are always two digits and the year four.
    /// </summary>
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
}

public class InscripcionEnterpriseItem
{
    public int InscripcionId { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string TipoInscripcion { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    public string Grado { get; set; } = string.Empty;
    public string Seccion { get; set; } = string.Empty;
    /// <summary>
    /// Plain text, unlike the DateTime Fecha of the sibling items, so whoever fills it decides the
    /// format, and a grid sorting on this column compares text, not dates.
    /// </summary>
    public string Fecha { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class DocumentoInscripcionItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Same formatting as SolicitudInscripcionItem.FechaTexto, including the culture-dependent
    /// separator.
    /// </summary>
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
}

public class RequisitoInscripcionItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class EstadoInscripcionItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class ReporteInscripcionItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Read-only and recomputed from Fecha on each access, with the same culture-dependent
    /// separator as the other FechaTexto properties.
    /// </summary>
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
}
