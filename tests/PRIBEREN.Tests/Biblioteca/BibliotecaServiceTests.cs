/*
 * Drives `BibliotecaService` through a loan that is returned late: the loan reduces available
 * copies, the late return restores them and raises a fine of `LibraryIntegrityRules.DailyLateFee`
 * per day late. It also checks that an invalid due date and an out-of-stock book are rejected
 * without creating a loan.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Biblioteca;

public class BibliotecaServiceTests
{
    /// <summary>
    /// The user is saved first so its `UsuarioId` can start the session. The context stays open for
    /// as long as the service uses it.
    /// </summary>
    private static BibliotecaService Servicio(TestDatabase db)
    {
        var context = db.CreateDbContext();
        var usuario = new Usuario { NombreCompleto = "Bibliotecaria", UsuarioLogin = "biblio" };
        context.Usuarios.Add(usuario);
        context.Estudiantes.Add(new Estudiante { CodigoEstudiante = "EST-0001", Matricula = "M-1", Nombres = "Ana", Apellidos = "Pérez" });
        context.SaveChanges();
        var session = new CurrentUserSession();
        session.Start(usuario.UsuarioId, "biblio", "Bibliotecaria", false, [], [PermissionCodes.LibraryManage]);
        return new BibliotecaService(context, new WriteAccessGuard(), session);
    }

    /// <summary>
    /// The total is fixed at 2, and the caller sets how many copies are available, so 0 models a
    /// book with no copies left.
    /// </summary>
    private static BibliotecaLibroDto Libro(int disponibles) => new()
    {
        Titulo = "Cien años de soledad", Autor = "Gabriel García Márquez", Categoria = "Novela",
        ISBN = "978-0307474728", CantidadTotal = 2, CantidadDisponible = disponibles
    };

    [Fact]
    public async Task Libro_prestado_y_devuelto_con_retraso_genera_la_multa_por_dia()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db);
        await servicio.GuardarLibroAsync(Libro(2));
        var hoy = DateTime.Today;

        // The loan starts ten days ago and fell due three days ago, so it is already "Vencido".
        // The book is given by ISBN and the reader by student code.
        await servicio.RegistrarPrestamoAsync(new BibliotecaPrestamoDto
        {
            Libro = "978-0307474728", Lector = "EST-0001", FechaPrestamo = hoy.AddDays(-10), FechaVencimiento = hoy.AddDays(-3)
        });
        var prestado = await servicio.ObtenerAsync();
        Assert.Equal(1, prestado.Libros[0].CantidadDisponible);
        Assert.Equal("Vencido", prestado.Prestamos[0].Estado);

        // Returning it today is three days past the due date, so the fine is 3 × `DailyLateFee`.
        await servicio.RegistrarDevolucionAsync(prestado.Prestamos[0].PrestamoLibroId, hoy);

        var datos = await servicio.ObtenerAsync();
        // The returned loan no longer appears among the active loans.
        Assert.Empty(datos.Prestamos);
        Assert.Equal(2, datos.Libros[0].CantidadDisponible);
        Assert.Equal("Con Retraso", datos.Devoluciones[0].Condicion);
        var multa = Assert.Single(datos.Multas);
        Assert.Equal(3 * LibraryIntegrityRules.DailyLateFee, multa.Monto);
        // The first fine gets code MUL-0001 and starts as "Pendiente".
        Assert.Equal(("MUL-0001", "Ana Pérez", "Pendiente"), (multa.Codigo, multa.Lector, multa.Estado));
    }

    [Fact]
    public async Task Prestamo_sin_ejemplares_o_con_vencimiento_anterior_se_rechaza()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db);
        await servicio.GuardarLibroAsync(Libro(0));
        var hoy = DateTime.Today;

        // A due date equal to the loan date throws `ArgumentOutOfRangeException`. That check fires
        // even though the book also has no copies.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => servicio.RegistrarPrestamoAsync(new BibliotecaPrestamoDto
        {
            Libro = "978-0307474728", Lector = "EST-0001", FechaPrestamo = hoy, FechaVencimiento = hoy
        }));
        // A valid due date then reaches the availability check, and its message is compared word
        // for word.
        var agotado = await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.RegistrarPrestamoAsync(new BibliotecaPrestamoDto
        {
            Libro = "978-0307474728", Lector = "EST-0001", FechaPrestamo = hoy, FechaVencimiento = hoy.AddDays(7)
        }));
        Assert.Equal("El libro seleccionado no tiene ejemplares disponibles.", agotado.Message);
        Assert.Empty((await servicio.ObtenerAsync()).Prestamos);
    }
}
