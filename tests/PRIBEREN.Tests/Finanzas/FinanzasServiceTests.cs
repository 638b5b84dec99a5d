/*
 * Tests `FinanzasService` with a cashier session and one seeded student. It covers invoices with
 * discount and surcharge paid in parts, "Pendiente" versus "Vencida" status, manual cash
 * adjustments, and accounts payable. Payments and payables are checked for how they appear in the
 * cash book.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services.Finanzas;
using Xunit;

namespace PRIBEREN.Tests.Finanzas;

public class FinanzasServiceTests
{
    /// <summary>
    /// `Hoy` is captured once, when the class is first used, and every test shares it.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;

    /// <summary>
    /// Saves the user and student, starts a session with the "FINANZAS_ADMIN" permission, and
    /// returns the generated student id for the invoice calls.
    /// </summary>
    private static async Task<(FinanzasService Service, int EstudianteId)> CrearAsync(PriberenDbContext context)
    {
        var usuario = new Usuario { NombreCompleto = "Caja", UsuarioLogin = "caja", PasswordHash = "x" };
        var estudiante = new Estudiante { CodigoEstudiante = "EST-0001", Nombres = "Ana", Apellidos = "Pérez" };
        context.AddRange(usuario, estudiante);
        await context.SaveChangesAsync();
        var session = new CurrentUserSession();
        session.Start(usuario.UsuarioId, "caja", "Caja", false, [], ["FINANZAS_ADMIN"]);
        return (new FinanzasService(context, new WriteAccessGuard(), session), estudiante.EstudianteId);
    }

    [Fact]
    public async Task Factura_con_descuento_y_mora_se_paga_en_dos_partes_hasta_Pagada()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var (service, estudianteId) = await CrearAsync(context);

        // 1000 subtotal minus a 100 discount plus a 25 surcharge gives a total of 925.
        await service.GuardarFacturaAsync(estudianteId, "Mensualidad", Hoy, Hoy.AddDays(30), 1000m, 100m, 25m, 0m);
        var factura = Assert.Single(await service.ObtenerFacturasAsync());
        // The service's total must match the shared
        // `FinancialIntegrityRules.CalculateInvoiceTotal`.
        Assert.Equal(FinancialIntegrityRules.CalculateInvoiceTotal(1000m, 100m, 25m), factura.Total);
        Assert.Equal((925m, "Pendiente", "Mensualidad", "Ana Pérez"), (factura.Total, factura.Estado, factura.Concepto, factura.Estudiante));

        // A 400 partial payment leaves the invoice "Pendiente".
        await service.RegistrarPagoAsync(factura.NumeroFactura, "Efectivo", 400m, Hoy);
        factura = Assert.Single(await service.ObtenerFacturasAsync());
        Assert.Equal((400m, "Pendiente"), (factura.Pagado, factura.Estado));
        var saldo = await service.ObtenerEstudianteFinanzasAsync("EST-0001");
        // Pending is 925 − 400 = 525, and paid is 400.
        Assert.Equal((525m, 400m), (saldo.TotalPendiente, saldo.TotalPagado));

        // 525.01 exceeds the 525 balance by one cent and is rejected. The later totals of 925 and
        // two payments show it was not recorded.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RegistrarPagoAsync(factura.NumeroFactura, "Tarjeta", 525.01m, Hoy));
        // Paying exactly the 525 balance moves the invoice to "Pagada". The extra argument is the
        // card voucher reference.
        await service.RegistrarPagoAsync(factura.NumeroFactura, "Tarjeta", 525m, Hoy, "VOUCHER-9");

        factura = Assert.Single(await service.ObtenerFacturasAsync());
        Assert.Equal((925m, "Pagada"), (factura.Pagado, factura.Estado));
        Assert.Equal(2, (await service.ObtenerPagosAsync()).Count);
        // Both payments appear in the cash book as income from "Pago", adding up to 925.
        Assert.Equal(925m, (await service.ObtenerCajaAsync()).Where(c => c.Tipo == "Ingreso" && c.Origen == "Pago").Sum(c => c.Monto));
        Assert.Equal(925m, (await service.ObtenerEstudianteFinanzasAsync("EST-0001")).TotalPagado);
    }

    [Fact]
    public async Task Descuento_mayor_que_el_subtotal_es_rechazado_sin_guardar()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var (service, estudianteId) = await CrearAsync(context);

        // A 150 discount on a 100 subtotal throws `ArgumentOutOfRangeException`.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            service.GuardarFacturaAsync(estudianteId, "Mensualidad", Hoy, Hoy.AddDays(30), 100m, 150m, 0m, 0m));
        // An amount with a third decimal place is rejected.
        Assert.Throws<ArgumentException>(() => FinancialIntegrityRules.CalculateInvoiceTotal(100.005m, 0m, 0m));
        Assert.Empty(await service.ObtenerFacturasAsync());
    }

    [Fact]
    public async Task Factura_queda_Pendiente_o_Vencida_segun_su_vencimiento()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var (service, estudianteId) = await CrearAsync(context);

        // The student is given as "id - name". An invoice dated 40 days ago comes back "Vencida".
        var vencida = await service.GuardarFacturaPorEstudianteAsync($"{estudianteId} - Ana Pérez", "Inscripción", Hoy.AddDays(-40), 500m, 0m, "Pendiente");
        // A receivable dated today stays "Pendiente", and here the student is given by code.
        var pendiente = await service.GuardarCuentaPorCobrarAsync("EST-0001", "Uniforme", Hoy, 200m);

        var facturas = await service.ObtenerFacturasAsync();
        Assert.Equal("Vencida", facturas.Single(f => f.FacturaId == vencida).Estado);
        Assert.Equal("Pendiente", facturas.Single(f => f.FacturaId == pendiente).Estado);
        // An unknown student code throws `InvalidOperationException`.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarCuentaPorCobrarAsync("EST-9999", "Uniforme", Hoy, 200m));
    }

    [Fact]
    public async Task Ajuste_de_caja_y_cuenta_por_pagar_pagada_quedan_en_el_libro_de_caja()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var (service, _) = await CrearAsync(context);

        // Lowercase "egreso" is accepted and stored as "Egreso", as the assertion below shows.
        await service.RegistrarAjusteCajaAsync("egreso", "Compra de tiza", Hoy, 50m);
        // An id of 0 creates a new payable. Lowercase "pagada" is stored as "Pagada", with the
        // full amount paid.
        var cuentaId = await service.GuardarCuentaPorPagarAsync(0, "Papelería Central", "Resmas", Hoy.AddDays(15), 300m, "pagada");
        // "Traspaso" is not a valid adjustment type.
        await Assert.ThrowsAsync<ArgumentException>(() => service.RegistrarAjusteCajaAsync("Traspaso", "Otro", Hoy, 10m));

        var cuenta = Assert.Single(await service.ObtenerCuentasPorPagarAsync());
        Assert.Equal((cuentaId, "Pagada", 300m), (cuenta.CuentaPorPagarId, cuenta.Estado, cuenta.MontoPagado));
        var caja = await service.ObtenerCajaAsync();
        // The paid payable writes its own cash entry alongside the manual adjustment.
        Assert.Equal(["AjusteManual", "CuentaPorPagar"], caja.Select(c => c.Origen).Order());
        Assert.All(caja, c => Assert.Equal(("Egreso", "Registrado"), (c.Tipo, c.Estado)));

        // Voiding the payable marks its cash entry "Anulado" instead of removing it.
        await service.AnularCuentaPorPagarAsync(cuentaId, "Duplicada");
        Assert.Equal("Anulado", (await service.ObtenerCajaAsync()).Single(c => c.Origen == "CuentaPorPagar").Estado);
    }
}
