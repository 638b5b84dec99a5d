/*
 * Thin layer over the shared session: HasPermission answers with a bool, while Demand throws
 * UnauthorizedAccessException.
 */
namespace PRIBEREN.Security;

public sealed class PermissionService
{
    private readonly CurrentUserSession _session;

    public PermissionService(CurrentUserSession session)
    {
        _session = session;
    }

    public bool IsAuthenticated => _session.IsAuthenticated;

    public bool HasPermission(string permissionCode) => _session.HasPermission(permissionCode);

    public void Demand(string permissionCode)
    {
        // Checked first and on its own, so an unauthenticated caller gets a different message from
        // one lacking the permission.
        if (!_session.IsAuthenticated)
            throw new UnauthorizedAccessException("La sesión no está autenticada.");

        if (!_session.HasPermission(permissionCode))
            throw new UnauthorizedAccessException($"El usuario actual no tiene el permiso requerido: {permissionCode}.");
    }
}
