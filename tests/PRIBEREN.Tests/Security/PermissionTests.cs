/*
 * Checks that PermissionService answers from CurrentUserSession, and that a session grants nothing
 * before Start or after Clear.
 */
using PRIBEREN.Security;
using Xunit;

namespace PRIBEREN.Tests.Security;

public class PermissionTests
{
    [Fact]
    public void Demand_rechaza_sin_sesion_y_sin_permiso_y_acepta_el_permiso_concedido()
    {
        var session = new CurrentUserSession();
        var permissions = new PermissionService(session);

        // Without a started session, even a permission the user will later get is refused.
        Assert.Throws<UnauthorizedAccessException>(() => permissions.Demand(PermissionCodes.StudentsManage));

        session.Start(3, "secretaria", "Secretaría", false, ["Secretaría"], [PermissionCodes.StudentsManage]);

        // The raw code string is accepted, so demands match the stored codes as plain text.
        permissions.Demand("estudiantes_admin");
        Assert.False(permissions.HasPermission(PermissionCodes.SecurityManage));
        Assert.Throws<UnauthorizedAccessException>(() => permissions.Demand(PermissionCodes.SecurityManage));
    }

    [Fact]
    public void Cuenta_maestra_tiene_todo_permiso_hasta_cerrar_la_sesion()
    {
        var session = new CurrentUserSession();
        // The true flag grants every permission even with empty role and permission lists.
        session.Start(1, "admin", "Administrador", true, [], []);

        Assert.True(session.HasPermission(PermissionCodes.PayrollManage));

        session.Clear();
        Assert.False(session.HasPermission(PermissionCodes.PayrollManage));
    }
}
