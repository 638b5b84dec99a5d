/*
 * Records a cash-box movement with a code, type, concept, date and amount, and points to its
 * source through OrigenTipo and OrigenId.
 */
namespace PRIBEREN.Data.Entities;

public class CajaMovimiento
{
    public long CajaMovimientoId { get; set; }
    public string CodigoMovimiento { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string OrigenTipo { get; set; } = string.Empty;
    /// <summary>
    /// OrigenId is a nullable long, so a movement may carry no source record.
    /// </summary>
    public long? OrigenId { get; set; }
    public string Concepto { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public string Estado { get; set; } = "Registrado";
    public string? Observacion { get; set; }
    public int? UsuarioId { get; set; }
    /// <summary>
    /// FechaRegistro defaults to UTC even without the Utc suffix. The cancellation date and reason
    /// are nullable, and Estado starts as "Registrado".
    /// </summary>
    public DateTime FechaRegistro { get; set; } = DateTime.UtcNow;
    public DateTime? FechaAnulacionUtc { get; set; }
    public string? MotivoAnulacion { get; set; }
}
