/*
 * Tests payroll generation, editing and processing for September 2026. CrearAsync seeds a user,
 * three contracted employees and a session, and then returns the service. The first test follows
 * one payroll from generation through a detail edit and recomputed totals to payment. It then
 * checks that a processed payroll is locked and that its period cannot be reused. The second test
 * checks that bad periods and bad amounts are rejected.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Nomina;

public class NominaServiceTests
{
    /// <summary>
    /// Inicio and Fin cover the 30 days of September 2026, well inside the one-year limit tested
    /// below.
    /// </summary>
    private static readonly DateTime Inicio = new(2026, 9, 1);
    private static readonly DateTime Fin = new(2026, 9, 30);

    /// <summary>Usuario de la sesión y tres empleados con contrato: dos activos (45,000 y 30,000) y uno inactivo.</summary>
    internal static async Task<NominaService> CrearAsync(PriberenDbContext context)
    {
        var usuario = new Usuario { NombreCompleto = "Nómina", UsuarioLogin = "nomina", PasswordHash = "x" };
        var empleados = new[]
        {
            new Empleado { CodigoEmpleado = "EMP-0001", Nombres = "Ana", Apellidos = "Pérez", SalarioBase = 45000m },
            new Empleado { CodigoEmpleado = "EMP-0002", Nombres = "Luis", Apellidos = "Gómez", SalarioBase = 30000m },
            new Empleado { CodigoEmpleado = "EMP-0003", Nombres = "Rosa", Apellidos = "Díaz", SalarioBase = 50000m, Activo = false, Estado = "Inactivo" }
        };
        context.Add(usuario);
        context.AddRange(empleados);
        // Every employee, including the inactive one, gets an active contract from a year before
        // Inicio. So leaving Rosa out must come from her employee status, not from her contract.
        context.AddRange(empleados.Select(e => new Contrato { Empleado = e, TipoContrato = "Indefinido", FechaInicio = Inicio.AddYears(-1), Salario = e.SalarioBase, Estado = "Activo" }));
        await context.SaveChangesAsync();
        var session = new CurrentUserSession();
        // The session grants the NOMINA_ADMIN entry, which the service calls need.
        session.Start(usuario.UsuarioId, "nomina", "Nómina", false, [], ["NOMINA_ADMIN"]);
        return new NominaService(context, new WriteAccessGuard(), session);
    }

    [Fact]
    public async Task Nomina_del_periodo_se_genera_para_los_activos_suma_sus_detalles_y_se_paga()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = await CrearAsync(context);

        var nomina = await service.GenerarNominaGeneralAsync(Inicio, Fin, "Septiembre");

        // Only the two active employees get detail lines, and the payroll starts "Abierta" as
        // NOM-0001.
        Assert.Equal(("NOM-0001", "Abierta", 2), (nomina.NumeroNomina, nomina.Estado, nomina.Detalles.Count));
        var ana = Assert.Single(await service.ObtenerDetallesAsync(nomina.NominaId), d => d.Empleado.Nombres == "Ana");
        // AFP 2.87 %, SFS 3.04 % e ISR anual (540,000 - 416,220) x 15 % / 12.
        Assert.Equal((1291.50m, 1368.00m, 1547.25m, 40793.25m), (ana.AFP, ana.SFS, ana.ISR, ana.NetoPagar));

        // The expected gross of 76,500 is the 75,000 of base salaries plus the first two amounts
        // (1,000 + 500), so those two are added to earnings.
        await service.ActualizarDetalleAsync(ana.NominaDetalleId, 1000m, 500m, 0m, 200m);
        var detalles = await service.ObtenerDetallesAsync(nomina.NominaId);
        nomina = (await service.ObtenerPorIdAsync(nomina.NominaId))!;
        // The header totals must equal the sums over the detail lines, so editing a line must
        // recompute its payroll.
        Assert.Equal((76500m, detalles.Sum(d => d.TotalDescuentos), detalles.Sum(d => d.NetoPagar)),
            (nomina.TotalBruto, nomina.TotalDescuentos, nomina.TotalNeto));
        Assert.Equal(nomina.TotalNeto, await service.TotalNetoPeriodoAsync(Inicio, Fin));

        // Processing returns true and stores the payment date, method, reference and note on the
        // payroll.
        Assert.True(await service.ProcesarNominaAsync(nomina.NominaId, Fin, "Cheque", "CHK-0042", "Pago de septiembre"));
        nomina = (await service.ObtenerPorIdAsync(nomina.NominaId))!;
        Assert.Equal((true, "Procesada"), (nomina.Procesada, nomina.Estado));
        Assert.Equal((Fin, "Cheque", "CHK-0042", "Pago de septiembre"), (nomina.FechaPago, nomina.MetodoPago, nomina.ReferenciaPago, nomina.ObservacionPago));
        // Once the payroll is processed, its lines cannot be edited.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ActualizarDetalleAsync(ana.NominaDetalleId, 0m, 0m, 0m, 0m));
        // Regenerating the same period is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerarNominaGeneralAsync(Inicio, Fin));
        // A period moved 14 days later (15 September to 14 October) still overlaps the processed
        // one, and it is rejected too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerarNominaGeneralAsync(Inicio.AddDays(14), Fin.AddDays(14)));
        Assert.Contains(await context.AuditoriaSistema.Select(a => a.Accion).ToListAsync(), a => a == "Procesar nómina");
    }

    [Fact]
    public async Task Periodo_invertido_o_de_mas_de_un_anio_y_montos_negativos_se_rechazan()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = await CrearAsync(context);

        // Fin before Inicio is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GenerarNominaGeneralAsync(Fin, Inicio));
        // 367 days is more than a year, so this is rejected too.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GenerarNominaGeneralAsync(Inicio, Inicio.AddDays(367)));
        // Neither rejected call leaves a payroll behind.
        Assert.Empty(await service.ObtenerTodasAsync());

        var nomina = await service.GenerarNominaGeneralAsync(Inicio, Fin);
        var detalle = nomina.Detalles.First();
        // A negative amount is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ActualizarDetalleAsync(detalle.NominaDetalleId, -1m, 0m, 0m, 0m));
        // 0.005 has a third decimal, finer than the two-decimal precision of the money columns,
        // and it is rejected as well.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ActualizarDetalleAsync(detalle.NominaDetalleId, 0.005m, 0m, 0m, 0m));
    }
}
