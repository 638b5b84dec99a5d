using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    partial void ConfigureLicencias(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<InstalacionSistema>(entity =>
        {
            entity.ToTable("InstalacionesSistema");
            entity.HasKey(x => x.InstalacionId);
            entity.Property(x => x.InstalacionId).ValueGeneratedNever();
            entity.Property(x => x.TrialEquipoId).HasMaxLength(256);
            entity.Property(x => x.RecoveryCodeHash).HasMaxLength(500);
        });

        modelBuilder.Entity<ActivacionSistema>(entity =>
        {
            entity.ToTable("ActivacionesSistema");
            entity.HasKey(x => x.ActivacionId);
            entity.Property(x => x.EquipoId).HasMaxLength(256);
            entity.Property(x => x.MachineKey).HasMaxLength(256);
            entity.Property(x => x.TipoLicencia).HasMaxLength(100);
            entity.Property(x => x.Estado).HasMaxLength(50);
            entity.HasIndex(x => x.EquipoId).IsUnique().HasDatabaseName("UX_ActivacionesSistema_EquipoId");
            entity.HasIndex(x => x.MachineKey).HasDatabaseName("IX_ActivacionesSistema_MachineKey");
        });

        modelBuilder.Entity<LicenciaSistema>(entity =>
        {
            entity.ToTable("LicenciasSistema");
            entity.HasKey(x => x.LicenciaId);
            entity.Property(x => x.TipoLicencia).HasMaxLength(100);
            entity.Property(x => x.SerialHash).HasMaxLength(128);
            entity.Property(x => x.LicenseKeyId).HasMaxLength(100);
            entity.Property(x => x.PayloadLicenseId).HasMaxLength(100);
            entity.Property(x => x.Estado).HasMaxLength(50);
            entity.Property(x => x.EquipoId).HasMaxLength(256);
            entity.Property(x => x.UsuarioActivacion).HasMaxLength(150);
            entity.Property(x => x.UsuarioCreacion).HasMaxLength(150);
            entity.Property(x => x.Observacion).HasMaxLength(1000);
            entity.HasIndex(x => x.SerialHash).IsUnique().HasDatabaseName("UX_LicenciasSistema_SerialHash");
        });

        modelBuilder.Entity<EsquemaVersion>(entity =>
        {
            entity.ToTable("EsquemaVersiones");
            entity.HasKey(x => x.EsquemaVersionId);
            entity.Property(x => x.Version).HasMaxLength(30);
            entity.Property(x => x.Huella).HasMaxLength(128);
            entity.HasIndex(x => x.Version).IsUnique().HasDatabaseName("UX_EsquemaVersiones_Version");
        });
    }
}
