/*
 * Maps school transport: drivers, vehicles, routes that each use one driver and one vehicle, the
 * students assigned to a route with a pickup address, and maintenance and incident records.
 * Drivers, vehicles and students cannot be deleted while a route, maintenance record or assignment
 * refers to them, and a route cannot be deleted while it has incidents. The route-to-assignment
 * link is the only one left without Restrict.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<Ruta> Rutas => Set<Ruta>();
    public DbSet<RutaEstudiante> RutaEstudiantes => Set<RutaEstudiante>();
    public DbSet<Vehiculo> Vehiculos => Set<Vehiculo>();
    public DbSet<Chofer> Choferes => Set<Chofer>();
    public DbSet<TransporteMantenimiento> TransporteMantenimientos => Set<TransporteMantenimiento>();
    public DbSet<TransporteIncidencia> TransporteIncidencias => Set<TransporteIncidencia>();

    partial void ConfigureTransporte(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Chofer>(entity =>
        {
            entity.ToTable("Choferes");
            entity.Property(x => x.NombreCompleto).HasMaxLength(200);
            entity.Property(x => x.Licencia).HasMaxLength(80);
            entity.Property(x => x.Telefono).HasMaxLength(40);
        });

        modelBuilder.Entity<Vehiculo>(entity =>
        {
            entity.ToTable("Vehiculos");
            entity.Property(x => x.Placa).HasMaxLength(30);
            entity.Property(x => x.Marca).HasMaxLength(120);
            entity.Property(x => x.Modelo).HasMaxLength(120);
            entity.Property(x => x.Estado).HasMaxLength(30);
        });

        modelBuilder.Entity<Ruta>(entity =>
        {
            entity.ToTable("Rutas");
            entity.Property(x => x.NombreRuta).HasMaxLength(180);
            // Both links use Restrict, so a driver or vehicle used by any route cannot be deleted.
            entity.HasOne(x => x.Chofer).WithMany().HasForeignKey(x => x.ChoferId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.Vehiculo).WithMany().HasForeignKey(x => x.VehiculoId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RutaEstudiante>(entity =>
        {
            entity.ToTable("RutaEstudiantes");
            entity.Property(x => x.DireccionRecogida).HasMaxLength(500);
            // EF's default delete behavior applies here. That default cascades when RutaId is
            // required, so deleting a route removes its student assignments, and
            // Ruta.RutaEstudiantes lists them when loaded.
            entity.HasOne(x => x.Ruta).WithMany(x => x.RutaEstudiantes).HasForeignKey(x => x.RutaId);
            // Restrict: a student still assigned to any route cannot be deleted.
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TransporteMantenimiento>(entity =>
        {
            entity.ToTable("TransporteMantenimientos");
            entity.Property(x => x.Codigo).HasMaxLength(20);
            entity.Property(x => x.Descripcion).HasMaxLength(1000);
            entity.Property(x => x.Estado).HasMaxLength(30);
            // A vehicle's maintenance records block deleting that vehicle.
            entity.HasOne(x => x.Vehiculo).WithMany().HasForeignKey(x => x.VehiculoId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TransporteIncidencia>(entity =>
        {
            entity.ToTable("TransporteIncidencias");
            entity.Property(x => x.Codigo).HasMaxLength(20);
            entity.Property(x => x.Descripcion).HasMaxLength(1000);
            entity.Property(x => x.Estado).HasMaxLength(30);
            // A route's incidents block deleting that route, whatever happens to its student
            // assignments.
            entity.HasOne(x => x.Ruta).WithMany().HasForeignKey(x => x.RutaId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
