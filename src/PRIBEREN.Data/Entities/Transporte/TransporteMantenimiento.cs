/*
 * Maintenance entry for a vehicle, shaped like the incident record: code, description, date,
 * optional user, Estado defaulting to "Programado", UTC registration time by default and a
 * nullable update time.
 */
namespace PRIBEREN.Data.Entities;

public class TransporteMantenimiento
{
    public int TransporteMantenimientoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public int VehiculoId { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = "Programado";
    public int? UsuarioId { get; set; }
    public DateTime FechaRegistroUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaActualizacionUtc { get; set; }

    public Vehiculo? Vehiculo { get; set; }
}
