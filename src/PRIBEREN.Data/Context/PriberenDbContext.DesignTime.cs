using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace PRIBEREN.Data.Context;

/// <summary>
/// Fábrica de <see cref="PriberenDbContext"/> para las herramientas de Entity Framework Core
/// en tiempo de diseño, con una cadena de conexión propia separada de la del runtime.
/// </summary>
public sealed class PriberenDbContextFactory : IDesignTimeDbContextFactory<PriberenDbContext>
{
    public PriberenDbContext CreateDbContext(string[] args)
    {
        // EF tooling gets a fixed LocalDB database, and args are ignored. This string bypasses
        // DatabaseConnectionPolicy, so none of its settings apply.
        var options = new DbContextOptionsBuilder<PriberenDbContext>()
            .UseSqlServer(
                "Server=(localdb)\\MSSQLLocalDB;" +
                "Database=PRIBEREN_DB_DESIGNTIME;" +
                "Trusted_Connection=True;" +
                "TrustServerCertificate=False;")
            .Options;

        return new PriberenDbContext(options);
    }
}
