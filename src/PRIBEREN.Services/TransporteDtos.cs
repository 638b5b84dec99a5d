/*
 * Flat data carriers for the transport area: vehicles, drivers, student route assignments,
 * maintenance records and route incidents. Each pairs a numeric id with a Codigo and a string
 * Estado. Related items appear as display strings (Vehiculo, Ruta, Estudiante, Parada) rather than
 * ids, so they can be shown without further lookups. String properties start empty, not null.
 */
namespace PRIBEREN.Services;

public sealed class TransporteVehiculoDto
{
    public int VehiculoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Placa { get; set; } = string.Empty;
    public int Capacidad { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public sealed class TransporteConductorDto
{
    public int ChoferId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Licencia { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public sealed class TransporteAsignacionDto
{
    public int RutaEstudianteId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Ruta { get; set; } = string.Empty;
    public string Parada { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public sealed class TransporteMantenimientoDto
{
    public int TransporteMantenimientoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Vehiculo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// Fecha has no default, so an unset value is DateTime.MinValue rather than null.
    /// </summary>
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public sealed class TransporteIncidenciaDto
{
    public int TransporteIncidenciaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Ruta { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
}
