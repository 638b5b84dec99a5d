/*
 * Saves the institution configuration through one context and rereads it through another. It
 * checks that the values persist, that the SMTP password does not, and that a single audit row
 * records the change.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Administracion;

public class ConfiguracionServiceTests
{
    [Fact]
    public async Task Configuracion_se_guarda_sin_contrasenas_y_se_lee_de_nuevo_con_auditoria()
    {
        using var db = new TestDatabase();
        // The user is seeded and its context disposed before the service runs.
        using (var seed = db.CreateDbContext())
        {
            seed.Usuarios.Add(new Usuario { NombreCompleto = "Administrador", UsuarioLogin = "admin", PasswordHash = "x" });
            await seed.SaveChangesAsync();
        }
        var session = new CurrentUserSession();
        // Id 1 is passed for the single user seeded above.
        session.Start(1, "admin", "Administrador", true, [], []);
        var permissions = new PermissionService(session);

        using (var context = db.CreateDbContext())
        {
            var service = new ConfiguracionService(context, new WriteAccessGuard(), permissions, session);
            var configuracion = await service.ObtenerConfiguracionAsync();
            // The defaults are expected to have automatic backup turned on.
            Assert.True(configuracion.BackupAutomatico);

            configuracion.NombreInstitucion = "Colegio San José";
            configuracion.PuertoSmtp = 465;
            configuracion.PasswordSmtp = "secreto";
            configuracion.Notificaciones = false;
            await service.GuardarConfiguracionAsync(configuracion);
        }

        // A new context makes the reread come from the database, not from tracked entities.
        using (var context = db.CreateDbContext())
        {
            var leida = await new ConfiguracionService(context, new WriteAccessGuard(), permissions, session).ObtenerConfiguracionAsync();
            // The SMTP password reads back empty even though one was set.
            Assert.Equal(("Colegio San José", 465, "", false), (leida.NombreInstitucion, leida.PuertoSmtp, leida.PasswordSmtp, leida.Notificaciones));
            var auditoria = Assert.Single(context.AuditoriaSistema);
            Assert.Equal("Actualizar configuración", auditoria.Accion);
            Assert.Contains("Institucion=Colegio San José", auditoria.ValorNuevo);
        }
    }
}
