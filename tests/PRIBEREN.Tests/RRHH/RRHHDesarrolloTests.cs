/*
 * Checks RRHHDesarrolloService in two ways. One test covers a training record and a dashboard
 * whose indicators reflect other RRHH data. The other covers a configuration that round-trips
 * through storage and rejects an out-of-range value.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Services;
using Xunit;
using static PRIBEREN.Tests.RRHH.RRHHPersonalTests;

namespace PRIBEREN.Tests.RRHH;

public class RRHHDesarrolloTests
{
    [Fact]
    public async Task Capacitacion_registrada_y_tablero_de_desarrollo_calculado()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var id = (await CrearEmpleadoAsync(context)).EmpleadoId;
        var desarrollo = new RRHHDesarrolloService(context, new WriteAccessGuard(), Sesion());
        // A pending permit is registered first, so the dashboard has something to report under
        // Permisos Pendientes.
        await new RRHHControlService(context, new WriteAccessGuard(), Sesion())
            .RegistrarPermisoAsync(id, "Médico", DateTime.Today, 2m, "Pendiente", "");

        await desarrollo.RegistrarCapacitacionAsync(id, "Primeros auxilios", "Taller", 8, DateTime.Today, "Completada");
        var tablero = await desarrollo.ObtenerDashboardAsync();

        Assert.Equal(8, Assert.Single(await desarrollo.ObtenerCapacitacionesAsync()).Horas);
        // Indicator values are strings; the single seeded employee is active, so the count reads
        // "1".
        Assert.Equal("1", tablero.Single(i => i.Indicador == "Empleados Activos").Valor);
        Assert.Equal("Pendiente", tablero.Single(i => i.Indicador == "Permisos Pendientes").Estado);
    }

    [Fact]
    public async Task Configuracion_de_desarrollo_guardada_se_vuelve_a_leer()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        await CrearEmpleadoAsync(context);
        var desarrollo = new RRHHDesarrolloService(context, new WriteAccessGuard(), Sesion());

        // Only two fields are set here; the rest keep the DTO's defaults and must still pass
        // validation.
        await desarrollo.GuardarConfiguracionAsync(new RRHHDesarrolloConfiguracionDto { DiasVacaciones = 20, NotificarWhatsapp = true });
        var leida = await desarrollo.ObtenerConfiguracionAsync();

        Assert.Equal(20, leida.DiasVacaciones);
        Assert.True(leida.NotificarWhatsapp);
        // 25 working hours is refused as out of range, and no other field needs to be set for the
        // rejection.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            desarrollo.GuardarConfiguracionAsync(new RRHHDesarrolloConfiguracionDto { HorasLaborales = 25 }));
    }
}
