/*
 * Seeds a test database with people, invoices, payments, payrolls, users and one audit entry, then
 * checks every figure that `DashboardService.ObtenerResumenAsync` derives from those rows. The
 * data is written through a short-lived context that is disposed before the service runs. The
 * service receives the `TestDatabase` itself, so it reads only what was saved, not tracked
 * objects.
 */
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Services;
using Xunit;
using NominaEntity = PRIBEREN.Data.Entities.Nomina;

namespace PRIBEREN.Tests.Administracion;

public class DashboardServiceTests
{
    /// <summary>
    /// Each row is chosen so that exactly one expected figure moves. Inactive or blocked records
    /// and records outside the current month sit beside the ones that should count.
    /// </summary>
    private static async Task SeedAsync(PriberenDbContext context)
    {
        var ana = new Estudiante { CodigoEstudiante = "E-1", Nombres = "Ana", Apellidos = "Pérez" };
        // Ana leaves `Activo` at its default and is counted, while Luis is set inactive. That is
        // why `EstudiantesActivos` comes out as 1.
        context.Estudiantes.AddRange(ana, new Estudiante { CodigoEstudiante = "E-2", Nombres = "Luis", Apellidos = "Gómez", Activo = false });
        context.Docentes.Add(new Docente { CodigoDocente = "D-1", Nombres = "Marta", Apellidos = "Díaz" });
        context.Empleados.Add(new Empleado { CodigoEmpleado = "EMP-1", Nombres = "Juan", Apellidos = "Ruiz" });
        var pendiente = new Factura { NumeroFactura = "F-1", Estudiante = ana, Total = 1500, Estado = "Pendiente" };
        context.Facturas.AddRange(pendiente, new Factura { NumeroFactura = "F-2", Estudiante = ana, Total = 900, Estado = "Pagada" });
        // Only R-1 is dated in the current month, so `IngresosMes` is 500. R-0 is dated two months
        // back and is left out. Together they pay 1200 of F-1's 1500, which keeps F-1 pending.
        context.Pagos.AddRange(
            new Pago { Factura = pendiente, ReciboNumero = "R-1", MontoPagado = 500, FechaPago = DateTime.Today },
            new Pago { Factura = pendiente, ReciboNumero = "R-0", MontoPagado = 700, FechaPago = DateTime.Today.AddMonths(-2) });
        // N-2 is dated today and is the latest payroll, so `UltimaNomina` is 42000.
        // `NominasGeneradas` counts both payrolls, giving 2.
        context.Nominas.AddRange(
            new NominaEntity { NumeroNomina = "N-1", TotalNeto = 40000, FechaGeneracion = DateTime.Today.AddMonths(-1) },
            new NominaEntity { NumeroNomina = "N-2", TotalNeto = 42000, FechaGeneracion = DateTime.Today });
        context.Usuarios.AddRange(
            new Usuario { NombreCompleto = "Administrador", UsuarioLogin = "admin", PasswordHash = "x" },
            new Usuario { NombreCompleto = "Caja", UsuarioLogin = "caja", PasswordHash = "x", Bloqueado = true });
        // This rejected-login entry is the only recent activity, and the summary reports it with
        // status "Rechazado".
        context.AuditoriaSistema.Add(new AuditoriaSistema { Modulo = "Seguridad", Accion = "Inicio de sesión rechazado", Fecha = DateTime.Now });
        await context.SaveChangesAsync();
    }

    [Fact]
    public async Task Dashboard_resume_las_cifras_de_los_registros()
    {
        using var db = new TestDatabase();
        // The seeding context is disposed here, before the service opens its own.
        using (var context = db.CreateDbContext())
            await SeedAsync(context);

        var resumen = await new DashboardService(db).ObtenerResumenAsync();

        Assert.Equal((1, 1, 1, 500m, 42000m), (resumen.EstudiantesActivos, resumen.DocentesActivos, resumen.EmpleadosActivos, resumen.IngresosMes, resumen.UltimaNomina));
        // No attendance rows are seeded, so `AsistenciaPromedio` is 0. F-1 is the only pending
        // invoice, and "caja" is the only blocked user.
        Assert.Equal((1, 1, 2, 0m), (resumen.FacturasPendientes, resumen.UsuariosBloqueados, resumen.NominasGeneradas, resumen.AsistenciaPromedio));
        Assert.Equal("Rechazado", Assert.Single(resumen.ActividadReciente).Estado);
        // The blocked "caja" account is what produces the critical alert text.
        Assert.Contains("1 cuenta(s) bloqueada(s)", resumen.AlertaCritica);
    }
}
