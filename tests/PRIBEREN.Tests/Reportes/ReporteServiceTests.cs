/*
 * Tests ReporteService on three employees created around a month boundary. The first test shows
 * that a date range includes both end days in full, that the catalog is filtered by permission,
 * and that a generation record is normalized on save. The second shows that a bad range, a missing
 * permission, an unknown code and an unknown format are each rejected without leaving a record.
 * The third uses a master session to check that each catalog count equals the rows its report
 * returns.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Reportes;

public class ReporteServiceTests
{
    /// <summary>Usuario con Reportes y RRHH, y tres empleados dados de alta el 1 y el 30 de septiembre y el 1 de octubre.</summary>
    private static async Task<ReporteService> CrearAsync(PriberenDbContext context)
    {
        var usuario = new Usuario { NombreCompleto = "Dirección", UsuarioLogin = "direccion", PasswordHash = "x" };
        context.Add(usuario);
        context.AddRange(
            new Empleado { CodigoEmpleado = "EMP-0001", Nombres = "Ana", Apellidos = "Pérez", SalarioBase = 45000m, FechaCreacion = new DateTime(2026, 9, 1) },
            new Empleado { CodigoEmpleado = "EMP-0002", Nombres = "Luis", Apellidos = "Gómez", SalarioBase = 30000m, FechaCreacion = new DateTime(2026, 9, 30, 18, 0, 0) },
            new Empleado { CodigoEmpleado = "EMP-0003", Nombres = "Rosa", Apellidos = "Díaz", SalarioBase = 50000m, FechaCreacion = new DateTime(2026, 10, 1) });
        await context.SaveChangesAsync();
        var session = new CurrentUserSession();
        // With only REPORTES_VER and RRHH_ADMIN, the catalog lists just the RRHH report, and
        // NOM-001 is refused below.
        session.Start(usuario.UsuarioId, "direccion", "Dirección", false, [], ["REPORTES_VER", "RRHH_ADMIN"]);
        return new ReporteService(context, new PermissionService(session), session, new WriteAccessGuard());
    }

    [Fact]
    public async Task Reporte_del_catalogo_toma_el_rango_con_ambos_dias_y_su_generacion_queda_registrada()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = await CrearAsync(context);
        DateTime desde = new(2026, 9, 1), hasta = new(2026, 9, 30);

        // Luis was created at 18:00 on the last day and is still counted, so the upper bound
        // covers the whole day; Rosa was created the next day and is left out, giving 2 records.
        var catalogo = Assert.Single(await service.ObtenerCatalogoAsync(desde, hasta));
        Assert.Equal(("RRH-001", 2, "Disponible"), (catalogo.Codigo, catalogo.CantidadRegistros, catalogo.Estado));

        // Looking up the report code ignores case.
        var reporte = await service.GenerarAsync("rrh-001", desde, hasta);
        Assert.Equal(["Ana Pérez", "Luis Gómez"], reporte.Filas.Select(f => f.Valores["nombre"]));

        await service.RegistrarGeneracionAsync(reporte.Codigo, "csv", "/tmp/salida/RRH-001.csv", reporte.Filas.Count, reporte.FiltroResumen, new string('a', 64));
        var generado = await context.ReportesGenerados.SingleAsync();
        // Before storage, the format is upper-cased, the path is cut down to the file name and the
        // hash is upper-cased.
        Assert.Equal(("CSV", "RRH-001.csv", 2, new string('A', 64)), (generado.TipoReporte, generado.RutaArchivo, generado.CantidadRegistros, generado.Sha256));
        Assert.Contains(await context.AuditoriaSistema.Select(a => a.Accion).ToListAsync(), a => a == "Generar CSV");
    }

    [Fact]
    public async Task Rango_invertido_reporte_sin_permiso_y_formato_desconocido_se_rechazan()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = await CrearAsync(context);

        // A From date after the To date throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GenerarAsync("RRH-001", new DateTime(2026, 10, 1), new DateTime(2026, 9, 1)));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.GenerarAsync("NOM-001"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => service.GenerarAsync("XXX-001"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.RegistrarGeneracionAsync("RRH-001", "XLSX", "a.xlsx", 2, "Sin filtro"));
        // None of the failing calls leaves a generation record behind.
        Assert.Empty(await context.ReportesGenerados.ToListAsync());
    }

    [Fact]
    public async Task Cada_reporte_del_catalogo_se_consulta_en_la_base()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        await CrearAsync(context);
        var maestra = new CurrentUserSession();
        // The master flag is set with no roles or permissions; with it, all 12 catalog entries are
        // visible.
        maestra.Start(1, "admin", "Administrador", true, [], []);
        var service = new ReporteService(context, new PermissionService(maestra), maestra, new WriteAccessGuard());

        var catalogo = await service.ObtenerCatalogoAsync();

        Assert.Equal(12, catalogo.Count);
        foreach (var item in catalogo)
            Assert.Equal(item.CantidadRegistros, (await service.GenerarAsync(item.Codigo)).Filas.Count);
    }
}
