/*
 * Tests `EnfermeriaService` with one seeded student and a nursing session. It checks that a care
 * visit is recorded, and that medications and supplies get their status from stock against the
 * minimum and from expiry date. It also shows that a future date or an unknown student is rejected
 * without saving.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Enfermeria;

public class EnfermeriaServiceTests
{
    /// <summary>
    /// The user is saved first so its `UsuarioId` can start the session, and the context stays open
    /// with the service.
    /// </summary>
    private static EnfermeriaService Servicio(TestDatabase db)
    {
        var context = db.CreateDbContext();
        var usuario = new Usuario { NombreCompleto = "Enfermera", UsuarioLogin = "enfermeria" };
        context.Usuarios.Add(usuario);
        context.Estudiantes.Add(new Estudiante { CodigoEstudiante = "EST-0001", Matricula = "M-1", Nombres = "Luis", Apellidos = "Gómez" });
        context.SaveChanges();
        var session = new CurrentUserSession();
        session.Start(usuario.UsuarioId, "enfermeria", "Enfermera", false, [], [PermissionCodes.NursingManage]);
        return new EnfermeriaService(context, new WriteAccessGuard(), session);
    }

    [Fact]
    public async Task Atencion_registrada_y_estados_de_medicamentos_e_insumos_segun_existencia_y_vencimiento()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db);
        var hoy = DateTime.Today;

        // The student is given by full name. The visit is dated today, which passes the date
        // check.
        await servicio.GuardarAtencionAsync(new EnfermeriaAtencionDto
        {
            Estudiante = "Luis Gómez", Motivo = "Dolor de cabeza", Diagnostico = "Cefalea leve", Fecha = hoy, Estado = "Atención"
        });
        // 3 units against a minimum of 5 makes the status "Bajo Stock".
        await servicio.GuardarMedicamentoAsync(new EnfermeriaMedicamentoDto { Nombre = "Paracetamol", Cantidad = 3, StockMinimo = 5, FechaVencimiento = hoy.AddMonths(6) });
        // Expired yesterday makes the status "Vencido", even though 20 units exceed the minimum.
        await servicio.GuardarMedicamentoAsync(new EnfermeriaMedicamentoDto { Nombre = "Ibuprofeno", Cantidad = 20, StockMinimo = 5, FechaVencimiento = hoy.AddDays(-1) });
        await servicio.GuardarInventarioAsync(new EnfermeriaInventarioDto { Articulo = "Gasas", Cantidad = 10, StockMinimo = 5 });

        var datos = await servicio.ObtenerAsync();
        var atencion = Assert.Single(datos.Atenciones);
        Assert.Equal(("ATE-0001", "Luis Gómez", "Atención"), (atencion.Codigo, atencion.Estudiante, atencion.Estado));
        // The assertion fixes both the statuses and their order.
        Assert.Equal(["Vencido", "Bajo Stock"], datos.Medicamentos.Select(x => x.Estado));
        // 10 supplies against a minimum of 5 gives "Disponible", with the first supply code
        // INS-0001.
        Assert.Equal(("INS-0001", "Disponible"), (datos.Inventario[0].Codigo, datos.Inventario[0].Estado));
        // With one expired and one low-stock medication, the inventory report shows "Revisión".
        Assert.Equal("Revisión", datos.Reportes.Single(x => x.Tipo == "Inventario").Estado);

        var paracetamol = datos.Medicamentos.Single(x => x.Nombre == "Paracetamol");
        // Passing the existing id updates that medication. 30 units against a minimum of 5 turns
        // it "Disponible".
        await servicio.GuardarMedicamentoAsync(new EnfermeriaMedicamentoDto
        {
            EnfermeriaMedicamentoId = paracetamol.EnfermeriaMedicamentoId, Nombre = "Paracetamol", Cantidad = 30, StockMinimo = 5, FechaVencimiento = hoy.AddMonths(6)
        });
        Assert.Equal("Disponible", (await servicio.ObtenerAsync()).Medicamentos.Single(x => x.Nombre == "Paracetamol").Estado);
    }

    [Fact]
    public async Task Atencion_con_fecha_futura_o_estudiante_desconocido_se_rechaza()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db);
        var atencion = new EnfermeriaAtencionDto
        {
            Estudiante = "Luis Gómez", Motivo = "Fiebre", Diagnostico = "Fiebre", Fecha = DateTime.Today.AddDays(1), Estado = "Normal"
        };

        // A visit dated tomorrow throws `ArgumentOutOfRangeException`.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => servicio.GuardarAtencionAsync(atencion));
        // The same DTO is reused, and only the fields under test change.
        atencion.Fecha = DateTime.Today;
        atencion.Estudiante = "Nadie";
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.GuardarAtencionAsync(atencion));
        // Neither rejected visit was saved.
        Assert.Empty((await servicio.ObtenerAsync()).Atenciones);
    }
}
