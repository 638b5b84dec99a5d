/*
 * Guards the migration history and schema in two ways. It uses a SQL Server context that only
 * generates SQL to check the order of migrations and whether the initial script covers the whole
 * model. It uses the SQLite test database to confirm that the tables the services reference exist,
 * and that the raw installation INSERT relies on column defaults.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Data;

public class MigracionesTests
{
    /// <summary>
    /// The id of the first migration that creates tables. The tests below compare against it.
    /// </summary>
    private const string Inicial = "20260722221651_InitialPriberenSchema_1262";

    // Solo genera SQL de SQL Server: nunca abre la conexión.
    private static PriberenDbContext ContextoSqlServer() => new(new DbContextOptionsBuilder<PriberenDbContext>()
        .UseSqlServer("Server=sin-servidor;Database=PRIBEREN_DB;Trusted_Connection=True;").Options);

    [Fact]
    public void Las_migraciones_van_en_orden_y_la_inicial_es_la_primera_que_crea_tablas()
    {
        using var context = ContextoSqlServer();
        // `GetMigrations` returns ids in timestamp order. Two ids share the suffix
        // "DecimalPrecisionSnapshot1262" and differ only in timestamp.
        var ids = context.Database.GetMigrations().ToList();

        Assert.Equal(new[]
        {
            "20260721061644_DecimalPrecisionSnapshot1261", Inicial, "20260722222252_CompatibilitySchema_1262",
            "20260729005211_DecimalPrecisionSnapshot1262", "20260729113645_DecimalPrecisionSnapshot1262",
            "20260826193504_AddNivelAcademicoDescripcion_1262", "20260829103854_VersionedRrhhOperationalTables1262",
            "20260829192735_VersionedSolicitudesInscripcion1262", "20260902102000_VersionedLicensingAndAcceptanceTables1262",
        }, ids);
        var migraciones = context.GetService<IMigrationsAssembly>();
        // Builds each migration for this provider and finds the first one with a
        // `CreateTableOperation`. It must be `Inicial`, which shows that the snapshot migration
        // before it creates no tables.
        Assert.Equal(Inicial, ids.First(id => migraciones
            .CreateMigration(migraciones.Migrations[id], context.Database.ProviderName!)
            .UpOperations.OfType<CreateTableOperation>().Any()));
    }

    [Fact]
    public void El_script_de_la_migracion_inicial_crea_cada_tabla_indice_y_relacion_del_modelo()
    {
        using var context = ContextoSqlServer();
        // The script from the snapshot up to `Inicial` holds only the initial migration's Up SQL.
        var script = context.GetService<IMigrator>().GenerateScript("20260721061644_DecimalPrecisionSnapshot1261", Inicial);

        // Un cambio del modelo sin migración que lo lleve a SQL Server falla aquí.
        var sentencias = context.Database.GenerateCreateScript().Split(Environment.NewLine + "GO" + Environment.NewLine).Select(s => s.Trim()).Where(s => s.Length > 0);
        // This check shows that splitting on "GO" yielded real statements, so the check below is
        // not made against an empty list.
        Assert.Contains(sentencias, s => s.StartsWith("CREATE TABLE [Usuarios]", StringComparison.Ordinal));
        // Every statement in the model's create script must appear verbatim in the initial
        // migration's script.
        Assert.All(sentencias, s => Assert.Contains(s, script));
    }

    [Fact]
    public void El_modelo_en_SQLite_tiene_cada_tabla_que_nombra_el_SQL_de_los_servicios()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        // The alias `Value` is required because `SqlQueryRaw<string>` maps a scalar result column
        // of that name.
        var tablas = context.Database.SqlQueryRaw<string>("SELECT name AS Value FROM dbo.sqlite_master WHERE type = 'table'").ToList();

        Assert.All(new[]
        {
            "ActivacionesSistema", "AuditoriaSistema", "Calificaciones_Competencias", "Calificaciones_Escalas",
            "Calificaciones_Indicadores", "Contratos", "Departamentos", "Empleados", "EsquemaVersiones",
            "InstalacionesSistema", "Instituciones", "LicenciasSistema", "Notificaciones", "Permisos",
            "RRHH_Asistencias", "RRHH_CapacitacionesDesarrollo", "RRHH_DocumentosPersonal", "RRHH_EvaluacionesControl",
            "RRHH_ExpedientesPersonal", "RRHH_HistorialLaboral", "RRHH_LicenciasControl", "RRHH_PermisosControl",
            "RRHH_SancionesControl", "RRHH_VacacionesControl", "RolPermisos", "Roles", "UsuarioRoles", "Usuarios",
        }, tabla => Assert.Contains(tabla, tablas));
    }

    [Fact]
    public void La_instalacion_que_inserta_InstallationService_toma_los_valores_por_defecto_que_su_SQL_no_envia()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        // Reads the private static SQL text through reflection, so the test runs exactly the
        // statement the service uses.
        var insertar = (string)typeof(InstallationService).GetField("InsertInstallationSql", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var ahora = DateTime.UtcNow;

        // The parameters cover only what the SQL sends. `RecoveryIntentosFallidos` is not among
        // them.
        context.Database.ExecuteSqlRaw(insertar,
            new SqliteParameter("@VersionEsquema", 2), new SqliteParameter("@InstitucionId", DBNull.Value),
            new SqliteParameter("@AdministradorUsuarioId", DBNull.Value), new SqliteParameter("@EquipoId", "EQUIPO"),
            new SqliteParameter("@InicioUtc", ahora), new SqliteParameter("@FinUtc", ahora.AddDays(7)),
            new SqliteParameter("@Firma", "firma"), new SqliteParameter("@RecoveryHash", "hash"),
            new SqliteParameter("@ServidorUtc", ahora));

        // `AsNoTracking` reads the row from the database. A value of 0 shows that the schema
        // default filled the column.
        Assert.Equal(0, context.Set<InstalacionSistema>().AsNoTracking().Single().RecoveryIntentosFallidos);
    }
}
