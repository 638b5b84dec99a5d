namespace PRIBEREN.Data.Entities;

public class ConceptoPago
{
    public int ConceptoPagoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    /// <summary>
    /// Suggested amount only; FacturaDetalle keeps its own PrecioUnitario per line.
    /// </summary>
    public decimal MontoDefault { get; set; }
    public bool Activo { get; set; } = true;
}
