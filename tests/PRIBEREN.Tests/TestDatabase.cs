using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using PRIBEREN.Data.Context;

namespace PRIBEREN.Tests;

/// <summary>
/// SQLite en memoria como sustituto de SQL Server para las pruebas: el modelo real de
/// <see cref="PriberenDbContext"/>, con decimal como double (SQLite no suma ni compara decimal)
/// y SYSUTCDATETIME() / SYSDATETIME() como funciones de la conexión; las tablas están en la base
/// adjunta dbo, para que el SQL de los servicios (dbo.Tabla) llegue a ellas.
/// </summary>
public sealed class TestDatabase : IDbContextFactory<PriberenDbContext>, IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly DbContextOptions<PriberenDbContext> _options;

    public TestDatabase(params IInterceptor[] interceptors)
    {
        // Las tablas viven en una base en memoria adjunta como dbo: el SQL de los servicios
        // (dbo.Tabla) y el de EF (sin esquema) llegan a ellas por la misma conexión.
        var dbo = $"file:/priberen-{Guid.NewGuid():N}?vfs=memdb";
        // Pooling=False makes Dispose really close the connection, so the in-memory databases go
        // away with each TestDatabase.
        _connection = new ServerClockConnection("DataSource=file::memory:;Pooling=False");
        _connection.Open();
        // These functions exist only on this connection and must be registered before any query
        // that calls them.
        _connection.CreateFunction("SYSUTCDATETIME", () => DateTime.UtcNow);
        _connection.CreateFunction("SYSDATETIME", () => DateTime.Now);
        using (var attach = _connection.CreateCommand())
        {
            attach.CommandText = $"ATTACH DATABASE '{dbo}' AS dbo;";
            attach.ExecuteNonQuery();
        }

        // The schema is created through a second connection opened directly on the shared memdb
        // database, so EnsureCreated puts the tables there without a schema. They survive this
        // connection's disposal because _connection keeps the database attached.
        using (var creator = new SqliteConnection("DataSource=" + dbo + ";Pooling=False"))
        {
            creator.Open();
            using var context = new SqliteDbContext(new DbContextOptionsBuilder<PriberenDbContext>().UseSqlite(creator).Options);
            context.Database.EnsureCreated();
        }

        // Interceptors apply only to the contexts handed to tests, not to schema creation.
        _options = new DbContextOptionsBuilder<PriberenDbContext>().UseSqlite(_connection)
            .AddInterceptors(interceptors).Options;
    }

    public PriberenDbContext CreateDbContext() => new SqliteDbContext(_options);

    public void Dispose() => _connection.Dispose();

    private sealed class SqliteDbContext : PriberenDbContext
    {
        public SqliteDbContext(DbContextOptions<PriberenDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// The schema and the test contexts both use this subclass, so column types and queries
        /// agree on double.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            base.ConfigureConventions(configurationBuilder);
            configurationBuilder.Properties<decimal>().HaveConversion<double>();
            configurationBuilder.Properties<decimal?>().HaveConversion<double?>();
        }
    }

    /// <summary>SQL Server devuelve SYSUTCDATETIME() a ExecuteScalar como DateTime; SQLite, como texto.</summary>
    private sealed class ServerClockConnection(string connectionString) : SqliteConnection(connectionString)
    {
        /// <summary>
        /// Every command, from EF or from the services, goes through the ExecuteScalar override.
        /// Copying Transaction lets it join an open transaction.
        /// </summary>
        public override SqliteCommand CreateCommand()
            => new ServerClockCommand { Connection = this, Transaction = base.CreateCommand().Transaction };
    }

    private sealed class ServerClockCommand : SqliteCommand
    {
        public override object? ExecuteScalar()
        {
            var value = base.ExecuteScalar();
            // The match is ordinal and case-sensitive, so only this exact prefix is converted. All
            // other results pass through unchanged.
            return value is string text && CommandText.StartsWith("SELECT SYSUTCDATETIME()", StringComparison.Ordinal)
                ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                : value;
        }
    }
}
