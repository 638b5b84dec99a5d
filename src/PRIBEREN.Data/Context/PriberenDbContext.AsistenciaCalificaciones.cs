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

        // Catálogos que CalificacionService lee y escribe con SQL propio; el código se calcula de la clave.
        modelBuilder.Entity<CalificacionCompetencia>(entity =>
        {
            entity.ToTable("Calificaciones_Competencias");
            entity.HasKey(x => x.CompetenciaId);
            entity.Property(x => x.Codigo).HasComputedColumnSql("CONCAT('COMP-', [CompetenciaId])");
        });

        modelBuilder.Entity<CalificacionIndicador>(entity =>
        {
            entity.ToTable("Calificaciones_Indicadores");
            entity.HasKey(x => x.IndicadorId);
            entity.Property(x => x.Codigo).HasComputedColumnSql("CONCAT('IND-', [IndicadorId])");
            entity.HasOne(x => x.Competencia).WithMany().HasForeignKey(x => x.CompetenciaId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CalificacionEscala>(entity =>
        {
            entity.ToTable("Calificaciones_Escalas");
            entity.HasKey(x => x.EscalaId);
            entity.Property(x => x.Codigo).HasComputedColumnSql("CONCAT('ESC-', [EscalaId])");
            entity.Property(x => x.Desde).HasPrecision(18, 2);
            entity.Property(x => x.Hasta).HasPrecision(18, 2);
        });
    }
}
