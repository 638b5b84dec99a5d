/*
 * Holds the signed-in user's identity, roles and permissions for the process and answers
 * permission checks. Start replaces all of it and marks the session authenticated, Clear resets
 * it, and PermissionService reads HasPermission. Role and permission names compare without regard
 * to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIBEREN.Security;

public sealed class CurrentUserSession
{
    /// <summary>
    /// Case-insensitive sets, so "dashboard_ver" matches "DASHBOARD_VER" and entries differing only
    /// by case collapse into one.
    /// </summary>
    private readonly HashSet<string> _roles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _permissions = new(StringComparer.OrdinalIgnoreCase);

    public int UsuarioId { get; private set; }
    public string UsuarioLogin { get; private set; } = string.Empty;
    public string NombreCompleto { get; private set; } = string.Empty;
    public bool EsCuentaMaestra { get; private set; }
    public bool IsAuthenticated { get; private set; }
    public IReadOnlyCollection<string> Roles => _roles;
    public IReadOnlyCollection<string> Permissions => _permissions;

    public void Start(
        int usuarioId,
        string usuarioLogin,
        string nombreCompleto,
        bool esCuentaMaestra,
        IEnumerable<string> roles,
        IEnumerable<string> permissions)
    {
        // Zero is the signed-out value that Clear sets, so Start requires a positive id and throws
        // before changing anything otherwise.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(usuarioId);

        UsuarioId = usuarioId;
        UsuarioLogin = usuarioLogin?.Trim() ?? string.Empty;
        NombreCompleto = nombreCompleto?.Trim() ?? string.Empty;
        EsCuentaMaestra = esCuentaMaestra;
        // Emptying the sets first keeps a previous user's roles and permissions out of the new
        // session.
        _roles.Clear();
        _permissions.Clear();
        // Null, empty and whitespace-only entries are dropped.
        _roles.UnionWith(roles.Where(x => !string.IsNullOrWhiteSpace(x)));
        _permissions.UnionWith(permissions.Where(x => !string.IsNullOrWhiteSpace(x)));
        IsAuthenticated = true;
    }

    public bool HasPermission(string permissionCode)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(permissionCode))
            return false;

        // A master account passes every non-blank code, even ones absent from its permission set.
        return EsCuentaMaestra || _permissions.Contains(permissionCode);
    }

    public void Clear()
    {
        UsuarioId = 0;
        UsuarioLogin = string.Empty;
        NombreCompleto = string.Empty;
        EsCuentaMaestra = false;
        IsAuthenticated = false;
        _roles.Clear();
        _permissions.Clear();
    }
}
