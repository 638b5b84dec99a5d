/*
 * Runs `SeguridadService` against a SQLite test database, using a session that holds
 * `PermissionCodes.SecurityManage`. The first test seeds a user with a role plus three audit
 * entries, then checks how login events become access rows. The second test checks that bad input,
 * or a session without the permission, throws before anything is saved.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services.Seguridad;
using Xunit;

namespace PRIBEREN.Tests.Administracion;

public class SeguridadServiceTests
{
    /// <summary>
    /// The session starts with the security-management permission, and `PermissionService` reads it
    /// from that session. Both tests reuse this setup.
    /// </summary>
    private static PermissionService Admin()
    {
        var session = new CurrentUserSession();
        session.Start(1, "admin", "Administrador", false, ["Administrador"], [PermissionCodes.SecurityManage]);
        return new PermissionService(session);
    }

    [Fact]
    public async Task Accesos_se_leen_de_la_auditoria_con_usuario_rol_y_resultado()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var rol = new Rol { NombreRol = "Secretaría" };
        rol.RolPermisos.Add(new RolPermiso { Permiso = new Permiso { Codigo = "ESTUDIANTES_ADMIN", NombrePermiso = "Administrar estudiantes", Modulo = "Estudiantes" } });
        var usuario = new Usuario { NombreCompleto = "Ana Pérez", UsuarioLogin = "ana", PasswordHash = "x" };
        usuario.UsuarioRoles.Add(new UsuarioRol { Rol = rol });
        context.Usuarios.Add(usuario);
        // Saving here generates `UsuarioId` before the audit rows below refer to it.
        await context.SaveChangesAsync();
        // Only the two login entries are accesses. "Crear Usuario" comes from the same user and
        // module but is not returned, which gives a count of 2.
        context.AuditoriaSistema.AddRange(
            new AuditoriaSistema { UsuarioId = usuario.UsuarioId, Modulo = "Seguridad", Accion = "Inicio de sesión", Equipo = "PC-1", Fecha = DateTime.Now.AddMinutes(-5) },
            new AuditoriaSistema { Modulo = "Seguridad", Accion = "Inicio de sesión rechazado", IpAddress = "local", Fecha = DateTime.Now },
            new AuditoriaSistema { UsuarioId = usuario.UsuarioId, Modulo = "Seguridad", Accion = "Crear Usuario", Fecha = DateTime.Now });
        await context.SaveChangesAsync();
        var service = new SeguridadService(context, new WriteAccessGuard(), Admin());

        var accesos = await service.ObtenerAccesosAsync();

        Assert.Equal(2, accesos.Count);
        // The rejected entry has the latest time, so it comes first. It has no user, so it shows
        // "Usuario no identificado", and its stored IP "local" is kept as is.
        Assert.Equal(("Usuario no identificado", "Rechazado", "local"), (accesos[0].Usuario, accesos[0].Resultado, accesos[0].IP));
        // The successful login has no stored IP and shows "Local". The user is reported by login
        // name, and the machine comes from `Equipo`.
        Assert.Equal(("ana", "Exitoso", "Local", "PC-1"), (accesos[1].Usuario, accesos[1].Resultado, accesos[1].IP, accesos[1].Equipo));
    }

    [Fact]
    public async Task Entrada_invalida_o_sin_permiso_se_rechaza_antes_de_llegar_a_SQL()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = new SeguridadService(context, new WriteAccessGuard(), Admin());

        // The address "no-es-correo" is rejected as an email before any write.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CrearUsuarioAsync("Ana", "ana", "no-es-correo", "hash", "Activo", true, "Secretaría"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.GuardarRolAsync(0, "Secretaría", "", "Suspendido"));
        // Assigning with these ids throws `ArgumentOutOfRangeException`.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.AsignarPermisoARolAsync(0, 3));

        // This session is never started, so it has no permissions, and even reading accesses
        // throws `UnauthorizedAccessException`.
        var sinPermiso = new SeguridadService(context, new WriteAccessGuard(), new PermissionService(new CurrentUserSession()));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => sinPermiso.ObtenerAccesosAsync());
    }
}
