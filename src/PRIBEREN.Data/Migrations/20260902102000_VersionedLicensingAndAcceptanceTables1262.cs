/*
 * Up runs one raw SQL batch that creates four tables when they are missing: InstalacionesSistema,
 * ActivacionesSistema, LicenciasSistema and EsquemaVersiones. The same batch adds any listed
 * column or index that an existing copy lacks, and then records a row for version 1.19.0 in
 * EsquemaVersiones. Each statement is guarded by OBJECT_ID, COL_LENGTH, sys.indexes or
 * row-existence checks, so the batch can be rerun or applied to a database that already holds some
 * of these objects. Down drops all four tables, each only if present.
 */
using System;
using PRIBEREN.Data.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PRIBEREN.Data.Migrations
{
    /// <summary>
    /// EF Core identifies this migration by the id in the Migration attribute and applies
    /// migrations in order of that id. A smaller timestamp prefix therefore runs first.
    /// </summary>
    [DbContext(typeof(PriberenDbContext))]
    [Migration("20260902102000_VersionedLicensingAndAcceptanceTables1262")]
    public class VersionedLicensingAndAcceptanceTables1262 : Migration
    {
        /// <summary>
        /// Within each table, CREATE TABLE comes before the COL_LENGTH checks. On a table created
        /// here, every listed column already exists, so those ALTERs are skipped. They only change
        /// an older copy of the table that lacks the columns. Every column added as NOT NULL
        /// carries a DEFAULT, because SQL Server cannot add a NOT NULL column without one to a
        /// table that already has rows; the default fills those rows. InstalacionId has no
        /// IDENTITY, so any insert must supply the key itself.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // UX_ActivacionesSistema_EquipoId allows at most one row per EquipoId. Creating it
            // fails if an existing table already holds duplicate EquipoId values, and that error
            // stops the batch. UX_LicenciasSistema_SerialHash is filtered on SerialHash IS NOT
            // NULL, so any number of rows may have a NULL hash while non-null hashes must be
            // distinct. EsquemaVersiones is unique on Version, and the final insert is guarded by
            // NOT EXISTS so a rerun does not collide with that index. Indexes are checked by name
            // only, so an index with the same name but different columns is left as it is.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.InstalacionesSistema', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.InstalacionesSistema
    (
        InstalacionId INT NOT NULL CONSTRAINT PK_InstalacionesSistema PRIMARY KEY,
        VersionEsquema INT NOT NULL CONSTRAINT DF_InstalacionesSistema_VersionEsquema DEFAULT (2),
        ConfiguracionCompletada BIT NOT NULL CONSTRAINT DF_InstalacionesSistema_ConfiguracionCompletada DEFAULT (0),
        InstitucionId INT NULL,
        AdministradorUsuarioId INT NULL,
        TrialEquipoId NVARCHAR(256) NOT NULL CONSTRAINT DF_InstalacionesSistema_TrialEquipoId DEFAULT (N''),
        TrialInicioUtc DATETIME2 NOT NULL CONSTRAINT DF_InstalacionesSistema_TrialInicioUtc DEFAULT (SYSUTCDATETIME()),
        TrialFinUtc DATETIME2 NOT NULL CONSTRAINT DF_InstalacionesSistema_TrialFinUtc DEFAULT (SYSUTCDATETIME()),
        TrialFirma NVARCHAR(MAX) NOT NULL CONSTRAINT DF_InstalacionesSistema_TrialFirma DEFAULT (N''),
        RecoveryCodeHash NVARCHAR(500) NOT NULL CONSTRAINT DF_InstalacionesSistema_RecoveryCodeHash DEFAULT (N''),
        UltimaValidacionUtc DATETIME2 NOT NULL CONSTRAINT DF_InstalacionesSistema_UltimaValidacionUtc DEFAULT (SYSUTCDATETIME()),
        FechaConfiguracionUtc DATETIME2 NULL,
        RecoveryIntentosFallidos INT NOT NULL CONSTRAINT DF_InstalacionesSistema_RecoveryIntentosFallidos DEFAULT (0),
        RecoveryBloqueadoHastaUtc DATETIME2 NULL,
        RecoveryUltimoIntentoUtc DATETIME2 NULL
    );
END;

IF COL_LENGTH(N'dbo.InstalacionesSistema', N'RecoveryIntentosFallidos') IS NULL
    ALTER TABLE dbo.InstalacionesSistema ADD RecoveryIntentosFallidos INT NOT NULL CONSTRAINT DF_InstalacionesSistema_RecoveryIntentosFallidos DEFAULT (0);
IF COL_LENGTH(N'dbo.InstalacionesSistema', N'RecoveryBloqueadoHastaUtc') IS NULL
    ALTER TABLE dbo.InstalacionesSistema ADD RecoveryBloqueadoHastaUtc DATETIME2 NULL;
IF COL_LENGTH(N'dbo.InstalacionesSistema', N'RecoveryUltimoIntentoUtc') IS NULL
    ALTER TABLE dbo.InstalacionesSistema ADD RecoveryUltimoIntentoUtc DATETIME2 NULL;
IF COL_LENGTH(N'dbo.InstalacionesSistema', N'VersionEsquema') IS NULL
    ALTER TABLE dbo.InstalacionesSistema ADD VersionEsquema INT NOT NULL CONSTRAINT DF_InstalacionesSistema_VersionEsquema DEFAULT (2);
IF COL_LENGTH(N'dbo.InstalacionesSistema', N'TrialEquipoId') IS NULL
    ALTER TABLE dbo.InstalacionesSistema ADD TrialEquipoId NVARCHAR(256) NOT NULL CONSTRAINT DF_InstalacionesSistema_TrialEquipoId DEFAULT (N'');
IF COL_LENGTH(N'dbo.InstalacionesSistema', N'TrialFirma') IS NULL
    ALTER TABLE dbo.InstalacionesSistema ADD TrialFirma NVARCHAR(MAX) NOT NULL CONSTRAINT DF_InstalacionesSistema_TrialFirma DEFAULT (N'');

IF OBJECT_ID(N'dbo.ActivacionesSistema', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ActivacionesSistema
    (
        ActivacionId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_ActivacionesSistema PRIMARY KEY,
        EquipoId NVARCHAR(256) NOT NULL,
        MachineKey NVARCHAR(256) NOT NULL CONSTRAINT DF_ActivacionesSistema_MachineKey DEFAULT (N''),
        TrialInicio DATETIME2 NOT NULL,
        TrialFin DATETIME2 NOT NULL,
        TipoLicencia NVARCHAR(100) NOT NULL,
        SerialActivado NVARCHAR(MAX) NULL,
        FechaActivacion DATETIME2 NULL,
        FechaExpiracion DATETIME2 NOT NULL,
        Estado NVARCHAR(50) NOT NULL,
        FechaUltimaValidacion DATETIME2 NOT NULL CONSTRAINT DF_ActivacionesSistema_FechaUltimaValidacion DEFAULT (SYSUTCDATETIME()),
        FirmaActivacion NVARCHAR(MAX) NOT NULL CONSTRAINT DF_ActivacionesSistema_FirmaActivacion DEFAULT (N''),
        VersionEsquema INT NOT NULL CONSTRAINT DF_ActivacionesSistema_VersionEsquema DEFAULT (1)
    );
END;

IF COL_LENGTH(N'dbo.ActivacionesSistema', N'MachineKey') IS NULL
    ALTER TABLE dbo.ActivacionesSistema ADD MachineKey NVARCHAR(256) NOT NULL CONSTRAINT DF_ActivacionesSistema_MachineKey DEFAULT (N'');
IF COL_LENGTH(N'dbo.ActivacionesSistema', N'FirmaActivacion') IS NULL
    ALTER TABLE dbo.ActivacionesSistema ADD FirmaActivacion NVARCHAR(MAX) NOT NULL CONSTRAINT DF_ActivacionesSistema_FirmaActivacion DEFAULT (N'');
IF COL_LENGTH(N'dbo.ActivacionesSistema', N'VersionEsquema') IS NULL
    ALTER TABLE dbo.ActivacionesSistema ADD VersionEsquema INT NOT NULL CONSTRAINT DF_ActivacionesSistema_VersionEsquema DEFAULT (1);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ActivacionesSistema') AND name = N'UX_ActivacionesSistema_EquipoId')
    CREATE UNIQUE INDEX UX_ActivacionesSistema_EquipoId ON dbo.ActivacionesSistema(EquipoId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ActivacionesSistema') AND name = N'IX_ActivacionesSistema_MachineKey')
    CREATE INDEX IX_ActivacionesSistema_MachineKey ON dbo.ActivacionesSistema(MachineKey);

IF OBJECT_ID(N'dbo.LicenciasSistema', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.LicenciasSistema
    (
        LicenciaId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_LicenciasSistema PRIMARY KEY,
        TipoLicencia NVARCHAR(100) NOT NULL,
        Serial NVARCHAR(MAX) NOT NULL,
        FirmaDigital NVARCHAR(MAX) NULL,
        SerialHash NVARCHAR(128) NULL,
        LicenseKeyId NVARCHAR(100) NULL,
        PayloadLicenseId NVARCHAR(100) NULL,
        FechaActivacion DATETIME2 NULL,
        FechaExpiracion DATETIME2 NOT NULL,
        Estado NVARCHAR(50) NOT NULL,
        FechaCreacion DATETIME2 NOT NULL CONSTRAINT DF_LicenciasSistema_FechaCreacion DEFAULT (SYSUTCDATETIME()),
        EquipoId NVARCHAR(256) NULL,
        UsuarioActivacion NVARCHAR(150) NULL,
        UsuarioCreacion NVARCHAR(150) NULL,
        Observacion NVARCHAR(1000) NULL
    );
END;

IF COL_LENGTH(N'dbo.LicenciasSistema', N'SerialHash') IS NULL
    ALTER TABLE dbo.LicenciasSistema ADD SerialHash NVARCHAR(128) NULL;
IF COL_LENGTH(N'dbo.LicenciasSistema', N'LicenseKeyId') IS NULL
    ALTER TABLE dbo.LicenciasSistema ADD LicenseKeyId NVARCHAR(100) NULL;
IF COL_LENGTH(N'dbo.LicenciasSistema', N'PayloadLicenseId') IS NULL
    ALTER TABLE dbo.LicenciasSistema ADD PayloadLicenseId NVARCHAR(100) NULL;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.LicenciasSistema') AND name = N'UX_LicenciasSistema_SerialHash')
    CREATE UNIQUE INDEX UX_LicenciasSistema_SerialHash ON dbo.LicenciasSistema(SerialHash) WHERE SerialHash IS NOT NULL;

IF OBJECT_ID(N'dbo.EsquemaVersiones', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.EsquemaVersiones
    (
        EsquemaVersionId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EsquemaVersiones PRIMARY KEY,
        Version NVARCHAR(30) NOT NULL,
        FechaAplicacionUtc DATETIME2 NOT NULL CONSTRAINT DF_EsquemaVersiones_FechaAplicacionUtc DEFAULT (SYSUTCDATETIME()),
        Huella NVARCHAR(128) NOT NULL
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.EsquemaVersiones') AND name = N'UX_EsquemaVersiones_Version')
    CREATE UNIQUE INDEX UX_EsquemaVersiones_Version ON dbo.EsquemaVersiones(Version);

IF NOT EXISTS (SELECT 1 FROM dbo.EsquemaVersiones WHERE Version = N'1.19.0')
BEGIN
    INSERT INTO dbo.EsquemaVersiones (Version, FechaAplicacionUtc, Huella)
    VALUES (N'1.19.0', SYSUTCDATETIME(), N'EFCORE-1.26.2-LICENSING-ACCEPTANCE');
END;");
        }

        /// <summary>
        /// Down removes the whole tables with all their rows, not only the columns and indexes Up
        /// may have added to a table that existed before. A table that is already absent is
        /// skipped.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drops run in the reverse of Up's creation order. None of these tables references
            // another through a foreign key in this batch, so each drop succeeds on its own.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.EsquemaVersiones', N'U') IS NOT NULL
    DROP TABLE dbo.EsquemaVersiones;
IF OBJECT_ID(N'dbo.LicenciasSistema', N'U') IS NOT NULL
    DROP TABLE dbo.LicenciasSistema;
IF OBJECT_ID(N'dbo.ActivacionesSistema', N'U') IS NOT NULL
    DROP TABLE dbo.ActivacionesSistema;
IF OBJECT_ID(N'dbo.InstalacionesSistema', N'U') IS NOT NULL
    DROP TABLE dbo.InstalacionesSistema;");
        }
    }
}
