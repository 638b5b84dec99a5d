/*
 * Tests sign-in: the seeded master account's roles and permissions, lockout after repeated wrong
 * passwords, and a forced password change completed with a ticket. Servicio stores a user with the
 * hashed shared password and the requested flags, then builds the authentication service on the
 * same context.
 */
using System.Reflection;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Acceso;

public class AuthenticationTests
{
    private const string Clave = "Priberen-Segura-2026";

    private static AuthenticationService Servicio(TestDatabase db, string login, bool esMaestra = false, bool cambio = false)
    {
        var context = db.CreateDbContext();
        context.Usuarios.Add(new Usuario
        {
            NombreCompleto = "Usuario de prueba", UsuarioLogin = login, PasswordHash = PasswordHasher.HashPassword(Clave),
            EsCuentaMaestra = esMaestra, RequiereCambioPassword = cambio
        });
        context.SaveChanges();
        return new AuthenticationService(context, new WriteAccessGuard(), new PasswordChangeTicketStore());
    }

    [Fact]
    public async Task Cuenta_maestra_sembrada_entra_con_rol_Administrador_y_todo_el_catalogo()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db, "director", esMaestra: true);
        // La siembra de seguridad de DatabaseInitializer (su línea base previa es T-SQL).
        var seed = typeof(DatabaseInitializer).GetMethod("SeedSeguridadAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        await (Task)seed.Invoke(null, [db.CreateDbContext()])!;

        var result = await servicio.AuthenticateAsync("director", Clave);

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal(["Administrador"], result.User!.Roles);
        // The master account is expected to hold exactly as many permissions as the catalog lists.
        Assert.Equal(PermissionCodes.Catalog.Count, result.User.Permissions.Length);
    }

    [Fact]
    public async Task Contraseña_incorrecta_falla_y_al_quinto_intento_bloquea_la_cuenta()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db, "docente");

        // Every failure up to the policy maximum reports InvalidCredentials; the lock only shows
        // on the next attempt.
        for (var intento = 1; intento <= LoginSecurityPolicy.MaximumFailedAttempts; intento++)
        {
            var fallo = await servicio.AuthenticateAsync("docente", "Otra-Clave-2026");
            Assert.Equal(AuthenticationStatus.InvalidCredentials, fallo.Status);
        }

        // Even the right password is refused once the account is locked, and an unlock time is
        // reported.
        var bloqueado = await servicio.AuthenticateAsync("docente", Clave);
        Assert.Equal(AuthenticationStatus.Locked, bloqueado.Status);
        Assert.NotNull(bloqueado.LockedUntilUtc);
    }

    [Fact]
    public async Task Usuario_con_cambio_obligatorio_entra_tras_cambiar_la_contraseña_con_su_ticket()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db, "secretaria", cambio: true);

        var result = await servicio.AuthenticateAsync("secretaria", Clave);
        Assert.Equal(AuthenticationStatus.PasswordChangeRequired, result.Status);

        // The ticket from the sign-in result authorizes the change. Reusing it afterwards throws,
        // so a ticket works only once.
        await servicio.CompleteRequiredPasswordChangeAsync(result.User!.UserId, result.PasswordChangeTicket!, "Nueva-Clave-2026", "Nueva-Clave-2026");
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.CompleteRequiredPasswordChangeAsync(
            result.User.UserId, result.PasswordChangeTicket!, "Otra-Nueva-2026!", "Otra-Nueva-2026!"));

        // After the change, the new password signs in successfully.
        Assert.True((await servicio.AuthenticateAsync("secretaria", "Nueva-Clave-2026")).IsSuccess);
    }
}
