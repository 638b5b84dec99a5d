/*
 * Prepares the database at startup in a fixed order. LocalDbProvisioner first prepares the
 * connection target, then EF Core migrations run, then security roles, permissions and the master
 * account's links are seeded. Before migrating, a database that already has tables but no record
 * of the initial migration is stamped as migrated, so EF Core does not try to create those tables
 * again. A SqlException numbered 5170 leads to one retry, but only if the provisioner reports that
 * it handled the database files. Seeding only adds missing rows or refreshes existing ones, so it
 * can run on every start.
 */
using PRIBEREN.Data.BasePO;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.Services;

public static class DatabaseInitializer
{
    /// <summary>
    /// The baseline inserts this id into the history table, so it must equal the initial
    /// migration's id. Otherwise MigrateAsync would still run that migration over the existing
    /// tables.
    /// </summary>
    private const string InitialMigrationId = "20260722221651_InitialPriberenSchema_1262";
    private const string EfProductVersion = "8.0.28";

    public static async Task InitializeAsync(IServiceProvider services)
    {
        // The context comes from its own scope and is disposed when initialization finishes.
        using var scope = services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<PriberenDbContext>();
        await LocalDbProvisioner.EnsureReadyForConnectionAsync(context.Database.GetDbConnection().ConnectionString);
        await ApplyMigrationsWithLocalDbRecoveryAsync(context);
        // Seeding runs last because it needs the tables the migrations create.
        await SeedSeguridadAsync(context);
    }

    private static async Task ApplyMigrationsWithLocalDbRecoveryAsync(PriberenDbContext context)
    {
        try
        {
            await EnsureMigrationBaselineAsync(context);
            await context.Database.MigrateAsync();
        }
        catch (SqlException exception) when (exception.Number == 5170)
        {
            // The connection is closed and all pools are cleared so that no open or pooled
            // connection still refers to the database while the provisioner works on its files.
            await context.Database.CloseConnectionAsync();
            SqlConnection.ClearAllPools();
            if (!await LocalDbProvisioner.TryQuarantineOrphanedDatabaseFilesAsync(context.Database.GetDbConnection().ConnectionString, exception))
            {
                // If the provisioner could not deal with the files, the original exception is
                // rethrown with its stack intact.
                throw;
            }

            // The retry happens only once, so a second 5170 error propagates to the caller.
            await EnsureMigrationBaselineAsync(context);
            await context.Database.MigrateAsync();
        }
    }

    /// <summary>
    /// Decides case by case whether to stamp the initial migration. It does nothing when the
    /// database is unreachable, has no user tables, or already records the initial id. Otherwise it
    /// creates the history table if needed and inserts the id, so MigrateAsync skips the initial
    /// migration and applies only the later ones.
    /// </summary>
    private static async Task EnsureMigrationBaselineAsync(PriberenDbContext context)
    {
        // A database that cannot be reached is left alone, and MigrateAsync is expected to create
        // it from scratch.
        if (!await CanConnectAsync(context))
        {
            return;
        }

        var hasMigrationHistory = IsTrue(await ExecuteScalarAsync(context, """
            SELECT CONVERT(bit, CASE WHEN OBJECT_ID(N'__EFMigrationsHistory', N'U') IS NULL THEN 0 ELSE 1 END);
            """));
        // This counts any non-system table other than the history table.
        var hasPriberenTables = IsTrue(await ExecuteScalarAsync(context, """
            SELECT CONVERT(bit, CASE WHEN EXISTS
            (
                SELECT 1
                FROM sys.tables
                WHERE is_ms_shipped = 0
                  AND name <> N'__EFMigrationsHistory'
            )
            THEN 1 ELSE 0 END);
            """));

        if (!hasPriberenTables)
        {
            // Do not attempt the legacy baseline over an empty database:
            // EF Core will create every table from the initial migration in this same run.
            return;
        }

        if (hasMigrationHistory)
        {
            var hasInitialMigration = IsTrue(await ExecuteScalarAsync(context, $"""
                SELECT CONVERT(bit, CASE WHEN EXISTS
                (
                    SELECT 1
                    FROM [__EFMigrationsHistory]
                    WHERE [MigrationId] = N'{InitialMigrationId}'
                )
                THEN 1 ELSE 0 END);
                """));

            if (hasInitialMigration)
            {
                return;
            }
        }

        // Both statements are guarded by IF checks, so repeating them does nothing. The columns
        // match the history table that EF Core itself creates.
        await context.Database.ExecuteSqlRawAsync($"""
            IF OBJECT_ID(N'__EFMigrationsHistory', N'U') IS NULL
            BEGIN
                CREATE TABLE [__EFMigrationsHistory]
                (
                    [MigrationId] nvarchar(150) NOT NULL,
                    [ProductVersion] nvarchar(32) NOT NULL,
                    CONSTRAINT [PK___EFMigrationsHistory] PRIMARY KEY ([MigrationId])
                );
            END;

            IF NOT EXISTS
            (
                SELECT 1
                FROM [__EFMigrationsHistory]
                WHERE [MigrationId] = N'{InitialMigrationId}'
            )
            BEGIN
                INSERT INTO [__EFMigrationsHistory] ([MigrationId], [ProductVersion])
                VALUES (N'{InitialMigrationId}', N'{EfProductVersion}');
            END;
            """);
    }

    /// <summary>
    /// Turns a scalar result into a bool. CONVERT(bit) normally comes back as bool, and the integer
    /// cases cover other numeric types. Any other value goes through Convert.ToBoolean, where null
    /// gives false.
    /// </summary>
    private static bool IsTrue(object? value) => value switch
    {
        bool booleanValue => booleanValue,
        byte byteValue => byteValue != 0,
        short shortValue => shortValue != 0,
        int integerValue => integerValue != 0,
        long longValue => longValue != 0,
        _ => Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Only SqlException is caught, so a refused connection counts as "cannot connect" while other
    /// errors still propagate.
    /// </summary>
    private static async Task<bool> CanConnectAsync(PriberenDbContext context)
    {
        try
        {
            return await context.Database.CanConnectAsync();
        }
        catch (SqlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the connection only if it is closed, and closes it again only in that case. This way
    /// it leaves a connection that EF Core already had open untouched.
    /// </summary>
    private static async Task<object?> ExecuteScalarAsync(PriberenDbContext context, string sql)
    {
        var connection = context.Database.GetDbConnection();
        var shouldClose = connection.State != System.Data.ConnectionState.Open;
        if (shouldClose)
        {
            await connection.OpenAsync();
        }

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            return await command.ExecuteScalarAsync();
        }
        finally
        {
            if (shouldClose)
            {
                await connection.CloseAsync();
            }
        }
    }

    private static async Task SeedSeguridadAsync(PriberenDbContext context)
    {
        var administrador = await ObtenerOCrearRolAsync(context, "Administrador", "Acceso total a PRIBEREN Enterprise.");
        var rrhh = await ObtenerOCrearRolAsync(context, "RRHH", "Gestiona personal, contratos y estructura organizacional.");
        var seguridad = await ObtenerOCrearRolAsync(context, "Seguridad", "Administra usuarios, roles, permisos y auditoria.");

        // Each catalog entry is (code, (module, name)). An existing permission gets its module and
        // name refreshed and is reactivated, but its description is set only when it is created.
        foreach (var (codigo, (modulo, nombre)) in PermissionCodes.Catalog)
        {
            // SingleOrDefaultAsync throws if two stored permissions share the same code.
            var permiso = await context.Permisos.SingleOrDefaultAsync(p => p.Codigo == codigo);
            if (permiso is null)
            {
                await context.Permisos.AddAsync(new Permiso
                {
                    Codigo = codigo,
                    Modulo = modulo,
                    NombrePermiso = nombre,
                    Descripcion = $"Política de acceso productiva para {modulo}.",
                    Activo = true,
                });
            }
            else
            {
                permiso.Modulo = modulo;
                permiso.NombrePermiso = nombre;
                permiso.Activo = true;
            }
        }

        // The permissions must be saved here, because AsignarPermisosBaseAsync later looks them up
        // in the database by code.
        await context.SaveChangesAsync();

        // This takes the lowest UsuarioId among users flagged as master or logged in as "admin".
        // If there is no such user, no account is linked.
        var usuarioAdmin = await context.Usuarios
            .OrderBy(u => u.UsuarioId)
            .FirstOrDefaultAsync(u => u.EsCuentaMaestra || u.UsuarioLogin == "admin");
        if (usuarioAdmin is not null)
        {
            usuarioAdmin.EsCuentaMaestra = true;
            if (!await context.UsuarioRoles.AnyAsync(ur => ur.UsuarioId == usuarioAdmin.UsuarioId && ur.RolId == administrador.RolId))
            {
                await context.UsuarioRoles.AddAsync(new UsuarioRol
                {
                    UsuarioId = usuarioAdmin.UsuarioId,
                    RolId = administrador.RolId,
                });
            }
        }

        await context.SaveChangesAsync();

        // Administrador receives every catalog code, while RRHH and Seguridad receive fixed lists.
        // The lookup query silently skips any code with no stored permission.
        var codigosAdministrador = PermissionCodes.Catalog.Keys.ToArray();
        await AsignarPermisosBaseAsync(context, administrador, codigosAdministrador);
        await AsignarPermisosBaseAsync(context, rrhh, ["DASHBOARD_VER", "RRHH_ADMIN", "NOMINA_ADMIN", "REPORTES_VER"]);
        await AsignarPermisosBaseAsync(context, seguridad, ["DASHBOARD_VER", "SEGURIDAD_ADMIN", "REPORTES_VER"]);
    }

    /// <summary>
    /// An existing role is returned unchanged, keeping its description and Activo flag. A new role
    /// is saved at once so its generated RolId is available for the link rows.
    /// </summary>
    private static async Task<Rol> ObtenerOCrearRolAsync(PriberenDbContext context, string nombre, string descripcion)
    {
        var rol = await context.Roles.FirstOrDefaultAsync(r => r.NombreRol == nombre);
        if (rol is not null)
        {
            return rol;
        }

        rol = new Rol
        {
            NombreRol = nombre,
            Descripcion = descripcion,
            Activo = true,
        };

        await context.Roles.AddAsync(rol);
        await context.SaveChangesAsync();
        return rol;
    }

    /// <summary>
    /// The lookup returns each matching permission once, so duplicate codes cannot create duplicate
    /// links. Each link is checked against the database before it is added, and all additions are
    /// saved together at the end.
    /// </summary>
    private static async Task AsignarPermisosBaseAsync(PriberenDbContext context, Rol rol, string[] codigos)
    {
        var permisos = await context.Permisos
            .Where(p => codigos.Contains(p.Codigo))
            .ToListAsync();

        foreach (var permiso in permisos)
        {
            if (!await context.RolPermisos.AnyAsync(rp => rp.RolId == rol.RolId && rp.PermisoId == permiso.PermisoId))
            {
                await context.RolPermisos.AddAsync(new RolPermiso
                {
                    RolId = rol.RolId,
                    PermisoId = permiso.PermisoId,
                });
            }
        }

        await context.SaveChangesAsync();
    }
}
