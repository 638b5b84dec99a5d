/*
 * Maps the payroll header and its detail lines to the Nominas and NominaDetalles tables. It fixes
 * string lengths and two-decimal money precision, and it adds a row-version concurrency token. It
 * also sets the foreign keys that tie each payroll to its users, and each detail line to its
 * payroll and employee.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    /// <summary>
    /// Both sets are expression-bodied, so each read calls Set&lt;T&gt;() on the context instead of
    /// holding a stored DbSet.
    /// </summary>
    public DbSet<Nomina> Nominas => Set<Nomina>();
    public DbSet<NominaDetalle> NominaDetalles => Set<NominaDetalle>();

    partial void ConfigureNomina(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Nomina>(entity =>
        {
            entity.ToTable("Nominas");
            entity.HasKey(x => x.NominaId);
            entity.Property(x => x.NumeroNomina).HasMaxLength(30);
            entity.Property(x => x.Periodo).HasMaxLength(60);
            entity.Property(x => x.Estado).HasMaxLength(30);
            entity.Property(x => x.Observaciones).HasMaxLength(1000);
            entity.Property(x => x.MotivoAnulacion).HasMaxLength(500);
            entity.Property(x => x.MetodoPago).HasMaxLength(30);
            entity.Property(x => x.ReferenciaPago).HasMaxLength(100);
            entity.Property(x => x.ObservacionPago).HasMaxLength(500);
            entity.Property(x => x.TotalBruto).HasPrecision(18, 2);
            entity.Property(x => x.TotalDescuentos).HasPrecision(18, 2);
            entity.Property(x => x.TotalDeducciones).HasPrecision(18, 2);
            entity.Property(x => x.TotalNeto).HasPrecision(18, 2);
            // RowVersion becomes a database-generated concurrency token, so an update that carries
            // a stale value fails instead of overwriting a newer change.
            entity.Property(x => x.RowVersion).IsRowVersion();
            // The composite index puts FechaGeneracion first, so it serves lookups by generation
            // date, alone or together with Estado.
            entity.HasIndex(x => new { x.FechaGeneracion, x.Estado }).HasDatabaseName("IX_Nominas_Fecha_Estado");
            // The generating and processing users are linked without navigation properties, and
            // Restrict blocks deleting a Usuario that any payroll still references.
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioGeneracionId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioProcesoId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<NominaDetalle>(entity =>
        {
            entity.ToTable("NominaDetalles");
            entity.HasKey(x => x.NominaDetalleId);
            entity.Property(x => x.SalarioBase).HasPrecision(18, 2);
            entity.Property(x => x.HorasExtras).HasPrecision(18, 2);
            entity.Property(x => x.Bonificacion).HasPrecision(18, 2);
            entity.Property(x => x.Bonificaciones).HasPrecision(18, 2);
            entity.Property(x => x.Comision).HasPrecision(18, 2);
            entity.Property(x => x.AFP).HasPrecision(18, 2);
            entity.Property(x => x.SFS).HasPrecision(18, 2);
            entity.Property(x => x.ISR).HasPrecision(18, 2);
            entity.Property(x => x.OtrosDescuentos).HasPrecision(18, 2);
            entity.Property(x => x.TotalDevengado).HasPrecision(18, 2);
            entity.Property(x => x.TotalDescuentos).HasPrecision(18, 2);
            entity.Property(x => x.Deducciones).HasPrecision(18, 2);
            entity.Property(x => x.NetoPagar).HasPrecision(18, 2);
            entity.Property(x => x.SalarioNeto).HasPrecision(18, 2);
            // Cascade removes a payroll's detail lines when the payroll is deleted, while Restrict
            // on the employee link blocks deleting an employee who has lines.
            entity.HasOne(x => x.Nomina).WithMany(x => x.Detalles).HasForeignKey(x => x.NominaId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(x => x.Empleado).WithMany().HasForeignKey(x => x.EmpleadoId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
