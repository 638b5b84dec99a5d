/*
 * Stores one invoice line with quantity, unit price and a stored line total. ConceptoPagoId is
 * optional, so a line may carry only free text.
 */
namespace PRIBEREN.Data.Entities;

public class FacturaDetalle
{
    public int FacturaDetalleId { get; set; }
    public int FacturaId { get; set; }
    public int? ConceptoPagoId { get; set; }
    public string? Descripcion { get; set; }
    public decimal Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal TotalLinea { get; set; }
}
