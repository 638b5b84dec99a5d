using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<Estudiante> Estudiantes => Set<Estudiante>();
    public DbSet<Tutor> Tutores => Set<Tutor>();
    public DbSet<EstudianteTutor> EstudianteTutores => Set<EstudianteTutor>();
    public DbSet<Docente> Docentes => Set<Docente>();
    public DbSet<PeriodoEscolar> PeriodosEscolares => Set<PeriodoEscolar>();
    public DbSet<NivelAcademico> NivelesAcademicos => Set<NivelAcademico>();
    public DbSet<Grado> Grados => Set<Grado>();
    public DbSet<Seccion> Secciones => Set<Seccion>();
    public DbSet<Materia> Materias => Set<Materia>();
    public DbSet<Curso> Cursos => Set<Curso>();
    public DbSet<CursoMateria> CursoMaterias => Set<CursoMateria>();
    public DbSet<TipoEvaluacion> TiposEvaluacion => Set<TipoEvaluacion>();
    public DbSet<Evaluacion> Evaluaciones => Set<Evaluacion>();
    public DbSet<Inscripcion> Inscripciones => Set<Inscripcion>();
    public DbSet<SolicitudInscripcion> SolicitudesInscripcion => Set<SolicitudInscripcion>();

    partial void ConfigureAcademico(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Estudiante>(e =>
        {
            e.Property(x => x.Nombres).HasMaxLength(100);
            e.Property(x => x.Apellidos).HasMaxLength(100);
            e.HasIndex(x => new { x.FechaCreacion, x.Nombres, x.Apellidos }).HasDatabaseName("IX_Estudiantes_Fecha_Nombre");
        });

        modelBuilder.Entity<Docente>(e =>
        {
            e.Property(x => x.Nombres).HasMaxLength(100);
            e.Property(x => x.Apellidos).HasMaxLength(100);
            e.HasIndex(x => new { x.FechaCreacion, x.Nombres, x.Apellidos }).HasDatabaseName("IX_Docentes_Fecha_Nombre");
        });

        modelBuilder.Entity<EstudianteTutor>(e =>
        {
            e.HasOne(x => x.Estudiante).WithMany(x => x.EstudianteTutores).HasForeignKey(x => x.EstudianteId);
            e.HasOne(x => x.Tutor).WithMany(x => x.EstudianteTutores).HasForeignKey(x => x.TutorId);
        });

        modelBuilder.Entity<NivelAcademico>().Property(x => x.Descripcion).HasMaxLength(500);

        modelBuilder.Entity<Grado>()
            .HasOne(x => x.NivelAcademico).WithMany(x => x.Grados).HasForeignKey(x => x.NivelAcademicoId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Seccion>()
            .HasOne(x => x.Grado).WithMany(x => x.Secciones).HasForeignKey(x => x.GradoId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Curso>(e =>
        {
            e.HasOne(x => x.PeriodoEscolar).WithMany().HasForeignKey(x => x.PeriodoEscolarId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Grado).WithMany().HasForeignKey(x => x.GradoId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Seccion).WithMany().HasForeignKey(x => x.SeccionId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CursoMateria>(e =>
        {
            e.HasOne(x => x.Curso).WithMany().HasForeignKey(x => x.CursoId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Materia).WithMany().HasForeignKey(x => x.MateriaId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Docente).WithMany().HasForeignKey(x => x.DocenteId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TipoEvaluacion>().Property(x => x.Porcentaje).HasPrecision(18, 2);

        modelBuilder.Entity<Evaluacion>(e =>
        {
            e.Property(x => x.PuntajeMaximo).HasPrecision(18, 2);
            e.HasOne(x => x.CursoMateria).WithMany().HasForeignKey(x => x.CursoMateriaId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.TipoEvaluacion).WithMany().HasForeignKey(x => x.TipoEvaluacionId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Inscripcion>(e =>
        {
            e.HasOne(x => x.Estudiante).WithMany(x => x.Inscripciones).HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.PeriodoEscolar).WithMany().HasForeignKey(x => x.PeriodoEscolarId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Grado).WithMany().HasForeignKey(x => x.GradoId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Seccion).WithMany().HasForeignKey(x => x.SeccionId).OnDelete(DeleteBehavior.Restrict);
        });

        // Mismas columnas que la migración VersionedSolicitudesInscripcion1262.
        modelBuilder.Entity<SolicitudInscripcion>(e =>
        {
            e.ToTable("SolicitudesInscripcion");
            e.Property(x => x.TipoSolicitud).HasMaxLength(50);
            e.Property(x => x.Estado).HasMaxLength(50);
            e.Property(x => x.Observacion).HasMaxLength(500);
            e.HasIndex(x => new { x.EstudianteId, x.PeriodoEscolarId, x.TipoSolicitud })
                .HasDatabaseName("IX_SolicitudesInscripcion_Estudiante_Periodo_Tipo");
            e.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.PeriodoEscolar).WithMany().HasForeignKey(x => x.PeriodoEscolarId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
