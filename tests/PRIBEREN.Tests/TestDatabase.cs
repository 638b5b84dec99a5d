using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using PRIBEREN.Data.Context;

namespace PRIBEREN.Tests;

/// <summary>
/// SQLite en memoria como sustituto de SQL Server para las pruebas: el modelo real de
/// <see cref="PriberenDbContext"/>, con decimal como double (SQLite no suma ni compara decimal)
/// y SYSUTCDATETIME() como función de la conexión.
/// </summary>
public sealed class TestDatabase : IDbContextFactory<PriberenDbContext>, IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly DbContextOptions<PriberenDbContext> _options;

    public TestDatabase(params IInterceptor[] interceptors)
    {
        _connection = new ServerClockConnection("DataSource=:memory:");
        _connection.Open();
        _connection.CreateFunction("SYSUTCDATETIME", () => DateTime.UtcNow);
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

    /// <summary>SQL Server devuelve SYSUTCDATETIME() a ExecuteScalar como DateTime; SQLite, como texto.</summary>
    private sealed class ServerClockConnection(string connectionString) : SqliteConnection(connectionString)
    {
        public override SqliteCommand CreateCommand()
            => new ServerClockCommand { Connection = this, Transaction = base.CreateCommand().Transaction };
    }

    private sealed class ServerClockCommand : SqliteCommand
    {
        public override object? ExecuteScalar()
        {
            var value = base.ExecuteScalar();
            return value is string text && CommandText.StartsWith("SELECT SYSUTCDATETIME()", StringComparison.Ordinal)
                ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                : value;
        }
    }
}
