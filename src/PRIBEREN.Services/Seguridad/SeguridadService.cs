/*
 * Manages users, roles, role permissions, permissions and audit rows in a SQL Server database.
 * Most of the work is hand-written T-SQL run on the Entity Framework context's connection, and one
 * LINQ query reads sign-in history. Every public method reaches DemandSecurityRead, which demands
 * SEGURIDAD_ADMIN, before it touches the database. Writes go through EjecutarAsync, which also
 * asks the write guard. Rules such as unique logins, the protected master account and the
 * Administrador role are checked inside each batch and raised with THROW, so callers see them as
 * provider exceptions. Each query opens the shared connection only if it is closed, and closes it
 * only if it opened it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services.Seguridad
{
    /// <summary>
    /// Holds no state beyond its three dependencies, so every consistency rule lives in the
    /// database or in the checks at the top of each SQL batch.
    /// </summary>
    public class SeguridadService
    {
        /// <summary>
        /// Supplies both the raw DbConnection used by most methods and the AuditoriaSistema set
        /// that ObtenerAccesosAsync queries with LINQ.
        /// </summary>
        private readonly PriberenDbContext _context;

        /// <summary>
        /// Consulted only in EjecutarAsync, so write access is demanded for every data change but
        /// never for reads.
        /// </summary>
        private readonly WriteAccessGuard _writeGuard;

        /// <summary>
        /// Used only through DemandSecurityRead, always with the SEGURIDAD_ADMIN code.
        /// </summary>
        private readonly PermissionService _permissions;

        public SeguridadService(
            PriberenDbContext context,
            WriteAccessGuard writeGuard,
            PermissionService permissions)
        {
            _context = context;
            _writeGuard = writeGuard;
            _permissions = permissions;
        }

        /// <summary>
        /// Returns one row per user, ordered by full name, with all of the user's role names
        /// joined. The LEFT JOINs keep users with no role; for them STRING_AGG yields NULL and
        /// ISNULL turns it into an empty Rol. A user with roles Admin and Caja gets "Admin, Caja",
        /// and one with no roles gets "".
        /// </summary>
        public async Task<List<UsuarioSeguridadDto>> ObtenerUsuariosAsync()
        {
            DemandSecurityRead();

            var lista = new List<UsuarioSeguridadDto>();

            var connection = _context.Database.GetDbConnection();
            // cerrarConexion is true only when this call opened the connection. The finally block
            // closes it only in that case, so a connection that was already open stays open for
            // its owner.
            var cerrarConexion = await AbrirConexionSiEsNecesarioAsync(connection);

            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = @"
SELECT
    u.UsuarioId,
    u.NombreCompleto,
    u.UsuarioLogin,
    ISNULL(u.Correo, '') AS Correo,
    ISNULL(STRING_AGG(r.NombreRol, ', '), '') AS Rol,
    u.Activo,
    u.Bloqueado,
    u.UltimoAcceso,
    u.RequiereCambioPassword
FROM dbo.Usuarios u
LEFT JOIN dbo.UsuarioRoles ur ON u.UsuarioId = ur.UsuarioId
LEFT JOIN dbo.Roles r ON ur.RolId = r.RolId
GROUP BY
    u.UsuarioId,
    u.NombreCompleto,
    u.UsuarioLogin,
    u.Correo,
    u.Activo,
    u.Bloqueado,
    u.UltimoAcceso,
    u.RequiereCambioPassword
ORDER BY u.NombreCompleto;";

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // Ordinals follow the SELECT list. Correo and Rol are wrapped in ISNULL, so
                    // GetString can read them directly. UltimoAcceso can be NULL and is checked
                    // with IsDBNull before GetDateTime.
                    lista.Add(
                        new UsuarioSeguridadDto
                        {
                            UsuarioId = reader.GetInt32(0),
                            NombreCompleto = reader.GetString(1),
                            UsuarioLogin = reader.GetString(2),
                            Correo = reader.GetString(3),
                            Rol = reader.GetString(4),
                            Activo = reader.GetBoolean(5),
                            Bloqueado = reader.GetBoolean(6),
                            UltimoAcceso = reader.IsDBNull(7)
                                ? null
                                : reader.GetDateTime(7),
                            RequiereCambioPassword = reader.GetBoolean(8)
                        });
                }
            }
            finally
            {
                if (cerrarConexion)
                {
                    await connection.CloseAsync();
                }
            }

            return lista;
        }

        /// <summary>
        /// Updates a user's details, state and single role in one batch. The user id is validated,
        /// and the text fields are normalized with the length limits shown (150, 100, 100) before
        /// the SQL runs.
        /// </summary>
        public async Task ActualizarUsuarioBasicoAsync(
            int usuarioId,
            string nombreCompleto,
            string usuarioLogin,
            string correo,
            string estado,
            bool requiereCambioPassword,
            string nombreRol)
        {
            usuarioId = SeguridadInputValidator.ValidateId(usuarioId, nameof(usuarioId));
            nombreCompleto = SeguridadInputValidator.NormalizeRequired(nombreCompleto, nameof(nombreCompleto), 150);
            usuarioLogin = SeguridadInputValidator.NormalizeRequired(usuarioLogin, nameof(usuarioLogin), 100);
            correo = SeguridadInputValidator.NormalizeEmail(correo);
            estado = SeguridadInputValidator.NormalizeEstadoUsuario(estado);
            nombreRol = SeguridadInputValidator.NormalizeRequired(nombreRol, nameof(nombreRol), 100);

            // estado maps to two flags. "Bloqueado" gives Bloqueado=1 with Activo=1. "Inactivo"
            // gives Activo=0 with Bloqueado=0. Any other normalized value gives Activo=1 with
            // Bloqueado=0.
            var bloqueado = estado == "Bloqueado";
            var activo = estado != "Inactivo";

            var parametros = new Dictionary<string, object>
            {
                ["@UsuarioId"] = usuarioId,
                ["@NombreCompleto"] = nombreCompleto,
                ["@UsuarioLogin"] = usuarioLogin,
                ["@Correo"] = correo,
                ["@Activo"] = activo,
                ["@Bloqueado"] = bloqueado,
                ["@RequiereCambioPassword"] = requiereCambioPassword,
                ["@NombreRol"] = nombreRol
            };

            // The batch rejects three cases: disabling or blocking the master account (51001); a
            // login or non-empty email used by another user (51002, 51004); and a missing or
            // inactive role (51005). All checks come before the writes, and THROW ends the batch,
            // so a failed check leaves the row untouched. On success, IntentosFallidos rises to at
            // least 5 when blocking (2 becomes 5, 7 stays 7) and drops to 0 when unblocking.
            // BloqueadoHasta is cleared, and the user's role rows are replaced by exactly one row
            // for the named role.
            await EjecutarAsync(                @"
IF EXISTS (SELECT 1 FROM dbo.Usuarios WHERE UsuarioId = @UsuarioId AND EsCuentaMaestra = 1)
   AND (@Activo = 0 OR @Bloqueado = 1)
BEGIN
    THROW 51001, 'La cuenta maestra no puede desactivarse ni bloquearse.', 1;
END;

IF EXISTS (SELECT 1 FROM dbo.Usuarios WHERE UsuarioLogin = @UsuarioLogin AND UsuarioId <> @UsuarioId)
    THROW 51002, 'Ya existe otro usuario con ese login.', 1;

IF NULLIF(@Correo, '') IS NOT NULL
   AND EXISTS (SELECT 1 FROM dbo.Usuarios WHERE Correo = @Correo AND UsuarioId <> @UsuarioId)
    THROW 51004, 'Ya existe otro usuario con ese correo.', 1;

IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE NombreRol = @NombreRol AND Activo = 1)
    THROW 51005, 'El rol seleccionado no existe o está inactivo.', 1;

UPDATE dbo.Usuarios
SET
    NombreCompleto = @NombreCompleto,
    UsuarioLogin = @UsuarioLogin,
    Correo = NULLIF(@Correo, ''),
    Activo = @Activo,
    Bloqueado = @Bloqueado,
    IntentosFallidos = CASE
        WHEN @Bloqueado = 1 AND IntentosFallidos < 5 THEN 5
        WHEN @Bloqueado = 0 THEN 0
        ELSE IntentosFallidos
    END,
    BloqueadoHasta = NULL,
    RequiereCambioPassword = @RequiereCambioPassword
WHERE UsuarioId = @UsuarioId;

DECLARE @RolId INT;

SELECT @RolId = RolId
FROM dbo.Roles
WHERE NombreRol = @NombreRol;

IF @RolId IS NOT NULL
BEGIN
    DELETE FROM dbo.UsuarioRoles
    WHERE UsuarioId = @UsuarioId;

    INSERT INTO dbo.UsuarioRoles (UsuarioId, RolId, FechaAsignacion)
    VALUES (@UsuarioId, @RolId, SYSUTCDATETIME());
END;",
                parametros);
        }

        /// <summary>
        /// Creates a user with one role in a single batch. passwordHash arrives already computed
        /// and is only normalized here, up to 512 characters.
        /// </summary>
        public async Task CrearUsuarioAsync(string nombreCompleto, string usuarioLogin, string correo, string passwordHash, string estado, bool requiereCambioPassword, string nombreRol)
        {
            nombreCompleto = SeguridadInputValidator.NormalizeRequired(nombreCompleto, nameof(nombreCompleto), 150);
            usuarioLogin = SeguridadInputValidator.NormalizeRequired(usuarioLogin, nameof(usuarioLogin), 100);
            correo = SeguridadInputValidator.NormalizeEmail(correo);
            passwordHash = SeguridadInputValidator.NormalizeRequired(passwordHash, nameof(passwordHash), 512);
            estado = SeguridadInputValidator.NormalizeEstadoUsuario(estado);
            nombreRol = SeguridadInputValidator.NormalizeRequired(nombreRol, nameof(nombreRol), 100);

            // Same state-to-flag mapping as ActualizarUsuarioBasicoAsync: only "Inactivo" clears
            // Activo, and only "Bloqueado" sets Bloqueado.
            var bloqueado = estado == "Bloqueado";
            var activo = estado != "Inactivo";

            // The role is resolved first, and only active roles count. Login and email uniqueness
            // are then checked across all users; the email check is skipped when the email is
            // empty, and an empty email is stored as NULL. EsCuentaMaestra is always inserted as
            // 0, and a user created blocked starts with IntentosFallidos 5. SCOPE_IDENTITY returns
            // the identity produced by the INSERT in this same batch, which links the new
            // UsuarioRoles row to the new user.
            await EjecutarAsync(                @"
DECLARE @RolId INT;

SELECT @RolId = RolId
FROM dbo.Roles
WHERE NombreRol = @NombreRol
  AND Activo = 1;

IF @RolId IS NULL
    THROW 51001, 'El rol seleccionado no existe o está inactivo.', 1;

IF EXISTS (SELECT 1 FROM dbo.Usuarios WHERE UsuarioLogin = @UsuarioLogin)
    THROW 51002, 'Ya existe un usuario con ese login.', 1;

IF NULLIF(@Correo, '') IS NOT NULL
   AND EXISTS (SELECT 1 FROM dbo.Usuarios WHERE Correo = @Correo)
    THROW 51004, 'Ya existe un usuario con ese correo.', 1;

INSERT INTO dbo.Usuarios
(
    NombreCompleto,
    UsuarioLogin,
    Correo,
    PasswordHash,
    Activo,
    Bloqueado,
    IntentosFallidos,
    BloqueadoHasta,
    RequiereCambioPassword,
    EsCuentaMaestra,
    FechaCreacion
)
VALUES
(
    @NombreCompleto,
    @UsuarioLogin,
    NULLIF(@Correo, ''),
    @PasswordHash,
    @Activo,
    @Bloqueado,
    CASE WHEN @Bloqueado = 1 THEN 5 ELSE 0 END,
    NULL,
    @RequiereCambioPassword,
    0,
    SYSDATETIME()
);

DECLARE @UsuarioId INT = CONVERT(INT, SCOPE_IDENTITY());

INSERT INTO dbo.UsuarioRoles (UsuarioId, RolId, FechaAsignacion)
VALUES (@UsuarioId, @RolId, SYSDATETIME());",
                new Dictionary<string, object>
                {
                    ["@NombreCompleto"] = nombreCompleto,
                    ["@UsuarioLogin"] = usuarioLogin,
                    ["@Correo"] = correo,
                    ["@PasswordHash"] = passwordHash,
                    ["@Activo"] = activo,
                    ["@Bloqueado"] = bloqueado,
                    ["@RequiereCambioPassword"] = requiereCambioPassword,
                    ["@NombreRol"] = nombreRol
                });
        }

        public async Task ActualizarPasswordAsync(
            int usuarioId,
            string passwordHash,
            bool requiereCambioPassword)
        {
            usuarioId = SeguridadInputValidator.ValidateId(usuarioId, nameof(usuarioId));
            passwordHash = SeguridadInputValidator.NormalizeRequired(passwordHash, nameof(passwordHash), 512);

            await EjecutarAsync(                @"
UPDATE dbo.Usuarios
SET
    PasswordHash = @PasswordHash,
    RequiereCambioPassword = @RequiereCambioPassword,
    IntentosFallidos = 0,
    BloqueadoHasta = NULL
WHERE UsuarioId = @UsuarioId;

IF @@ROWCOUNT = 0
    THROW 51003, 'El usuario seleccionado ya no existe.', 1;",
                new Dictionary<string, object>
                {
                    ["@UsuarioId"] = usuarioId,
                    ["@PasswordHash"] = passwordHash,
                    ["@RequiereCambioPassword"] = requiereCambioPassword
                });
        }

        /// <summary>
        /// Sets Bloqueado and forces Activo=1, which moves the user out of the Inactivos count and
        /// into Bloqueados; failed attempts rise to at least 5. The master account is refused with
        /// 51001. An id with no matching row updates nothing and raises no error.
        /// </summary>
        public async Task BloquearUsuarioAsync(int usuarioId)
        {
            usuarioId = SeguridadInputValidator.ValidateId(usuarioId, nameof(usuarioId));

            await EjecutarAsync(                @"
IF EXISTS (SELECT 1 FROM dbo.Usuarios WHERE UsuarioId = @UsuarioId AND EsCuentaMaestra = 1)
    THROW 51001, 'La cuenta maestra no puede bloquearse.', 1;

UPDATE dbo.Usuarios
SET
    Bloqueado = 1,
    Activo = 1,
    IntentosFallidos = CASE WHEN IntentosFallidos < 5 THEN 5 ELSE IntentosFallidos END,
    BloqueadoHasta = NULL
WHERE UsuarioId = @UsuarioId;",
                new Dictionary<string, object>
                {
                    ["@UsuarioId"] = usuarioId
                });
        }

        /// <summary>
        /// Counts every user row regardless of its flags.
        /// </summary>
        public async Task<int> TotalUsuariosAsync()
        {
            DemandSecurityRead();

            return await EjecutarEscalarIntAsync(
                "SELECT COUNT(1) FROM dbo.Usuarios;");
        }

        public async Task<int> TotalUsuariosActivosAsync()
        {
            DemandSecurityRead();

            return await EjecutarEscalarIntAsync(
                "SELECT COUNT(1) FROM dbo.Usuarios WHERE Activo = 1 AND Bloqueado = 0;");
        }

        /// <summary>
        /// Together with the active and blocked counts, this splits the users three ways:
        /// Bloqueado=1 whatever Activo is; Bloqueado=0 with Activo=1; and Bloqueado=0 with
        /// Activo=0. For example, 10 users with 2 blocked and 3 unblocked but inactive give 5
        /// active, 3 inactive and 2 blocked, which sum to TotalUsuariosAsync.
        /// </summary>
        public async Task<int> TotalUsuariosInactivosAsync()
        {
            DemandSecurityRead();

            return await EjecutarEscalarIntAsync(
                "SELECT COUNT(1) FROM dbo.Usuarios WHERE Activo = 0 AND Bloqueado = 0;");
        }

        public async Task<int> TotalUsuariosBloqueadosAsync()
        {
            DemandSecurityRead();

            return await EjecutarEscalarIntAsync(
                "SELECT COUNT(1) FROM dbo.Usuarios WHERE Bloqueado = 1;");
        }

        /// <summary>
        /// Lists all roles, active and inactive, ordered by name. Tipo is the constant "Sistema"
        /// for every row. Descripcion is wrapped in ISNULL, and FechaCreacion is read directly;
        /// GuardarRolAsync always sets FechaCreacion when it inserts a role.
        /// </summary>
        public async Task<List<RolSeguridadDto>> ObtenerRolesAsync()
        {
            DemandSecurityRead();

            var lista = new List<RolSeguridadDto>();

            var connection = _context.Database.GetDbConnection();
            var cerrarConexion = await AbrirConexionSiEsNecesarioAsync(connection);

            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = @"
SELECT
    RolId,
    NombreRol,
    ISNULL(Descripcion, '') AS Descripcion,
    Activo,
    FechaCreacion
FROM dbo.Roles
ORDER BY NombreRol;";

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    lista.Add(
                        new RolSeguridadDto
                        {
                            RolId = reader.GetInt32(0),
                            Nombre = reader.GetString(1),
                            Descripcion = reader.GetString(2),
                            Tipo = "Sistema",
                            Activo = reader.GetBoolean(3),
                            FechaCreacion = reader.GetDateTime(4)
                        });
                }
            }
            finally
            {
                if (cerrarConexion)
                {
                    await connection.CloseAsync();
                }
            }

            return lista;
        }

        /// <summary>
        /// Creates or updates a role depending on rolId. A duplicate name raises 51006, and an
        /// empty description is stored as NULL.
        /// </summary>
        public async Task GuardarRolAsync(
            int rolId,
            string nombreRol,
            string descripcion,
            string estado)
        {
            nombreRol = SeguridadInputValidator.NormalizeRequired(nombreRol, nameof(nombreRol), 100);
            descripcion = SeguridadInputValidator.NormalizeOptional(descripcion, nameof(descripcion), 250);
            estado = SeguridadInputValidator.NormalizeEstadoBasico(estado);

            // Only the normalized value "Activo" makes the role active; any other state value
            // saves it as inactive.
            var activo = estado == "Activo";

            // A rolId of zero or less means a new role, so ValidateId is applied only on the
            // update path below.
            if (rolId <= 0)
            {
                await EjecutarAsync(                    @"
IF EXISTS (SELECT 1 FROM dbo.Roles WHERE NombreRol = @NombreRol)
    THROW 51006, 'Ya existe un rol con ese nombre.', 1;

INSERT INTO dbo.Roles (NombreRol, Descripcion, Activo, FechaCreacion)
VALUES (@NombreRol, NULLIF(@Descripcion, ''), @Activo, SYSUTCDATETIME());",
                    new Dictionary<string, object>
                    {
                        ["@NombreRol"] = nombreRol,
                        ["@Descripcion"] = descripcion,
                        ["@Activo"] = activo
                    });

                return;
            }

            rolId = SeguridadInputValidator.ValidateId(rolId, nameof(rolId));

            // The name check excludes the role itself, so saving a role with its current name
            // passes. The Administrador guard matches the stored name together with @Activo = 0,
            // so that role can still be edited as long as it stays active.
            await EjecutarAsync(                @"
IF EXISTS (SELECT 1 FROM dbo.Roles WHERE NombreRol = @NombreRol AND RolId <> @RolId)
    THROW 51006, 'Ya existe otro rol con ese nombre.', 1;

IF EXISTS (SELECT 1 FROM dbo.Roles WHERE RolId = @RolId AND NombreRol = N'Administrador' AND @Activo = 0)
    THROW 51007, 'El rol Administrador no puede desactivarse.', 1;

UPDATE dbo.Roles
SET
    NombreRol = @NombreRol,
    Descripcion = NULLIF(@Descripcion, ''),
    Activo = @Activo
WHERE RolId = @RolId;",
                new Dictionary<string, object>
                {
                    ["@RolId"] = rolId,
                    ["@NombreRol"] = nombreRol,
                    ["@Descripcion"] = descripcion,
                    ["@Activo"] = activo
                });
        }

        /// <summary>
        /// Only flips Activo; the role's user assignments and permission links stay in place. The
        /// role named Administrador is refused with 51007, and an unknown id updates nothing
        /// without error.
        /// </summary>
        public async Task DesactivarRolAsync(int rolId)
        {
            rolId = SeguridadInputValidator.ValidateId(rolId, nameof(rolId));

            await EjecutarAsync(                @"
IF EXISTS (SELECT 1 FROM dbo.Roles WHERE RolId = @RolId AND NombreRol = N'Administrador')
    THROW 51007, 'El rol Administrador no puede desactivarse.', 1;

UPDATE dbo.Roles
SET Activo = 0
WHERE RolId = @RolId;",
                new Dictionary<string, object>
                {
                    ["@RolId"] = rolId
                });
        }

        /// <summary>
        /// Lists every role-permission link together with both sides' Activo flags, so links to
        /// inactive roles or permissions still appear and the caller can tell them apart. The INNER
        /// JOINs drop links whose role or permission row is missing. Rows are ordered by role, then
        /// module, then permission name.
        /// </summary>
        public async Task<List<RolPermisoSeguridadDto>> ObtenerRolPermisosAsync()
        {
            DemandSecurityRead();

            var lista = new List<RolPermisoSeguridadDto>();

            var connection = _context.Database.GetDbConnection();
            var cerrarConexion = await AbrirConexionSiEsNecesarioAsync(connection);

            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = @"
SELECT
    rp.RolPermisoId,
    r.RolId,
    r.NombreRol,
    p.PermisoId,
    p.Codigo,
    p.NombrePermiso,
    p.Modulo,
    rp.FechaAsignacion,
    r.Activo AS RolActivo,
    p.Activo AS PermisoActivo
FROM dbo.RolPermisos rp
INNER JOIN dbo.Roles r ON rp.RolId = r.RolId
INNER JOIN dbo.Permisos p ON rp.PermisoId = p.PermisoId
ORDER BY r.NombreRol, p.Modulo, p.NombrePermiso;";

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    lista.Add(
                        new RolPermisoSeguridadDto
                        {
                            RolPermisoId = reader.GetInt32(0),
                            RolId = reader.GetInt32(1),
                            NombreRol = reader.GetString(2),
                            PermisoId = reader.GetInt32(3),
                            Codigo = reader.GetString(4),
                            NombrePermiso = reader.GetString(5),
                            Modulo = reader.GetString(6),
                            FechaAsignacion = reader.GetDateTime(7),
                            RolActivo = reader.GetBoolean(8),
                            PermisoActivo = reader.GetBoolean(9)
                        });
                }
            }
            finally
            {
                if (cerrarConexion)
                {
                    await connection.CloseAsync();
                }
            }

            return lista;
        }


        /// <summary>
        /// Same columns and mapping as ObtenerRolPermisosAsync, filtered to one role through a
        /// parameter and ordered by module and name. A role with no links returns an empty list.
        /// </summary>
        public async Task<List<RolPermisoSeguridadDto>> ObtenerPermisosDeRolAsync(int rolId)
        {
            DemandSecurityRead();

            var lista = new List<RolPermisoSeguridadDto>();

            var connection = _context.Database.GetDbConnection();
            var cerrarConexion = await AbrirConexionSiEsNecesarioAsync(connection);

            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = @"
SELECT
    rp.RolPermisoId,
    r.RolId,
    r.NombreRol,
    p.PermisoId,
    p.Codigo,
    p.NombrePermiso,
    p.Modulo,
    rp.FechaAsignacion,
    r.Activo AS RolActivo,
    p.Activo AS PermisoActivo
FROM dbo.RolPermisos rp
INNER JOIN dbo.Roles r ON rp.RolId = r.RolId
INNER JOIN dbo.Permisos p ON rp.PermisoId = p.PermisoId
WHERE r.RolId = @RolId
ORDER BY p.Modulo, p.NombrePermiso;";

                // Parameters are attached after the command text is set and before execution.
                // AgregarParametros sends any null value as DBNull.
                AgregarParametros(
                    command,
                    new Dictionary<string, object>
                    {
                        ["@RolId"] = rolId
                    });

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    lista.Add(
                        new RolPermisoSeguridadDto
                        {
                            RolPermisoId = reader.GetInt32(0),
                            RolId = reader.GetInt32(1),
                            NombreRol = reader.GetString(2),
                            PermisoId = reader.GetInt32(3),
                            Codigo = reader.GetString(4),
                            NombrePermiso = reader.GetString(5),
                            Modulo = reader.GetString(6),
                            FechaAsignacion = reader.GetDateTime(7),
                            RolActivo = reader.GetBoolean(8),
                            PermisoActivo = reader.GetBoolean(9)
                        });
                }
            }
            finally
            {
                if (cerrarConexion)
                {
                    await connection.CloseAsync();
                }
            }

            return lista;
        }

        /// <summary>
        /// Adds a link only when both the role and the permission exist and are active (51008,
        /// 51009). An existing pair is left as it is, so calling this twice still leaves a single
        /// row.
        /// </summary>
        public async Task AsignarPermisoARolAsync(int rolId, int permisoId)
        {
            rolId = SeguridadInputValidator.ValidateId(rolId, nameof(rolId));
            permisoId = SeguridadInputValidator.ValidateId(permisoId, nameof(permisoId));

            await EjecutarAsync(                @"
IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE RolId = @RolId AND Activo = 1)
    THROW 51008, 'El rol seleccionado no existe o está inactivo.', 1;

IF NOT EXISTS (SELECT 1 FROM dbo.Permisos WHERE PermisoId = @PermisoId AND Activo = 1)
    THROW 51009, 'El permiso seleccionado no existe o está inactivo.', 1;

IF NOT EXISTS
(
    SELECT 1
    FROM dbo.RolPermisos
    WHERE RolId = @RolId
      AND PermisoId = @PermisoId
)
BEGIN
    INSERT INTO dbo.RolPermisos (RolId, PermisoId, FechaAsignacion)
    VALUES (@RolId, @PermisoId, SYSUTCDATETIME());
END;",
                new Dictionary<string, object>
                {
                    ["@RolId"] = rolId,
                    ["@PermisoId"] = permisoId
                });
        }

        public async Task QuitarPermisoDeRolAsync(int rolId, int permisoId)
        {
            rolId = SeguridadInputValidator.ValidateId(rolId, nameof(rolId));
            permisoId = SeguridadInputValidator.ValidateId(permisoId, nameof(permisoId));

            await EjecutarAsync(                @"
IF EXISTS
(
    SELECT 1
    FROM dbo.Roles r
    INNER JOIN dbo.Permisos p ON p.PermisoId = @PermisoId
    WHERE r.RolId = @RolId
      AND r.NombreRol = N'Administrador'
      AND p.Codigo = @SecurityManageCode
)
    THROW 51010, 'No se puede retirar el permiso principal de seguridad al rol Administrador.', 1;

DELETE FROM dbo.RolPermisos
WHERE RolId = @RolId
  AND PermisoId = @PermisoId;",
                new Dictionary<string, object>
                {
                    ["@RolId"] = rolId,
                    ["@PermisoId"] = permisoId,
                    ["@SecurityManageCode"] = "SEGURIDAD_ADMIN"
                });
        }

        /// <summary>
        /// Counts raw link rows, including those belonging to inactive roles or permissions.
        /// </summary>
        public async Task<int> TotalPermisosAsignadosAsync()
        {
            DemandSecurityRead();

            return await EjecutarEscalarIntAsync(
                "SELECT COUNT(1) FROM dbo.RolPermisos;");
        }

        /// <summary>
        /// Lists all permissions ordered by module and name, with a NULL description read as an
        /// empty string.
        /// </summary>
        public async Task<List<PermisoSeguridadDto>> ObtenerPermisosAsync()
        {
            DemandSecurityRead();

            var lista = new List<PermisoSeguridadDto>();

            var connection = _context.Database.GetDbConnection();
            var cerrarConexion = await AbrirConexionSiEsNecesarioAsync(connection);

            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = @"
SELECT
    PermisoId,
    Codigo,
    NombrePermiso,
    Modulo,
    ISNULL(Descripcion, '') AS Descripcion,
    Activo
FROM dbo.Permisos
ORDER BY Modulo, NombrePermiso;";

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    lista.Add(
                        new PermisoSeguridadDto
                        {
                            PermisoId = reader.GetInt32(0),
                            Codigo = reader.GetString(1),
                            Nombre = reader.GetString(2),
                            Modulo = reader.GetString(3),
                            Descripcion = reader.GetString(4),
                            Activo = reader.GetBoolean(5)
                        });
                }
            }
            finally
            {
                if (cerrarConexion)
                {
                    await connection.CloseAsync();
                }
            }

            return lista;
        }

        /// <summary>
        /// Creates or updates a permission whose Codigo comes from GenerarCodigoPermiso, not from
        /// the caller. A permisoId of zero or less inserts; a positive id is validated and updated.
        /// </summary>
        public async Task GuardarPermisoAsync(
            int permisoId,
            string modulo,
            string nombrePermiso,
            string descripcion,
            string estado)
        {
            modulo = SeguridadInputValidator.NormalizeRequired(modulo, nameof(modulo), 100);
            nombrePermiso = SeguridadInputValidator.NormalizeRequired(nombrePermiso, nameof(nombrePermiso), 150);
            descripcion = SeguridadInputValidator.NormalizeOptional(descripcion, nameof(descripcion), 250);
            estado = SeguridadInputValidator.NormalizeEstadoBasico(estado);

            // As with roles, only "Activo" marks the permission active.
            var activo = estado == "Activo";
            var codigo = GenerarCodigoPermiso(modulo, nombrePermiso);

            // The code is empty when module and name together contain no letters or digits, for
            // example "#" and "!". That case throws ArgumentException before any permission check
            // or database access.
            if (codigo.Length == 0)
            {
                throw new ArgumentException(
                    "El código del permiso no pudo generarse con los datos indicados.",
                    nameof(nombrePermiso));
            }

            if (permisoId <= 0)
            {
                await EjecutarAsync(                    @"
IF EXISTS (SELECT 1 FROM dbo.Permisos WHERE Codigo = @Codigo)
    THROW 51011, 'Ya existe un permiso con ese código.', 1;

INSERT INTO dbo.Permisos (Codigo, NombrePermiso, Modulo, Descripcion, Activo)
VALUES (@Codigo, @NombrePermiso, @Modulo, NULLIF(@Descripcion, ''), @Activo);",
                    new Dictionary<string, object>
                    {
                        ["@Codigo"] = codigo,
                        ["@NombrePermiso"] = nombrePermiso,
                        ["@Modulo"] = modulo,
                        ["@Descripcion"] = descripcion,
                        ["@Activo"] = activo
                    });

                return;
            }

            permisoId = SeguridadInputValidator.ValidateId(permisoId, nameof(permisoId));

            // On update, the generated code is only compared against other permissions (51011).
            // The SET list leaves the stored Codigo unchanged, so renaming a permission does not
            // change its code.
            await EjecutarAsync(                @"
IF EXISTS (SELECT 1 FROM dbo.Permisos WHERE Codigo = @Codigo AND PermisoId <> @PermisoId)
    THROW 51011, 'Ya existe otro permiso con ese código.', 1;

UPDATE dbo.Permisos
SET
    NombrePermiso = @NombrePermiso,
    Modulo = @Modulo,
    Descripcion = NULLIF(@Descripcion, ''),
    Activo = @Activo
WHERE PermisoId = @PermisoId;",
                new Dictionary<string, object>
                {
                    ["@PermisoId"] = permisoId,
                    ["@Codigo"] = codigo,
                    ["@NombrePermiso"] = nombrePermiso,
                    ["@Modulo"] = modulo,
                    ["@Descripcion"] = descripcion,
                    ["@Activo"] = activo
                });
        }

        /// <summary>
        /// Returns at most the 500 newest audit rows. Rows whose UsuarioId is NULL or has no
        /// matching user show "Sistema". Detalle is assembled in SQL, for example "Tabla: Usuarios
        /// | Registro: 12 | Equipo: N/A | IP: N/A". AuditoriaId is read with GetInt64, so the
        /// column is 64-bit, and Nivel is always "Sistema".
        /// </summary>
        public async Task<List<AuditoriaSeguridadDto>> ObtenerAuditoriasAsync()
        {
            DemandSecurityRead();

            var lista = new List<AuditoriaSeguridadDto>();

            var connection = _context.Database.GetDbConnection();
            var cerrarConexion = await AbrirConexionSiEsNecesarioAsync(connection);

            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = @"
SELECT TOP (500)
    a.AuditoriaId,
    ISNULL(u.UsuarioLogin, 'Sistema') AS Usuario,
    a.Modulo,
    a.Accion,
    a.Fecha,
    CONCAT(
        'Tabla: ', ISNULL(a.TablaAfectada, 'N/A'),
        ' | Registro: ', ISNULL(a.RegistroId, 'N/A'),
        ' | Equipo: ', ISNULL(a.Equipo, 'N/A'),
        ' | IP: ', ISNULL(a.IpAddress, 'N/A')
    ) AS Detalle
FROM dbo.AuditoriaSistema a
LEFT JOIN dbo.Usuarios u ON a.UsuarioId = u.UsuarioId
ORDER BY a.Fecha DESC;";

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    lista.Add(
                        new AuditoriaSeguridadDto
                        {
                            AuditoriaId = reader.GetInt64(0),
                            Usuario = reader.GetString(1),
                            Modulo = reader.GetString(2),
                            Accion = reader.GetString(3),
                            Fecha = reader.GetDateTime(4),
                            Nivel = "Sistema",
                            Detalle = reader.GetString(5)
                        });
                }
            }
            finally
            {
                if (cerrarConexion)
                {
                    await connection.CloseAsync();
                }
            }

            return lista;
        }

        /// <summary>
        /// Appends one audit row, stamped with the server time. A null usuarioId becomes SQL NULL
        /// through AgregarParametros, and ObtenerAuditoriasAsync later shows such a row as
        /// "Sistema". Because the insert goes through EjecutarAsync, writing an audit entry demands
        /// SEGURIDAD_ADMIN and write access, like any other change. Text fields are normalized with
        /// the limits shown, up to 4000 characters for the old and new values.
        /// </summary>
        public async Task RegistrarAuditoriaAsync(
            int? usuarioId,
            string modulo,
            string accion,
            string tablaAfectada,
            string registroId,
            string valorAnterior,
            string valorNuevo,
            string ipAddress,
            string equipo)
        {
            modulo = SeguridadInputValidator.NormalizeRequired(modulo, nameof(modulo), 100);
            accion = SeguridadInputValidator.NormalizeRequired(accion, nameof(accion), 100);
            tablaAfectada = SeguridadInputValidator.NormalizeOptional(tablaAfectada, nameof(tablaAfectada), 100);
            registroId = SeguridadInputValidator.NormalizeOptional(registroId, nameof(registroId), 100);
            valorAnterior = SeguridadInputValidator.NormalizeOptional(valorAnterior, nameof(valorAnterior), 4000);
            valorNuevo = SeguridadInputValidator.NormalizeOptional(valorNuevo, nameof(valorNuevo), 4000);
            ipAddress = SeguridadInputValidator.NormalizeOptional(ipAddress, nameof(ipAddress), 45);
            equipo = SeguridadInputValidator.NormalizeOptional(equipo, nameof(equipo), 120);

            await EjecutarAsync(                @"
INSERT INTO dbo.AuditoriaSistema
(
    UsuarioId,
    Modulo,
    Accion,
    TablaAfectada,
    RegistroId,
    ValorAnterior,
    ValorNuevo,
    IpAddress,
    Equipo,
    Fecha
)
VALUES
(
    @UsuarioId,
    @Modulo,
    @Accion,
    @TablaAfectada,
    @RegistroId,
    @ValorAnterior,
    @ValorNuevo,
    @IpAddress,
    @Equipo,
    SYSDATETIME()
);",
                new Dictionary<string, object>
                {
                    ["@UsuarioId"] = usuarioId,
                    ["@Modulo"] = modulo,
                    ["@Accion"] = accion,
                    ["@TablaAfectada"] = tablaAfectada,
                    ["@RegistroId"] = registroId,
                    ["@ValorAnterior"] = valorAnterior,
                    ["@ValorNuevo"] = valorNuevo,
                    ["@IpAddress"] = ipAddress,
                    ["@Equipo"] = equipo
                });
        }

        /// <summary>
        /// Reads sign-in events through EF rather than raw SQL. It keeps only rows with Modulo
        /// "Seguridad" and an Accion exactly equal to "Inicio de sesión" or "Inicio de sesión
        /// rechazado", newest first, up to 500. The first Accion maps to "Exitoso" and the other to
        /// "Rechazado". A missing user shows "Usuario no identificado", and a missing IP shows
        /// "Local".
        /// </summary>
        public async Task<List<AccesoSeguridadDto>> ObtenerAccesosAsync()
        {
            DemandSecurityRead();

            return await _context.AuditoriaSistema
                .AsNoTracking()
                .Where(a =>
                    a.Modulo == "Seguridad" &&
                    (a.Accion == "Inicio de sesión" ||
                     a.Accion == "Inicio de sesión rechazado"))
                .OrderByDescending(a => a.Fecha)
                .Take(500)
                .Select(a => new AccesoSeguridadDto
                {
                    AccesoId = a.AuditoriaId,
                    Usuario = a.Usuario != null
                        ? a.Usuario.UsuarioLogin
                        : "Usuario no identificado",
                    Fecha = a.Fecha,
                    IP = a.IpAddress ?? "Local",
                    Equipo = a.Equipo ?? string.Empty,
                    Resultado = a.Accion == "Inicio de sesión"
                        ? "Exitoso"
                        : "Rechazado",
                    Detalle = a.Accion
                })
                .ToListAsync();
        }

        /// <summary>
        /// Shared write path for every mutating method. It demands SEGURIDAD_ADMIN first, then
        /// write access, and only then opens the connection and runs the batch without reading
        /// results. A THROW inside the batch surfaces as an exception from ExecuteNonQueryAsync,
        /// after the finally block has closed any connection this call opened.
        /// </summary>
        private async Task EjecutarAsync(
            string sql,
            Dictionary<string, object> parametros)
        {
            DemandSecurityRead();
            _writeGuard.DemandWriteAccess();

            var connection = _context.Database.GetDbConnection();
            var cerrarConexion = await AbrirConexionSiEsNecesarioAsync(connection);

            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;

                AgregarParametros(command, parametros);

                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                if (cerrarConexion)
                {
                    await connection.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Single place where the permission code is demanded. Every public read calls it first,
        /// and every write reaches it through EjecutarAsync.
        /// </summary>
        private void DemandSecurityRead()
        {
            _permissions.Demand("SEGURIDAD_ADMIN");
        }

        /// <summary>
        /// Demands no permission itself; each Total method does so before calling it. A NULL or
        /// DBNull result returns 0, and any other value is converted with the invariant culture, so
        /// a COUNT of 42 returns 42.
        /// </summary>
        private async Task<int> EjecutarEscalarIntAsync(string sql)
        {
            var connection = _context.Database.GetDbConnection();
            var cerrarConexion = await AbrirConexionSiEsNecesarioAsync(connection);

            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;

                var resultado = await command.ExecuteScalarAsync();

                if (resultado == null || resultado == DBNull.Value)
                {
                    return 0;
                }

                return Convert.ToInt32(
                    resultado,
                    CultureInfo.InvariantCulture);
            }
            finally
            {
                if (cerrarConexion)
                {
                    await connection.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Returns true only when this call opened the connection. Callers pair it with a finally
        /// block that closes the connection only in that case, so whoever opened a connection is
        /// the one that closes it.
        /// </summary>
        private static async Task<bool> AbrirConexionSiEsNecesarioAsync(
            DbConnection connection)
        {
            if (connection.State == ConnectionState.Open)
            {
                return false;
            }

            await connection.OpenAsync();
            return true;
        }

        /// <summary>
        /// Adds one parameter per dictionary entry, using the key (including its "@") as the name.
        /// A null value is replaced with DBNull.Value, because ADO.NET treats a parameter whose
        /// Value is null as not supplied rather than as SQL NULL.
        /// </summary>
        private static void AgregarParametros(
            DbCommand command,
            Dictionary<string, object> parametros)
        {
            foreach (var item in parametros)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = item.Key;
                parameter.Value = item.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Builds a permission code from module and name. For example, "Ventas" and "Crear -
        /// factura" become "VENTAS_CREAR - FACTURA", then "VENTAS_CREAR___FACTURA", and finally
        /// "VENTAS_CREAR_FACTURA".
        /// </summary>
        private static string GenerarCodigoPermiso(
            string modulo,
            string nombrePermiso)
        {
            var crudo = (modulo + "_" + nombrePermiso)
                .Trim()
                .ToUpperInvariant();

            var builder = new StringBuilder();

            // Letters and digits are kept, including accented ones such as "Ó". Whitespace, '-'
            // and '_' become '_'. Every other character, such as '.' or '/', is dropped.
            foreach (var caracter in crudo)
            {
                if (char.IsLetterOrDigit(caracter))
                {
                    builder.Append(caracter);
                }
                else if (char.IsWhiteSpace(caracter) || caracter == '-' || caracter == '_')
                {
                    builder.Append('_');
                }
            }

            var resultado = builder.ToString();

            // Replace works on non-overlapping pairs, so "___" only becomes "__" on one pass; the
            // loop repeats until a single underscore is left.
            while (resultado.Contains("__", StringComparison.Ordinal))
            {
                resultado = resultado.Replace(
                    "__",
                    "_",
                    StringComparison.Ordinal);
            }

            // Strips separators left at either end. For example, a module of "-Ventas" would
            // otherwise produce a code starting with '_'.
            return resultado.Trim('_');
        }
    }
}
