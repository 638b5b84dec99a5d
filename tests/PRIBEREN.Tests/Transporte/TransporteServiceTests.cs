/*
 * Runs TransporteService against the in-memory database with a session holding only the transport
 * permission. It saves a vehicle, a driver, a route and then assignments, in that order. The route
 * refers to the vehicle by plate and to the driver by name, and each assignment refers to the
 * route by name. The test also checks the capacity rule and how plate, hour and student names come
 * back.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Transporte;

public class TransporteServiceTests
{
    [Fact]
    public async Task Ruta_con_vehiculo_y_conductor_admite_estudiantes_hasta_la_capacidad()
    {
        using var db = new TestDatabase();
        var context = db.CreateDbContext();
        var usuario = new Usuario { NombreCompleto = "Coordinador", UsuarioLogin = "transporte" };
        context.Usuarios.Add(usuario);
        context.Estudiantes.AddRange(
            new Estudiante { CodigoEstudiante = "EST-0001", Matricula = "M-1", Nombres = "Ana", Apellidos = "Pérez" },
            new Estudiante { CodigoEstudiante = "EST-0002", Matricula = "M-2", Nombres = "Luis", Apellidos = "Gómez" });
        // Saving first fills usuario.UsuarioId, which the session needs.
        context.SaveChanges();
        var session = new CurrentUserSession();
        session.Start(usuario.UsuarioId, "transporte", "Coordinador", false, [], [PermissionCodes.TransportManage]);
        var servicio = new TransporteService(context, new WriteAccessGuard(), session);

        // A capacity of 1 makes the second assignment overflow the vehicle.
        await servicio.GuardarVehiculoAsync(new TransporteVehiculoDto { Tipo = "Minibús", Placa = "a-123", Capacidad = 1, Estado = "Disponible" });
        await servicio.GuardarConductorAsync(new TransporteConductorDto { Nombre = "Pedro Ruiz", Licencia = "lic-9", Telefono = "809-555-0101", Estado = "Activo" });
        // The plate here is upper case, while the vehicle was saved as "a-123". The route still
        // resolves and later shows "A-123".
        await servicio.GuardarRutaAsync(new TransporteRutaDto
        {
            NombreRuta = "Ruta Norte", Chofer = "Pedro Ruiz", Placa = "A-123", HoraSalida = "6:30", HoraRegreso = "14:00", Estado = "Activa"
        });
        // The student is given by code; the next assignment gives one by full name.
        await servicio.GuardarAsignacionAsync(new TransporteAsignacionDto { Estudiante = "EST-0001", Ruta = "Ruta Norte", Parada = "Calle 1", Estado = "Activa" });

        var excedida = await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.GuardarAsignacionAsync(
            new TransporteAsignacionDto { Estudiante = "Luis Gómez", Ruta = "Ruta Norte", Parada = "Calle 2", Estado = "Activa" }));
        Assert.Equal("La capacidad del vehículo es menor que la cantidad de estudiantes asignados.", excedida.Message);

        var datos = await servicio.ObtenerAsync();
        var ruta = Assert.Single(datos.Rutas);
        // One assigned student shows that the rejected assignment was not kept, and "6:30" comes
        // back padded as "06:30".
        Assert.Equal(("Pedro Ruiz", "A-123", "06:30", 1), (ruta.Chofer, ruta.Placa, ruta.HoraSalida, ruta.EstudiantesAsignados));
        // The assignment was saved by code but is reported by full name.
        Assert.Equal("Ana Pérez", Assert.Single(datos.Asignaciones).Estudiante);
    }
}
