/*
 * Row models for medication stock and medical emergency lists, each exposing a read-only string
 * that formats its date for display.
 */
namespace PRIBEREN.WPF.Views.Enfermeria;

public class MedicamentoItem
{
    public int EnfermeriaMedicamentoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Cantidad { get; set; }
    /// <summary>
    /// Unless set, the minimum stock is 5.
    /// </summary>
    public int StockMinimo { get; set; } = 5;
    public DateTime Vencimiento { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// The "/" in a custom format is the current culture's date separator, so the output may not
    /// contain slashes.
    /// </summary>
    public string VencimientoTexto => Vencimiento.ToString("dd/MM/yyyy");
}

public class EmergenciaMedicaItem
{
    public int EnfermeriaEmergenciaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public DateTime FechaHora { get; set; }
    public string Contacto { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// HH gives a 24-hour clock, so afternoon times show as 13 to 23.
    /// </summary>
    public string FechaHoraTexto => FechaHora.ToString("dd/MM/yyyy HH:mm");
}
