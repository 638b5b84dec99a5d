/*
 * Represents a student invoice, with subtotal, discount, late fee and total each stored as its own
 * decimal, plus the payments made against it.
 */
namespace PRIBEREN.Data.Entities;

public class Factura
{
    public int FacturaId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public int EstudianteId { get; set; }
    public DateTime FechaFactura { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Mora { get; set; }
    public decimal Total { get; set; }
    public string Estado { get; set; } = "Pendiente";
    public int? UsuarioId { get; set; }

    /// <summary>
    /// Estudiante is declared non-null through null!, which only silences the nullable warning. It
    /// holds null on a new object until it is assigned or loaded.
    /// </summary>
    public Estudiante Estudiante { get; set; } = null!;
    public ICollection<Pago> Pagos { get; set; } = new List<Pago>();
}
