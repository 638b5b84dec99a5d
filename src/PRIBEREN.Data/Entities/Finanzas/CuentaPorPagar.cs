/*
 * Records a supplier payable with a code, concept, due date, total amount and amount paid so far;
 * Estado starts as "Pendiente".
 */
namespace PRIBEREN.Data.Entities;

public class CuentaPorPagar
{
    public int CuentaPorPagarId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Proveedor { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public DateTime FechaVencimiento { get; set; }
    public decimal Monto { get; set; }
    public decimal MontoPagado { get; set; }
    public string Estado { get; set; } = "Pendiente";
    public int? UsuarioId { get; set; }
    /// <summary>
    /// FechaRegistro defaults to UTC construction time, and the cancellation date and reason stay
    /// null on new objects.
    /// </summary>
    public DateTime FechaRegistro { get; set; } = DateTime.UtcNow;
    public DateTime? FechaAnulacionUtc { get; set; }
    public string? MotivoAnulacion { get; set; }
}
