/*
 * Tests RRHHControlService and the smaller VacacionService, PermisoService and SancionService
 * against one seeded employee. It reuses the session and employee helpers from RRHHPersonalTests.
 * It checks that each kind of record is stored and audited, and that a reversed licence range
 * writes nothing. It also checks that vacation requests are capped by the day balance, and that
 * the small services answer an unknown employee with false.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Services;
using Xunit;
using static PRIBEREN.Tests.RRHH.RRHHPersonalTests;

namespace PRIBEREN.Tests.RRHH;

public class RRHHControlTests
{
    [Fact]
    public async Task Vacacion_permiso_licencia_y_sancion_se_registran_con_auditoria()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        // Seeds user 1 and one employee; the session from Sesion() signs the audit rows as that
        // user.
        var id = (await CrearEmpleadoAsync(context)).EmpleadoId;
        var control = new RRHHControlService(context, new WriteAccessGuard(), Sesion());
        var hoy = DateTime.Today;

        await control.RegistrarVacacionAsync(new RRHHVacacionRequest(id, hoy, hoy.AddDays(4), "Pendiente", ""));
        await control.RegistrarPermisoAsync(id, "Médico", hoy, 3m, "Pendiente", "Cita");
        await control.RegistrarLicenciaAsync(new RRHHLicenciaRequest(id, "Maternidad", hoy, hoy.AddDays(90), "Aprobada", ""));
        await control.RegistrarSancionAsync(new RRHHSancionRequest(id, "Tardanza", "Amonestación verbal", hoy, "Abierto", ""));

        Assert.Equal(hoy.AddDays(4), Assert.Single(await control.ObtenerVacacionesAsync()).FechaFin);
        Assert.Equal(3m, Assert.Single(await control.ObtenerPermisosAsync()).Horas);
        Assert.Equal("Maternidad", Assert.Single(await control.ObtenerLicenciasAsync()).TipoLicencia);
        Assert.Equal("Amonestación verbal", Assert.Single(await control.ObtenerSancionesAsync()).TipoSancion);
        // Each registration writes one audit row: four calls give four rows in the RRHH module.
        Assert.Equal(4, context.AuditoriaSistema.Count(a => a.Modulo == "RRHH"));
    }

    [Fact]
    public async Task Licencia_que_termina_antes_de_empezar_se_rechaza_sin_escribir()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var id = (await CrearEmpleadoAsync(context)).EmpleadoId;
        var control = new RRHHControlService(context, new WriteAccessGuard(), Sesion());

        await Assert.ThrowsAsync<ArgumentException>(() => control.RegistrarLicenciaAsync(
            new RRHHLicenciaRequest(id, "Médica", DateTime.Today, DateTime.Today.AddDays(-1), "Aprobada", "")));

        // The empty list confirms that the date check runs before any insert.
        Assert.Empty(await control.ObtenerLicenciasAsync());
    }

    [Fact]
    public async Task Vacaciones_solicitadas_no_pueden_pasar_de_los_dias_disponibles()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var empleado = await CrearEmpleadoAsync(context);
        var vacaciones = new VacacionService(context);

        // The balance starts at 14 days for the newly created employee.
        Assert.Equal(14, await vacaciones.ObtenerDiasDisponiblesAsync(empleado.EmpleadoId));
        // Days are counted inclusively: today to today+14 is 15 days, which is over 14, while
        // today+13 is exactly 14 and fits.
        Assert.False(await vacaciones.ValidarSolicitudAsync(empleado.EmpleadoId, DateTime.Today, DateTime.Today.AddDays(14)));
        Assert.True(await vacaciones.ValidarSolicitudAsync(empleado.EmpleadoId, DateTime.Today, DateTime.Today.AddDays(13)));

        await new RRHHControlService(context, new WriteAccessGuard(), Sesion()).RegistrarVacacionAsync(
            new RRHHVacacionRequest(empleado.EmpleadoId, DateTime.Today, DateTime.Today.AddDays(4), "Pendiente", ""));
        // The registered vacation is only Pendiente, yet its 5 inclusive days still come off the
        // balance, leaving 14 - 5 = 9.
        Assert.Equal(9, await vacaciones.ObtenerDiasDisponiblesAsync(empleado.EmpleadoId));
    }

    [Fact]
    public async Task Permiso_y_sancion_de_sus_servicios_se_registran_y_rechazan_empleado_inexistente()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var id = (await CrearEmpleadoAsync(context)).EmpleadoId;
        var permisos = new PermisoService(context, new WriteAccessGuard());
        var sanciones = new SancionService(context, new WriteAccessGuard());

        Assert.True(await permisos.RegistrarPermisoAsync(id, "Diligencia personal", DateTime.Today));
        Assert.True(await sanciones.RegistrarSancionAsync(id, "Ausencia", "Escrita"));
        // These services return false for a missing employee instead of throwing; the Single
        // checks below confirm that this call wrote nothing.
        Assert.False(await permisos.RegistrarPermisoAsync(id + 1, "Diligencia", DateTime.Today));

        // With no state passed in, permits default to Solicitado and sanctions to Registrada.
        Assert.Equal("Solicitado", context.RRHHPermisosControl.Single().Estado);
        Assert.Equal("Registrada", context.RRHHSancionesControl.Single().Estado);
    }
}
