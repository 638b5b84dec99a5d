/*
 * Incident logged against a route, with code, description, event date and Estado defaulting to
 * "Abierta"; registration time defaults to UTC now, and update time stays null until set.
 */
namespace PRIBEREN.Data.Entities;

public class TransporteIncidencia
{
    public int TransporteIncidenciaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public int RutaId { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = "Abierta";
    public int? UsuarioId { get; set; }
    public DateTime FechaRegistroUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaActualizacionUtc { get; set; }

    public Ruta? Ruta { get; set; }
}
