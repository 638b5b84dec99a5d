using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<AsistenciaEstudiante> AsistenciaEstudiantes => Set<AsistenciaEstudiante>();
    public DbSet<Calificacion> Calificaciones => Set<Calificacion>();

    partial void ConfigureAsistenciaCalificaciones(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AsistenciaEstudiante>(entity =>
        {
            entity.ToTable("AsistenciaEstudiantes");
            entity.HasIndex(x => new { x.Fecha, x.EstudianteId }).HasDatabaseName("IX_AsistenciaEstudiantes_Fecha_Estudiante");
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId);
            entity.HasOne(x => x.Curso).WithMany().HasForeignKey(x => x.CursoId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Calificacion>(entity =>
        {
            entity.ToTable("Calificaciones");
            entity.Property(x => x.Nota).HasPrecision(18, 2);
            entity.HasIndex(x => new { x.FechaRegistro, x.EstudianteId }).HasDatabaseName("IX_Calificaciones_Fecha_Estudiante");
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId);
            entity.HasOne(x => x.Evaluacion).WithMany(x => x.Calificaciones).HasForeignKey(x => x.EvaluacionId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
