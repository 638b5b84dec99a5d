/*
 * Creates ten human-resources tables in SQL Server, each tied to an employee row in dbo.Empleados,
 * and removes them again on rollback. The DbContext and Migration attributes bind this class to
 * PriberenDbContext and give it the identifier that Entity Framework records in its migrations
 * history. Up sends one raw SQL batch in which every table is created only if no user table of
 * that name already exists. Because each table has a foreign key to dbo.Empleados, that table must
 * exist before Up runs. Down drops the ten tables but leaves dbo.Empleados in place.
 */
using PRIBEREN.Data.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace PRIBEREN.Data.Migrations;

[DbContext(typeof(PriberenDbContext))]
[Migration("20260829103854_VersionedRrhhOperationalTables1262")]
public partial class VersionedRrhhOperationalTables1262 : Migration
{
    /// <summary>
    /// Each block runs only when OBJECT_ID finds no user table ('U') of that name. The check looks
    /// at the name alone, so an existing table keeps its current columns and does not get the index
    /// that sits inside the same BEGIN...END. Every table has an identity key starting at 1 and a
    /// foreign key on EmpleadoId. Each also gets a composite index that starts with EmpleadoId and
    /// is followed by its date column or columns, which serves lookups of one employee's rows by
    /// date. Inserts into any of these tables fail unless the EmpleadoId already exists in
    /// dbo.Empleados.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    => migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.RRHH_Asistencias', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_Asistencias
    (
        AsistenciaId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_Asistencias PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        Fecha DATE NOT NULL,
        HoraEntrada TIME NULL,
        HoraSalida TIME NULL,
        Estado NVARCHAR(50) NOT NULL,
        Observacion NVARCHAR(500) NULL,
        FechaRegistro DATETIME NOT NULL CONSTRAINT DF_RRHH_Asistencias_FechaRegistro DEFAULT(GETDATE()),
        CONSTRAINT FK_RRHH_Asistencias_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_Asistencias_Empleado_Fecha ON dbo.RRHH_Asistencias(EmpleadoId, Fecha);
END;

IF OBJECT_ID(N'dbo.RRHH_PermisosControl', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_PermisosControl
    (
        PermisoControlId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_PermisosControl PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        TipoPermiso NVARCHAR(80) NOT NULL,
        Fecha DATE NOT NULL,
        Horas DECIMAL(9,2) NOT NULL CONSTRAINT DF_RRHH_PermisosControl_Horas DEFAULT(0),
        Estado NVARCHAR(40) NOT NULL,
        Motivo NVARCHAR(500) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_RRHH_PermisosControl_FechaRegistro DEFAULT(SYSDATETIME()),
        CONSTRAINT FK_RRHH_PermisosControl_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_PermisosControl_Empleado_Fecha ON dbo.RRHH_PermisosControl(EmpleadoId, Fecha);
END;

IF OBJECT_ID(N'dbo.RRHH_LicenciasControl', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_LicenciasControl
    (
        LicenciaControlId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_LicenciasControl PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        TipoLicencia NVARCHAR(80) NOT NULL,
        FechaInicio DATE NOT NULL,
        FechaFin DATE NOT NULL,
        Estado NVARCHAR(40) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_RRHH_LicenciasControl_FechaRegistro DEFAULT(SYSDATETIME()),
        Observacion NVARCHAR(500) NOT NULL,
        CONSTRAINT FK_RRHH_LicenciasControl_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_LicenciasControl_Empleado_Rango ON dbo.RRHH_LicenciasControl(EmpleadoId, FechaInicio, FechaFin);
END;

IF OBJECT_ID(N'dbo.RRHH_VacacionesControl', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_VacacionesControl
    (
        VacacionControlId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_VacacionesControl PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        FechaInicio DATE NOT NULL,
        FechaFin DATE NOT NULL,
        Estado NVARCHAR(40) NOT NULL,
        FechaRegistro DATE NOT NULL CONSTRAINT DF_RRHH_VacacionesControl_FechaRegistro DEFAULT(CONVERT(date, GETDATE())),
        Observacion NVARCHAR(500) NOT NULL,
        CONSTRAINT FK_RRHH_VacacionesControl_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_VacacionesControl_Empleado_Rango ON dbo.RRHH_VacacionesControl(EmpleadoId, FechaInicio, FechaFin);
END;

IF OBJECT_ID(N'dbo.RRHH_SancionesControl', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_SancionesControl
    (
        SancionControlId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_SancionesControl PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        TipoFalta NVARCHAR(80) NOT NULL,
        TipoSancion NVARCHAR(120) NOT NULL,
        Fecha DATE NOT NULL,
        Estado NVARCHAR(40) NOT NULL,
        Observacion NVARCHAR(500) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_RRHH_SancionesControl_FechaRegistro DEFAULT(SYSDATETIME()),
        CONSTRAINT FK_RRHH_SancionesControl_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_SancionesControl_Empleado_Fecha ON dbo.RRHH_SancionesControl(EmpleadoId, Fecha);
END;

IF OBJECT_ID(N'dbo.RRHH_EvaluacionesControl', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_EvaluacionesControl
    (
        EvaluacionControlId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_EvaluacionesControl PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        Area NVARCHAR(100) NOT NULL,
        Fecha DATE NOT NULL,
        Puntuacion INT NOT NULL,
        Resultado NVARCHAR(50) NOT NULL,
        Observacion NVARCHAR(500) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_RRHH_EvaluacionesControl_FechaRegistro DEFAULT(SYSDATETIME()),
        CONSTRAINT FK_RRHH_EvaluacionesControl_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_EvaluacionesControl_Empleado_Fecha ON dbo.RRHH_EvaluacionesControl(EmpleadoId, Fecha);
END;

IF OBJECT_ID(N'dbo.RRHH_CapacitacionesDesarrollo', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_CapacitacionesDesarrollo
    (
        CapacitacionId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_CapacitacionesDesarrollo PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        Nombre NVARCHAR(180) NOT NULL,
        Tipo NVARCHAR(80) NOT NULL,
        Horas INT NOT NULL,
        Fecha DATE NOT NULL,
        Estado NVARCHAR(40) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_RRHH_CapacitacionesDesarrollo_FechaRegistro DEFAULT(SYSDATETIME()),
        CONSTRAINT FK_RRHH_CapacitacionesDesarrollo_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_CapacitacionesDesarrollo_Empleado_Fecha ON dbo.RRHH_CapacitacionesDesarrollo(EmpleadoId, Fecha);
END;

IF OBJECT_ID(N'dbo.RRHH_ExpedientesPersonal', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_ExpedientesPersonal
    (
        ExpedienteId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_ExpedientesPersonal PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        TipoDocumento NVARCHAR(100) NOT NULL,
        FechaDocumento DATE NOT NULL,
        Descripcion NVARCHAR(500) NOT NULL,
        Estado NVARCHAR(40) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_RRHH_ExpedientesPersonal_FechaRegistro DEFAULT(SYSDATETIME()),
        CONSTRAINT FK_RRHH_ExpedientesPersonal_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_ExpedientesPersonal_Empleado_Fecha ON dbo.RRHH_ExpedientesPersonal(EmpleadoId, FechaDocumento);
END;

IF OBJECT_ID(N'dbo.RRHH_DocumentosPersonal', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_DocumentosPersonal
    (
        DocumentoId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_DocumentosPersonal PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        TipoDocumento NVARCHAR(100) NOT NULL,
        NombreDocumento NVARCHAR(200) NOT NULL,
        FechaEmision DATE NOT NULL,
        FechaVencimiento DATE NULL,
        Estado NVARCHAR(40) NOT NULL,
        Observacion NVARCHAR(500) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_RRHH_DocumentosPersonal_FechaRegistro DEFAULT(SYSDATETIME()),
        CONSTRAINT FK_RRHH_DocumentosPersonal_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_DocumentosPersonal_Empleado_Emision ON dbo.RRHH_DocumentosPersonal(EmpleadoId, FechaEmision);
END;

IF OBJECT_ID(N'dbo.RRHH_HistorialLaboral', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.RRHH_HistorialLaboral
    (
        HistorialId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RRHH_HistorialLaboral PRIMARY KEY,
        EmpleadoId INT NOT NULL,
        TipoMovimiento NVARCHAR(100) NOT NULL,
        Fecha DATE NOT NULL,
        Origen NVARCHAR(200) NOT NULL,
        Destino NVARCHAR(200) NOT NULL,
        Observacion NVARCHAR(500) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_RRHH_HistorialLaboral_FechaRegistro DEFAULT(SYSDATETIME()),
        CONSTRAINT FK_RRHH_HistorialLaboral_Empleados FOREIGN KEY (EmpleadoId) REFERENCES dbo.Empleados(EmpleadoId)
    );

    CREATE INDEX IX_RRHH_HistorialLaboral_Empleado_Fecha ON dbo.RRHH_HistorialLaboral(EmpleadoId, Fecha);
END;");

    /// <summary>
    /// Drops the tables in the reverse of the order Up created them. None of the ten references
    /// another, so the order is not forced by their foreign keys, and dropping them does not affect
    /// dbo.Empleados. DROP TABLE IF EXISTS needs SQL Server 2016 or later, and it skips any table
    /// that is already gone instead of raising an error. A table that already existed before Up ran
    /// is still dropped here, together with all of its rows.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    => migrationBuilder.Sql(@"DROP TABLE IF EXISTS dbo.RRHH_HistorialLaboral;
DROP TABLE IF EXISTS dbo.RRHH_DocumentosPersonal;
DROP TABLE IF EXISTS dbo.RRHH_ExpedientesPersonal;
DROP TABLE IF EXISTS dbo.RRHH_CapacitacionesDesarrollo;
DROP TABLE IF EXISTS dbo.RRHH_EvaluacionesControl;
DROP TABLE IF EXISTS dbo.RRHH_SancionesControl;
DROP TABLE IF EXISTS dbo.RRHH_VacacionesControl;
DROP TABLE IF EXISTS dbo.RRHH_LicenciasControl;
DROP TABLE IF EXISTS dbo.RRHH_PermisosControl;
DROP TABLE IF EXISTS dbo.RRHH_Asistencias;");
}
