using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    // El SQL de instalación y licencias no envía todas las columnas: toman los valores por defecto
    // de la migración VersionedLicensingAndAcceptanceTables1262 (SYSUTCDATETIME() en SQL Server).
    private const string FechaUtcActualSql = "SYSUTCDATETIME()";

    partial void ConfigureLicencias(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<InstalacionSistema>(entity =>
        {
            entity.ToTable("InstalacionesSistema");
            entity.HasKey(x => x.InstalacionId);
            entity.Property(x => x.InstalacionId).ValueGeneratedNever();
            entity.Property(x => x.VersionEsquema).HasDefaultValue(2);
            entity.Property(x => x.ConfiguracionCompletada).HasDefaultValue(false);
            entity.Property(x => x.TrialEquipoId).HasMaxLength(256).HasDefaultValue("");
            entity.Property(x => x.TrialInicioUtc).HasDefaultValueSql(FechaUtcActualSql);
            entity.Property(x => x.TrialFinUtc).HasDefaultValueSql(FechaUtcActualSql);
            entity.Property(x => x.TrialFirma).HasDefaultValue("");
            entity.Property(x => x.RecoveryCodeHash).HasMaxLength(500).HasDefaultValue("");
            entity.Property(x => x.UltimaValidacionUtc).HasDefaultValueSql(FechaUtcActualSql);
            entity.Property(x => x.RecoveryIntentosFallidos).HasDefaultValue(0);
        });

        modelBuilder.Entity<ActivacionSistema>(entity =>
        {
            entity.ToTable("ActivacionesSistema");
            entity.HasKey(x => x.ActivacionId);
            entity.Property(x => x.EquipoId).HasMaxLength(256);
            entity.Property(x => x.MachineKey).HasMaxLength(256).HasDefaultValue("");
            entity.Property(x => x.TipoLicencia).HasMaxLength(100);
            entity.Property(x => x.Estado).HasMaxLength(50);
            entity.Property(x => x.FechaUltimaValidacion).HasDefaultValueSql(FechaUtcActualSql);
            entity.Property(x => x.FirmaActivacion).HasDefaultValue("");
            entity.Property(x => x.VersionEsquema).HasDefaultValue(1);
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
            entity.Property(x => x.FechaCreacion).HasDefaultValueSql(FechaUtcActualSql);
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
            entity.Property(x => x.FechaAplicacionUtc).HasDefaultValueSql(FechaUtcActualSql);
            entity.Property(x => x.Huella).HasMaxLength(128);
            entity.HasIndex(x => x.Version).IsUnique().HasDatabaseName("UX_EsquemaVersiones_Version");
        });
    }
}
