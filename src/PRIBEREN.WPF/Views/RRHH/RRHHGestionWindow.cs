/*
 * Three plain row classes hold contract, labour-file and document data for display, each starting
 * with its own default Estado text. Each turns its dates into display strings with the custom
 * format "dd/MM/yyyy", in which "/" becomes the current culture's date separator.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIBEREN.WPF.Views.RRHH;

public class RRHHContratoItemPersonal
{
    public int ContratoId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoContrato { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime? FechaFin { get; set; }
    public decimal Salario { get; set; }
    public string Estado { get; set; } = "Activo";
    public string FechaInicioTexto => FechaInicio.ToString("dd/MM/yyyy");
    /// <summary>
    /// A contract with no end date shows "Indefinido" instead of an empty cell.
    /// </summary>
    public string FechaFinTexto => FechaFin?.ToString("dd/MM/yyyy") ?? "Indefinido";
}

public class RRHHExpedienteItemPersonal
{
    public int ExpedienteId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoDocumento { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public DateTime FechaDocumento { get; set; }
    public string Estado { get; set; } = "Vigente";
    public string FechaDocumentoTexto => FechaDocumento.ToString("dd/MM/yyyy");
}

public class RRHHDocumentoItemPersonal
{
    public int DocumentoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoDocumento { get; set; } = string.Empty;
    public string NombreDocumento { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    public string Estado { get; set; } = "Pendiente";
    public string Observacion { get; set; } = string.Empty;
    public string FechaEmisionTexto => FechaEmision.ToString("dd/MM/yyyy");
    /// <summary>
    /// A document with no expiry date shows "N/A".
    /// </summary>
    public string FechaVencimientoTexto => FechaVencimiento?.ToString("dd/MM/yyyy") ?? "N/A";
}
