/*
 * Records an income entry with a code, concept, category, date and amount; Estado starts as
 * "Registrado".
 */
namespace PRIBEREN.Data.Entities;

public class Ingreso
{
    public int IngresoId { get; set; }
    public string CodigoIngreso { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public string Estado { get; set; } = "Registrado";
    public int? UsuarioId { get; set; }
    /// <summary>
    /// FechaRegistro defaults to UTC construction time and Fecha has no default. The cancellation
    /// date and reason stay null on new objects.
    /// </summary>
    public DateTime FechaRegistro { get; set; } = DateTime.UtcNow;
    public DateTime? FechaAnulacionUtc { get; set; }
    public string? MotivoAnulacion { get; set; }
}
