/*
 * Maps each generated report to the ReportesGenerados table, caps its text columns and ties it to
 * a Usuario through UsuarioId; OnModelCreating in the main context file calls ConfigureReportes as
 * its last module step.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<ReporteGenerado> ReportesGenerados => Set<ReporteGenerado>();

    partial void ConfigureReportes(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ReporteGenerado>(entity =>
        {
            entity.ToTable("ReportesGenerados");
            entity.HasKey(x => x.ReporteGeneradoId);
            entity.Property(x => x.CodigoReporte).HasMaxLength(20);
            entity.Property(x => x.NombreReporte).HasMaxLength(200);
            entity.Property(x => x.TipoReporte).HasMaxLength(20);
            entity.Property(x => x.RutaArchivo).HasMaxLength(500);
            entity.Property(x => x.FiltroResumen).HasMaxLength(400);
            // 64 characters fit a SHA-256 digest written in hexadecimal: 32 bytes at two
            // characters each.
            entity.Property(x => x.Sha256).HasMaxLength(64);
            // With Restrict, the database refuses to delete a Usuario that still has report rows,
            // instead of removing those rows.
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
