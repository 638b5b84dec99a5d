using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<Libro> Libros => Set<Libro>();
    public DbSet<Autor> Autores => Set<Autor>();
    public DbSet<CategoriaLibro> CategoriasLibros => Set<CategoriaLibro>();
    public DbSet<PrestamoLibro> PrestamosLibros => Set<PrestamoLibro>();
    public DbSet<BibliotecaMulta> BibliotecaMultas => Set<BibliotecaMulta>();

    partial void ConfigureBiblioteca(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Autor>(entity =>
        {
            entity.ToTable("Autores");
            entity.Property(x => x.Nombre).HasMaxLength(200);
            entity.Property(x => x.Nacionalidad).HasMaxLength(80);
            entity.Property(x => x.Especialidad).HasMaxLength(150);
        });

        modelBuilder.Entity<CategoriaLibro>(entity =>
        {
            entity.ToTable("CategoriasLibros");
            entity.Property(x => x.Nombre).HasMaxLength(150);
            entity.Property(x => x.Descripcion).HasMaxLength(500);
        });

        modelBuilder.Entity<Libro>(entity =>
        {
            entity.ToTable("Libros");
            entity.Property(x => x.Titulo).HasMaxLength(300);
            entity.Property(x => x.ISBN).HasMaxLength(30);
            entity.Property(x => x.Estado).HasMaxLength(30);
            entity.HasOne(x => x.Autor).WithMany().HasForeignKey(x => x.AutorId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.CategoriaLibro).WithMany().HasForeignKey(x => x.CategoriaLibroId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<PrestamoLibro>(entity =>
        {
            entity.ToTable("PrestamosLibros");
            entity.Property(x => x.Estado).HasMaxLength(30);
            entity.HasIndex(x => new { x.FechaPrestamo, x.Estado }).HasDatabaseName("IX_PrestamosLibros_Fecha_Estado");
            entity.HasOne(x => x.Libro).WithMany().HasForeignKey(x => x.LibroId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.Empleado).WithMany().HasForeignKey(x => x.EmpleadoId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<BibliotecaMulta>(entity =>
        {
            entity.ToTable("BibliotecaMultas");
            entity.Property(x => x.Codigo).HasMaxLength(20);
            entity.Property(x => x.Motivo).HasMaxLength(500);
            entity.Property(x => x.Monto).HasPrecision(18, 2);
            entity.Property(x => x.Estado).HasMaxLength(30);
            entity.HasOne(x => x.PrestamoLibro).WithMany().HasForeignKey(x => x.PrestamoLibroId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.Empleado).WithMany().HasForeignKey(x => x.EmpleadoId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
