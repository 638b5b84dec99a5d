using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<Factura> Facturas => Set<Factura>();
    public DbSet<FacturaDetalle> FacturaDetalles => Set<FacturaDetalle>();
    public DbSet<Pago> Pagos => Set<Pago>();
    public DbSet<ConceptoPago> ConceptosPago => Set<ConceptoPago>();
    public DbSet<CajaMovimiento> CajaMovimientos => Set<CajaMovimiento>();
    public DbSet<CuentaPorPagar> CuentasPorPagar => Set<CuentaPorPagar>();
    public DbSet<Ingreso> Ingresos => Set<Ingreso>();
    public DbSet<Egreso> Egresos => Set<Egreso>();

    partial void ConfigureFinanzas(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ConceptoPago>(entity =>
        {
            entity.ToTable("ConceptosPago");
            entity.Property(x => x.Nombre).HasMaxLength(160);
            entity.Property(x => x.Descripcion).HasMaxLength(300);
            entity.Property(x => x.MontoDefault).HasPrecision(18, 2);
        });

        modelBuilder.Entity<Factura>(entity =>
        {
            entity.ToTable("Facturas");
            entity.Property(x => x.NumeroFactura).HasMaxLength(30);
            entity.Property(x => x.Estado).HasMaxLength(40);
            entity.Property(x => x.Subtotal).HasPrecision(18, 2);
            entity.Property(x => x.Descuento).HasPrecision(18, 2);
            entity.Property(x => x.Mora).HasPrecision(18, 2);
            entity.Property(x => x.Total).HasPrecision(18, 2);
            entity.HasIndex(x => new { x.FechaFactura, x.Estado }).HasDatabaseName("IX_Facturas_Fecha_Estado");
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<FacturaDetalle>(entity =>
        {
            entity.ToTable("FacturaDetalles");
            entity.Property(x => x.Descripcion).HasMaxLength(300);
            entity.Property(x => x.Cantidad).HasPrecision(18, 2);
            entity.Property(x => x.PrecioUnitario).HasPrecision(18, 2);
            entity.Property(x => x.TotalLinea).HasPrecision(18, 2);
            entity.HasOne<Factura>().WithMany().HasForeignKey(x => x.FacturaId);
            entity.HasOne<ConceptoPago>().WithMany().HasForeignKey(x => x.ConceptoPagoId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Pago>(entity =>
        {
            entity.ToTable("Pagos");
            entity.Property(x => x.ReciboNumero).HasMaxLength(30);
            entity.Property(x => x.MetodoPago).HasMaxLength(60);
            entity.Property(x => x.Referencia).HasMaxLength(250);
            entity.Property(x => x.Estado).HasMaxLength(40);
            entity.Property(x => x.MotivoAnulacion).HasMaxLength(500);
            entity.Property(x => x.MontoPagado).HasPrecision(18, 2);
            entity.HasOne(x => x.Factura).WithMany(x => x.Pagos).HasForeignKey(x => x.FacturaId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CajaMovimiento>(entity =>
        {
            entity.ToTable("CajaMovimientos");
            entity.Property(x => x.CodigoMovimiento).HasMaxLength(30);
            entity.Property(x => x.Tipo).HasMaxLength(20);
            entity.Property(x => x.OrigenTipo).HasMaxLength(40);
            entity.Property(x => x.Concepto).HasMaxLength(400);
            entity.Property(x => x.Estado).HasMaxLength(40);
            entity.Property(x => x.Observacion).HasMaxLength(500);
            entity.Property(x => x.MotivoAnulacion).HasMaxLength(500);
            entity.Property(x => x.Monto).HasPrecision(18, 2);
            entity.HasIndex(x => new { x.Fecha, x.Estado }).HasDatabaseName("IX_CajaMovimientos_Fecha_Estado");
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CuentaPorPagar>(entity =>
        {
            entity.ToTable("CuentasPorPagar");
            entity.Property(x => x.Codigo).HasMaxLength(30);
            entity.Property(x => x.Proveedor).HasMaxLength(200);
            entity.Property(x => x.Concepto).HasMaxLength(300);
            entity.Property(x => x.Estado).HasMaxLength(40);
            entity.Property(x => x.MotivoAnulacion).HasMaxLength(500);
            entity.Property(x => x.Monto).HasPrecision(18, 2);
            entity.Property(x => x.MontoPagado).HasPrecision(18, 2);
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Ingreso>(entity =>
        {
            entity.ToTable("Ingresos");
            entity.Property(x => x.CodigoIngreso).HasMaxLength(30);
            entity.Property(x => x.Concepto).HasMaxLength(220);
            entity.Property(x => x.Categoria).HasMaxLength(80);
            entity.Property(x => x.Estado).HasMaxLength(40);
            entity.Property(x => x.MotivoAnulacion).HasMaxLength(500);
            entity.Property(x => x.Monto).HasPrecision(18, 2);
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Egreso>(entity =>
        {
            entity.ToTable("Egresos");
            entity.Property(x => x.CodigoEgreso).HasMaxLength(30);
            entity.Property(x => x.Concepto).HasMaxLength(220);
            entity.Property(x => x.Categoria).HasMaxLength(80);
            entity.Property(x => x.Estado).HasMaxLength(40);
            entity.Property(x => x.MotivoAnulacion).HasMaxLength(500);
            entity.Property(x => x.Monto).HasPrecision(18, 2);
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
