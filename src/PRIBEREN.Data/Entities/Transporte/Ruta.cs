/*
 * Transport route with optional driver and vehicle, each as an id plus a navigation property,
 * nullable departure and return times as TimeSpan, and its student assignments.
 */
namespace PRIBEREN.Data.Entities;

public class Ruta
{
    public int RutaId { get; set; }
    public string NombreRuta { get; set; } = string.Empty;
    public int? ChoferId { get; set; }
    public int? VehiculoId { get; set; }
    public TimeSpan? HoraSalida { get; set; }
    public TimeSpan? HoraRegreso { get; set; }
    public bool Activo { get; set; } = true;

    public Chofer? Chofer { get; set; }
    public Vehiculo? Vehiculo { get; set; }
    public ICollection<RutaEstudiante> RutaEstudiantes { get; set; } = new List<RutaEstudiante>();
}
