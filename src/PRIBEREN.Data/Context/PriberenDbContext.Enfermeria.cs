using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<ExpedienteMedico> ExpedientesMedicos => Set<ExpedienteMedico>();
    public DbSet<ConsultaMedica> ConsultasMedicas => Set<ConsultaMedica>();
    public DbSet<EnfermeriaMedicamento> EnfermeriaMedicamentos => Set<EnfermeriaMedicamento>();
    public DbSet<EnfermeriaInventario> EnfermeriaInventario => Set<EnfermeriaInventario>();
    public DbSet<EnfermeriaAlergia> EnfermeriaAlergias => Set<EnfermeriaAlergia>();
    public DbSet<EnfermeriaEmergencia> EnfermeriaEmergencias => Set<EnfermeriaEmergencia>();

    partial void ConfigureEnfermeria(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ExpedienteMedico>(entity =>
        {
            entity.ToTable("ExpedientesMedicos");
            entity.Property(x => x.TipoSangre).HasMaxLength(10);
            entity.Property(x => x.ContactoEmergencia).HasMaxLength(200);
            entity.Property(x => x.TelefonoEmergencia).HasMaxLength(40);
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ConsultaMedica>(entity =>
        {
            entity.ToTable("ConsultasMedicas");
            entity.Property(x => x.Motivo).HasMaxLength(500);
            entity.Property(x => x.Diagnostico).HasMaxLength(1000);
            entity.Property(x => x.Estado).HasMaxLength(30);
            entity.Property(x => x.MotivoAnulacion).HasMaxLength(500);
            entity.HasIndex(x => new { x.FechaConsulta, x.EstudianteId }).HasDatabaseName("IX_ConsultasMedicas_Fecha_Estudiante");
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.Usuario).WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<EnfermeriaMedicamento>(entity =>
        {
            entity.ToTable("EnfermeriaMedicamentos");
            entity.Property(x => x.Codigo).HasMaxLength(20);
            entity.Property(x => x.Nombre).HasMaxLength(180);
            entity.Property(x => x.Estado).HasMaxLength(30);
            entity.Property(x => x.RowVersion).IsRowVersion();
        });

        modelBuilder.Entity<EnfermeriaInventario>(entity =>
        {
            entity.ToTable("EnfermeriaInventario");
            entity.Property(x => x.Codigo).HasMaxLength(20);
            entity.Property(x => x.Articulo).HasMaxLength(180);
            entity.Property(x => x.Estado).HasMaxLength(30);
            entity.Property(x => x.RowVersion).IsRowVersion();
        });

        modelBuilder.Entity<EnfermeriaAlergia>(entity =>
        {
            entity.ToTable("EnfermeriaAlergias");
            entity.Property(x => x.Nombre).HasMaxLength(250);
            entity.Property(x => x.Nivel).HasMaxLength(30);
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<EnfermeriaEmergencia>(entity =>
        {
            entity.ToTable("EnfermeriaEmergencias");
            entity.Property(x => x.Motivo).HasMaxLength(500);
            entity.Property(x => x.Contacto).HasMaxLength(250);
            entity.Property(x => x.Estado).HasMaxLength(30);
            entity.HasOne(x => x.ConsultaMedica).WithMany().HasForeignKey(x => x.ConsultaMedicaId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(x => x.Estudiante).WithMany().HasForeignKey(x => x.EstudianteId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
