using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using PRIBEREN.Data.Context;

namespace PRIBEREN.Tests;

/// <summary>
/// SQLite en memoria como sustituto de SQL Server para las pruebas: el modelo real de
/// <see cref="PriberenDbContext"/>, con decimal como double (SQLite no suma ni compara decimal)
/// y SYSUTCDATETIME() / SYSDATETIME() como funciones de la conexión. La base se adjunta también
/// con el nombre dbo, para que el SQL de los servicios (dbo.Tabla) llegue a las mismas tablas.
/// </summary>
public sealed class TestDatabase : IDbContextFactory<PriberenDbContext>, IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly DbContextOptions<PriberenDbContext> _options;

    public TestDatabase(params IInterceptor[] interceptors)
    {
        var dataSource = $"file:/priberen-{Guid.NewGuid():N}?vfs=memdb";
        _connection = new SqliteConnection("DataSource=" + dataSource);
        _connection.Open();
        _connection.CreateFunction("SYSUTCDATETIME", () => DateTime.UtcNow);
        _connection.CreateFunction("SYSDATETIME", () => DateTime.Now);
        using (var attach = _connection.CreateCommand())
        {
            attach.CommandText = $"ATTACH DATABASE '{dataSource}' AS dbo;";
            attach.ExecuteNonQuery();
        }
        _options = new DbContextOptionsBuilder<PriberenDbContext>().UseSqlite(_connection)
            .AddInterceptors(interceptors).Options;
        using var context = CreateDbContext();
        context.Database.EnsureCreated();
    }

    public PriberenDbContext CreateDbContext() => new SqliteDbContext(_options);

    public void Dispose() => _connection.Dispose();

    private sealed class SqliteDbContext : PriberenDbContext
    {
        public SqliteDbContext(DbContextOptions<PriberenDbContext> options) : base(options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            base.ConfigureConventions(configurationBuilder);
            configurationBuilder.Properties<decimal>().HaveConversion<double>();
            configurationBuilder.Properties<decimal?>().HaveConversion<double?>();
        }
    }
}
