/*
 * Builds the EF Core model for the PRIBEREN database through one partial configuration method per
 * module. The constructor only forwards the options, so the provider and connection come from
 * whoever builds DbContextOptions<PriberenDbContext>. OnModelCreating runs the module steps in a
 * fixed order, and each step works on the same ModelBuilder.
 */
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Data.Context;

/// <summary>
/// Contexto de datos de PRIBEREN sobre SQL Server. Cada módulo declara sus conjuntos
/// y su configuración en su propio archivo parcial (PriberenDbContext.Modulo.cs).
/// </summary>
public partial class PriberenDbContext : DbContext
{
    public PriberenDbContext(DbContextOptions<PriberenDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Order matters only when two steps configure the same entity: the later fluent call wins
        // on conflicting settings. ConfigureReportes runs last.
        ConfigureSeguridad(modelBuilder);
        ConfigureSistema(modelBuilder);
        ConfigureLicencias(modelBuilder);
        ConfigureConfiguracion(modelBuilder);
        ConfigureAcademico(modelBuilder);
        ConfigureAsistenciaCalificaciones(modelBuilder);
        ConfigureBiblioteca(modelBuilder);
        ConfigureEnfermeria(modelBuilder);
        ConfigureTransporte(modelBuilder);
        ConfigureFinanzas(modelBuilder);
        ConfigureRrhh(modelBuilder);
        ConfigureNomina(modelBuilder);
        ConfigureReportes(modelBuilder);
    }

    /// <summary>
    /// These are defining declarations. By C# rules, a partial void method with no implementing
    /// body does nothing, and so do the calls to it above.
    /// </summary>
    partial void ConfigureSeguridad(ModelBuilder modelBuilder);
    partial void ConfigureSistema(ModelBuilder modelBuilder);
    partial void ConfigureLicencias(ModelBuilder modelBuilder);
    partial void ConfigureConfiguracion(ModelBuilder modelBuilder);
    partial void ConfigureAcademico(ModelBuilder modelBuilder);
    partial void ConfigureAsistenciaCalificaciones(ModelBuilder modelBuilder);
    partial void ConfigureBiblioteca(ModelBuilder modelBuilder);
    partial void ConfigureEnfermeria(ModelBuilder modelBuilder);
    partial void ConfigureTransporte(ModelBuilder modelBuilder);
    partial void ConfigureFinanzas(ModelBuilder modelBuilder);
    partial void ConfigureRrhh(ModelBuilder modelBuilder);
    partial void ConfigureNomina(ModelBuilder modelBuilder);
    partial void ConfigureReportes(ModelBuilder modelBuilder);
}
