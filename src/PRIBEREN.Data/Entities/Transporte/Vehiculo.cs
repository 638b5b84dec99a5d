/*
 * Vehicle record with plate, optional make and model, integer capacity, Estado defaulting to
 * "Disponible", and an active flag.
 */
namespace PRIBEREN.Data.Entities;

public class Vehiculo
{
    public int VehiculoId { get; set; }
    public string Placa { get; set; } = string.Empty;
    public string? Marca { get; set; }
    public string? Modelo { get; set; }
    public int Capacidad { get; set; }
    public string Estado { get; set; } = "Disponible";
    public bool Activo { get; set; } = true;
}
