/*
 * Records a payment toward one invoice, with a receipt number, method, amount, date and optional
 * reference; Estado starts as "Registrado".
 */
namespace PRIBEREN.Data.Entities;

public class Pago
{
    public int PagoId { get; set; }
    public int FacturaId { get; set; }
    public string ReciboNumero { get; set; } = string.Empty;
    public string MetodoPago { get; set; } = string.Empty;
    public decimal MontoPagado { get; set; }
    public DateTime FechaPago { get; set; }
    public string? Referencia { get; set; }
    public string Estado { get; set; } = "Registrado";
    public int? UsuarioId { get; set; }
    public DateTime? FechaAnulacionUtc { get; set; }
    public string? MotivoAnulacion { get; set; }

    /// <summary>
    /// Factura uses null! in the same way as Factura.Estudiante, so it is null on a new object
    /// until it is assigned or loaded.
    /// </summary>
    public Factura Factura { get; set; } = null!;
}
