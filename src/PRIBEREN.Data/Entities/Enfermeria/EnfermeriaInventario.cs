/*
 * Tracks a supply item by code with a quantity and a minimum stock level. It starts as
 * "Disponible" and active, with UTC stamps.
 */
namespace PRIBEREN.Data.Entities;

public class EnfermeriaInventario
{
    public int EnfermeriaInventarioId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Articulo { get; set; } = string.Empty;
    public int Cantidad { get; set; }
    public int StockMinimo { get; set; }
    public string Estado { get; set; } = "Disponible";
    public bool Activo { get; set; } = true;
    public int? UsuarioId { get; set; }
    public DateTime FechaRegistroUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaActualizacionUtc { get; set; }
    /// <summary>
    /// RowVersion has no default and stays null on a new object.
    /// </summary>
    public byte[]? RowVersion { get; set; }
}
