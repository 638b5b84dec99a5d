/*
 * Registers the human-resources tables: four core entities (departments, positions, employees,
 * contracts) and ten per-employee control tables such as attendance, leave, sanctions and work
 * history. Each control table gets an explicitly named key, date-only columns, a composite index
 * led by EmpleadoId, a named foreign key to Empleados with Restrict, and a server-side default for
 * FechaRegistro. None of the relationships set here cascade. A department, position or employee
 * can therefore be removed only after the rows that refer to it are gone.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<Empleado> Empleados => Set<Empleado>();
    public DbSet<Departamento> Departamentos => Set<Departamento>();
    public DbSet<Cargo> Cargos => Set<Cargo>();
    public DbSet<Contrato> Contratos => Set<Contrato>();

    // Tablas de la migración VersionedRrhhOperationalTables1262 (los servicios las usan por SQL).
    public DbSet<RRHHAsistencia> RRHHAsistencias => Set<RRHHAsistencia>();
    public DbSet<RRHHPermisoControl> RRHHPermisosControl => Set<RRHHPermisoControl>();
    public DbSet<RRHHLicenciaControl> RRHHLicenciasControl => Set<RRHHLicenciaControl>();
    public DbSet<RRHHVacacionControl> RRHHVacacionesControl => Set<RRHHVacacionControl>();
    public DbSet<RRHHSancionControl> RRHHSancionesControl => Set<RRHHSancionControl>();
    public DbSet<RRHHEvaluacionControl> RRHHEvaluacionesControl => Set<RRHHEvaluacionControl>();
    public DbSet<RRHHCapacitacionDesarrollo> RRHHCapacitacionesDesarrollo => Set<RRHHCapacitacionDesarrollo>();
    public DbSet<RRHHExpedientePersonal> RRHHExpedientesPersonal => Set<RRHHExpedientePersonal>();
    public DbSet<RRHHDocumentoPersonal> RRHHDocumentosPersonal => Set<RRHHDocumentoPersonal>();
    public DbSet<RRHHHistorialLaboral> RRHHHistorialLaboral => Set<RRHHHistorialLaboral>();

    // Las inserciones por SQL no envían FechaRegistro: la columna toma la fecha del servidor
    // (CURRENT_TIMESTAMP vale en SQL Server y en SQLite).
    private const string FechaActualSql = "CURRENT_TIMESTAMP";

    /// <summary>
    /// Runs once per model build, called from OnModelCreating. Each block below only shapes the
    /// mapping, so any change here alters the schema EF expects the database to match.
    /// </summary>
    partial void ConfigureRrhh(ModelBuilder modelBuilder)
    {
        // Departments sit at the top: Cargo and Empleado both reference them with Restrict, so a
        // department still in use cannot be deleted.
        modelBuilder.Entity<Departamento>(e =>
        {
            e.ToTable("Departamentos");
            e.HasKey(x => x.DepartamentoId);
            e.Property(x => x.Nombre).HasMaxLength(100);
        });

        modelBuilder.Entity<Cargo>(e =>
        {
            e.ToTable("Cargos");
            e.HasKey(x => x.CargoId);
            e.Property(x => x.Nombre).HasMaxLength(100);
            // (18, 2) keeps two decimals and at most 16 digits before the point, so the largest
            // value is 9,999,999,999,999,999.99.
            e.Property(x => x.SalarioBase).HasPrecision(18, 2);
            // A position belongs to one department through DepartamentoId, which is exposed as the
            // Departamento navigation. WithMany() with no argument gives Departamento no
            // collection pointing back.
            e.HasOne(x => x.Departamento).WithMany().HasForeignKey(x => x.DepartamentoId).OnDelete(DeleteBehavior.Restrict);
        });

        // Employees link to a department and a position. Both links use Restrict, so any employee
        // blocks deleting either one.
        modelBuilder.Entity<Empleado>(e =>
        {
            e.ToTable("Empleados");
            e.HasKey(x => x.EmpleadoId);
            e.Property(x => x.CodigoEmpleado).HasMaxLength(20);
            e.Property(x => x.Nombres).HasMaxLength(100);
            e.Property(x => x.Apellidos).HasMaxLength(100);
            // Uses the same (18, 2) precision as Cargo.SalarioBase, so a value copied between the
            // two keeps both of its decimals.
            e.Property(x => x.SalarioBase).HasPrecision(18, 2);
            // Column order matters here. Queries that filter or sort on FechaCreacion first can
            // seek on this index, but a filter on Activo or Nombres alone cannot.
            e.HasIndex(x => new { x.FechaCreacion, x.Activo, x.Nombres }).HasDatabaseName("IX_Empleados_Fecha_Activo_Nombre");
            e.HasOne(x => x.Departamento).WithMany().HasForeignKey(x => x.DepartamentoId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Cargo).WithMany().HasForeignKey(x => x.CargoId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Contrato>(e =>
        {
            e.ToTable("Contratos");
            e.HasKey(x => x.ContratoId);
            e.Property(x => x.Salario).HasPrecision(18, 2);
            // Contracts block deleting their employee, so an employee with contracts stays until
            // those contracts are removed.
            e.HasOne(x => x.Empleado).WithMany().HasForeignKey(x => x.EmpleadoId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHAsistencia>(e =>
        {
            e.ToTable("RRHH_Asistencias");
            // The key is AsistenciaId, which EF's naming convention (Id, or the type name plus Id)
            // would not find, so HasKey is required. The same holds for every control table below.
            e.HasKey(x => x.AsistenciaId);
            // Fecha keeps only the calendar day, and the Hora columns below keep only the clock
            // time.
            e.Property(x => x.Fecha).HasColumnType("date");
            e.Property(x => x.HoraEntrada).HasColumnType("time");
            e.Property(x => x.HoraSalida).HasColumnType("time");
            e.Property(x => x.Estado).HasMaxLength(50);
            e.Property(x => x.Observacion).HasMaxLength(500);
            // Only this table and VacacionesControl give FechaRegistro a column type. Here,
            // datetime keeps the time of day that CURRENT_TIMESTAMP supplies.
            e.Property(x => x.FechaRegistro).HasColumnType("datetime").HasDefaultValueSql(FechaActualSql);
            // Because EmpleadoId leads, the index serves lookups for one employee over a date
            // range, e.g. EmpleadoId = 7 between two dates.
            e.HasIndex(x => new { x.EmpleadoId, x.Fecha }).HasDatabaseName("IX_RRHH_Asistencias_Empleado_Fecha");
            // Neither side has a navigation, so the entity carries only EmpleadoId. The constraint
            // name is fixed so the model matches the database's foreign key, and renaming it here
            // also requires renaming it in the database.
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_Asistencias_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHPermisoControl>(e =>
        {
            e.ToTable("RRHH_PermisosControl");
            e.HasKey(x => x.PermisoControlId);
            e.Property(x => x.TipoPermiso).HasMaxLength(80);
            e.Property(x => x.Fecha).HasColumnType("date");
            // (9, 2) allows values up to 9,999,999.99 with two decimals, e.g. 1.5 for an hour and
            // a half.
            e.Property(x => x.Horas).HasPrecision(9, 2);
            e.Property(x => x.Estado).HasMaxLength(40);
            e.Property(x => x.Motivo).HasMaxLength(500);
            // EF treats a column with a SQL default as generated on insert. A FechaRegistro left
            // at its CLR default is left out of the INSERT, so the server time is stored.
            e.Property(x => x.FechaRegistro).HasDefaultValueSql(FechaActualSql);
            e.HasIndex(x => new { x.EmpleadoId, x.Fecha }).HasDatabaseName("IX_RRHH_PermisosControl_Empleado_Fecha");
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_PermisosControl_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHLicenciaControl>(e =>
        {
            e.ToTable("RRHH_LicenciasControl");
            e.HasKey(x => x.LicenciaControlId);
            e.Property(x => x.TipoLicencia).HasMaxLength(80);
            e.Property(x => x.FechaInicio).HasColumnType("date");
            e.Property(x => x.FechaFin).HasColumnType("date");
            e.Property(x => x.Estado).HasMaxLength(40);
            e.Property(x => x.FechaRegistro).HasDefaultValueSql(FechaActualSql);
            e.Property(x => x.Observacion).HasMaxLength(500);
            // Indexing both ends of the range after EmpleadoId helps overlap checks for one
            // employee, such as FechaInicio <= end and FechaFin >= start.
            e.HasIndex(x => new { x.EmpleadoId, x.FechaInicio, x.FechaFin }).HasDatabaseName("IX_RRHH_LicenciasControl_Empleado_Rango");
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_LicenciasControl_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHVacacionControl>(e =>
        {
            e.ToTable("RRHH_VacacionesControl");
            e.HasKey(x => x.VacacionControlId);
            e.Property(x => x.FechaInicio).HasColumnType("date");
            e.Property(x => x.FechaFin).HasColumnType("date");
            e.Property(x => x.Estado).HasMaxLength(40);
            // Here FechaRegistro is a date column, so the CURRENT_TIMESTAMP default keeps only the
            // day. E.g. a row inserted at 15:40 reads back as that date at midnight.
            e.Property(x => x.FechaRegistro).HasColumnType("date").HasDefaultValueSql(FechaActualSql);
            e.Property(x => x.Observacion).HasMaxLength(500);
            e.HasIndex(x => new { x.EmpleadoId, x.FechaInicio, x.FechaFin }).HasDatabaseName("IX_RRHH_VacacionesControl_Empleado_Rango");
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_VacacionesControl_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHSancionControl>(e =>
        {
            e.ToTable("RRHH_SancionesControl");
            e.HasKey(x => x.SancionControlId);
            e.Property(x => x.TipoFalta).HasMaxLength(80);
            e.Property(x => x.TipoSancion).HasMaxLength(120);
            e.Property(x => x.Fecha).HasColumnType("date");
            e.Property(x => x.Estado).HasMaxLength(40);
            e.Property(x => x.Observacion).HasMaxLength(500);
            e.Property(x => x.FechaRegistro).HasDefaultValueSql(FechaActualSql);
            e.HasIndex(x => new { x.EmpleadoId, x.Fecha }).HasDatabaseName("IX_RRHH_SancionesControl_Empleado_Fecha");
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_SancionesControl_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHEvaluacionControl>(e =>
        {
            e.ToTable("RRHH_EvaluacionesControl");
            e.HasKey(x => x.EvaluacionControlId);
            e.Property(x => x.Area).HasMaxLength(100);
            e.Property(x => x.Fecha).HasColumnType("date");
            e.Property(x => x.Resultado).HasMaxLength(50);
            e.Property(x => x.Observacion).HasMaxLength(500);
            e.Property(x => x.FechaRegistro).HasDefaultValueSql(FechaActualSql);
            e.HasIndex(x => new { x.EmpleadoId, x.Fecha }).HasDatabaseName("IX_RRHH_EvaluacionesControl_Empleado_Fecha");
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_EvaluacionesControl_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHCapacitacionDesarrollo>(e =>
        {
            e.ToTable("RRHH_CapacitacionesDesarrollo");
            e.HasKey(x => x.CapacitacionId);
            e.Property(x => x.Nombre).HasMaxLength(180);
            e.Property(x => x.Tipo).HasMaxLength(80);
            e.Property(x => x.Fecha).HasColumnType("date");
            e.Property(x => x.Estado).HasMaxLength(40);
            e.Property(x => x.FechaRegistro).HasDefaultValueSql(FechaActualSql);
            e.HasIndex(x => new { x.EmpleadoId, x.Fecha }).HasDatabaseName("IX_RRHH_CapacitacionesDesarrollo_Empleado_Fecha");
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_CapacitacionesDesarrollo_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHExpedientePersonal>(e =>
        {
            e.ToTable("RRHH_ExpedientesPersonal");
            e.HasKey(x => x.ExpedienteId);
            e.Property(x => x.TipoDocumento).HasMaxLength(100);
            e.Property(x => x.FechaDocumento).HasColumnType("date");
            e.Property(x => x.Descripcion).HasMaxLength(500);
            e.Property(x => x.Estado).HasMaxLength(40);
            e.Property(x => x.FechaRegistro).HasDefaultValueSql(FechaActualSql);
            // This entity has no Fecha, so the index uses FechaDocumento as its second column.
            e.HasIndex(x => new { x.EmpleadoId, x.FechaDocumento }).HasDatabaseName("IX_RRHH_ExpedientesPersonal_Empleado_Fecha");
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_ExpedientesPersonal_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHDocumentoPersonal>(e =>
        {
            e.ToTable("RRHH_DocumentosPersonal");
            e.HasKey(x => x.DocumentoId);
            e.Property(x => x.TipoDocumento).HasMaxLength(100);
            e.Property(x => x.NombreDocumento).HasMaxLength(200);
            e.Property(x => x.FechaEmision).HasColumnType("date");
            // FechaVencimiento is not part of the index below, so searches by expiry date across
            // employees get no help from it.
            e.Property(x => x.FechaVencimiento).HasColumnType("date");
            e.Property(x => x.Estado).HasMaxLength(40);
            e.Property(x => x.Observacion).HasMaxLength(500);
            e.Property(x => x.FechaRegistro).HasDefaultValueSql(FechaActualSql);
            e.HasIndex(x => new { x.EmpleadoId, x.FechaEmision }).HasDatabaseName("IX_RRHH_DocumentosPersonal_Empleado_Emision");
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_DocumentosPersonal_Empleados").OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RRHHHistorialLaboral>(e =>
        {
            e.ToTable("RRHH_HistorialLaboral");
            e.HasKey(x => x.HistorialId);
            e.Property(x => x.TipoMovimiento).HasMaxLength(100);
            e.Property(x => x.Fecha).HasColumnType("date");
            e.Property(x => x.Origen).HasMaxLength(200);
            e.Property(x => x.Destino).HasMaxLength(200);
            e.Property(x => x.Observacion).HasMaxLength(500);
            e.Property(x => x.FechaRegistro).HasDefaultValueSql(FechaActualSql);
            e.HasIndex(x => new { x.EmpleadoId, x.Fecha }).HasDatabaseName("IX_RRHH_HistorialLaboral_Empleado_Fecha");
            // As with every control table, history rows block deleting their employee. Removing an
            // employee first requires clearing its rows from all ten control tables and from
            // Contratos.
            e.HasOne<Empleado>().WithMany().HasForeignKey(x => x.EmpleadoId).HasConstraintName("FK_RRHH_HistorialLaboral_Empleados").OnDelete(DeleteBehavior.Restrict);
        });
    }
}
