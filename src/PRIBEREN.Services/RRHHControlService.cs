/*
 * Reads and records human-resources control data (attendance, permissions, leaves, vacations,
 * sanctions and evaluations) by running raw T-SQL over the EF Core context's own database
 * connection. Every listing demands the RRHH_ADMIN permission and then streams rows through
 * LeerAsync into DTOs, joining each record to its employee's trimmed full name. Every registration
 * first validates its arguments, then demands write access and the permission, then confirms the
 * employee exists and is active. It then hands its insert to ExecuteWithAuditAsync, which writes
 * the record and an audit row in one transaction. Attendance listings also derive overtime hours
 * from the stored entry and exit times.
 */
using System.Globalization;
using System.Data;
using System.Data.Common;
using System.Text;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

/// <summary>
/// Reads and writes share the single connection owned by the injected DbContext; each helper opens
/// it only when it was closed and closes it again afterwards, leaving an already-open connection as
/// it found it.
/// </summary>
public class RRHHControlService
{
    /// <summary>
    /// Used both for the EF existence check on Empleados and, through GetDbConnection, for every
    /// raw SQL command in this class.
    /// </summary>
    private readonly PriberenDbContext _context;
    /// <summary>
    /// Consulted through DemandAccess before any insert is run.
    /// </summary>
    private readonly WriteAccessGuard _writeGuard;
    /// <summary>
    /// Supplies the RRHH_ADMIN permission check and the UsuarioId written into each audit row.
    /// </summary>
    private readonly CurrentUserSession _session;

    public RRHHControlService(PriberenDbContext context, WriteAccessGuard writeGuard, CurrentUserSession session)
    {
        _context = context;
        _writeGuard = writeGuard;
        _session = session;
    }

    /// <summary>
    /// Lists only active employees, ordered by first and then last names; the display name is
    /// joined and trimmed in SQL, so an empty name part leaves no leading or trailing space.
    /// </summary>
    public async Task<List<RRHHEmpleadoComboDto>> ObtenerEmpleadosAsync()
    {
        DemandPermission();
        var lista = new List<RRHHEmpleadoComboDto>();

        await LeerAsync("""
SELECT EmpleadoId, LTRIM(RTRIM(Nombres + ' ' + Apellidos)) AS Nombre
FROM dbo.Empleados
WHERE Activo = 1
ORDER BY Nombres, Apellidos;
""", null, reader => lista.Add(new RRHHEmpleadoComboDto
        {
            EmpleadoId = reader.GetInt32(0),
            Nombre = reader.GetString(1)
        }));

        return lista;
    }

    public async Task<List<RRHHAsistenciaControlDto>> ObtenerAsistenciasAsync()
    {
        DemandPermission();

        var lista = new List<RRHHAsistenciaControlDto>();
        await LeerAsync("""
SELECT a.AsistenciaId, a.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)) AS Empleado,
       a.Fecha, a.HoraEntrada, a.HoraSalida, a.Estado, ISNULL(a.Observacion, '') AS Observacion
FROM dbo.RRHH_Asistencias a
INNER JOIN dbo.Empleados e ON e.EmpleadoId = a.EmpleadoId
ORDER BY a.Fecha DESC, a.AsistenciaId DESC;
""", null, reader =>
        {
            // A NULL time becomes an empty string, which CalcularHorasExtras cannot parse and so
            // scores as zero overtime; a stored 08:30:00 is shown as "08:30" regardless of the
            // current culture.
            var entrada = reader.IsDBNull(4) ? string.Empty : ((TimeSpan)reader.GetValue(4)).ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            var salida = reader.IsDBNull(5) ? string.Empty : ((TimeSpan)reader.GetValue(5)).ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            // Estado is read twice from column 6, once for display and once to decide whether
            // overtime applies.
            lista.Add(new RRHHAsistenciaControlDto
            {
                AsistenciaId = reader.GetInt32(0),
                EmpleadoId = reader.GetInt32(1),
                Empleado = reader.GetString(2),
                Fecha = reader.GetDateTime(3),
                HoraEntrada = entrada,
                HoraSalida = salida,
                Estado = reader.GetString(6),
                HorasExtras = CalcularHorasExtras(entrada, salida, reader.GetString(6)),
                Observacion = reader.GetString(7)
            });
        });

        return lista;
    }

    /// <summary>
    /// Argument checks run before DemandAccess and the database lookup, so malformed input is
    /// rejected without touching the session or the database.
    /// </summary>
    public async Task RegistrarAsistenciaAsync(int empleadoId, DateTime fecha, string entrada, string salida, string estado, string observacion)
    {
        RRHHRecordValidator.ValidateEmployee(empleadoId);
        RRHHRecordValidator.ValidateRequired(estado, nameof(estado), 50);
        RRHHRecordValidator.ValidateOptional(observacion, nameof(observacion), 500);
        // Blank or whitespace-only times are accepted; they trim to an empty string, and NULLIF in
        // the insert turns that into a NULL time column.
        ValidateTimeOrEmpty(entrada, nameof(entrada));
        ValidateTimeOrEmpty(salida, nameof(salida));
        DemandAccess();
        await ValidateEmployeeExistsAsync(empleadoId);

        // The stored date drops any time of day, and the audit detail is that date in the current
        // culture's short date format.
        await ExecuteWithAuditAsync("""
INSERT INTO dbo.RRHH_Asistencias (EmpleadoId, Fecha, HoraEntrada, HoraSalida, Estado, Observacion)
VALUES (
    @EmpleadoId,
    @Fecha,
    CAST(NULLIF(@Entrada, '') AS time),
    CAST(NULLIF(@Salida, '') AS time),
    @Estado,
    NULLIF(@Observacion, '')
);
""", new Dictionary<string, object?>
        {
            ["@EmpleadoId"] = empleadoId,
            ["@Fecha"] = fecha.Date,
            ["@Entrada"] = entrada.Trim(),
            ["@Salida"] = salida.Trim(),
            ["@Estado"] = estado.Trim(),
            ["@Observacion"] = observacion.Trim()
        }, "RRHH_Asistencias", "Crear asistencia", fecha.ToString("d"));
    }

    /// <summary>
    /// Rows come back newest date first, with ties broken by the highest id.
    /// </summary>
    public async Task<List<RRHHPermisoControlDto>> ObtenerPermisosAsync()
    {
        DemandPermission();
        var lista = new List<RRHHPermisoControlDto>();
        await LeerAsync("""
SELECT p.PermisoControlId, p.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)) AS Empleado,
       p.TipoPermiso, p.Fecha, p.Horas, p.Estado, p.Motivo
FROM dbo.RRHH_PermisosControl p
INNER JOIN dbo.Empleados e ON e.EmpleadoId = p.EmpleadoId
ORDER BY p.Fecha DESC, p.PermisoControlId DESC;
""", null, reader => lista.Add(new RRHHPermisoControlDto
        {
            PermisoId = reader.GetInt32(0),
            EmpleadoId = reader.GetInt32(1),
            Empleado = reader.GetString(2),
            TipoPermiso = reader.GetString(3),
            Fecha = reader.GetDateTime(4),
            Horas = reader.GetDecimal(5),
            Estado = reader.GetString(6),
            Motivo = reader.GetString(7)
        }));

        return lista;
    }

    public async Task RegistrarPermisoAsync(int empleadoId, string tipo, DateTime fecha, decimal horas, string estado, string motivo)
    {
        RRHHRecordValidator.ValidateEmployee(empleadoId);
        RRHHRecordValidator.ValidateRequired(tipo, nameof(tipo), 80);
        RRHHRecordValidator.ValidateRequired(estado, nameof(estado), 40);
        RRHHRecordValidator.ValidateOptional(motivo, nameof(motivo), 500);
        // Hours must lie in the range (0, 24]: 0 and -1 are rejected, 24 is accepted and 24.5 is
        // rejected.
        if (horas <= decimal.Zero || horas > 24)
        {
            throw new ArgumentOutOfRangeException(nameof(horas), "Las horas deben ser mayores que cero y no exceder 24.");
        }
        DemandAccess();
        await ValidateEmployeeExistsAsync(empleadoId);

        await ExecuteWithAuditAsync("""
INSERT INTO dbo.RRHH_PermisosControl (EmpleadoId, TipoPermiso, Fecha, Horas, Estado, Motivo)
VALUES (@EmpleadoId, @Tipo, @Fecha, @Horas, @Estado, @Motivo);
""", new Dictionary<string, object?>
        {
            ["@EmpleadoId"] = empleadoId,
            ["@Tipo"] = tipo.Trim(),
            ["@Fecha"] = fecha.Date,
            ["@Horas"] = horas,
            ["@Estado"] = estado.Trim(),
            ["@Motivo"] = motivo.Trim()
        }, "RRHH_PermisosControl", "Crear permiso", tipo.Trim());
    }

    public async Task<List<RRHHLicenciaControlDto>> ObtenerLicenciasAsync()
    {
        DemandPermission();
        // The map reads by position, so its indexes must follow the column order built in
        // ObtenerRangoAsync: key, EmpleadoId, Empleado, the type column, FechaInicio, FechaFin,
        // Estado, Observacion.
        return await ObtenerRangoAsync("dbo.RRHH_LicenciasControl", "LicenciaControlId", reader => new RRHHLicenciaControlDto
        {
            LicenciaId = reader.GetInt32(0),
            EmpleadoId = reader.GetInt32(1),
            Empleado = reader.GetString(2),
            TipoLicencia = reader.GetString(3),
            FechaInicio = reader.GetDateTime(4),
            FechaFin = reader.GetDateTime(5),
            Estado = reader.GetString(6),
            Observacion = reader.GetString(7)
        }, "TipoLicencia");
    }

    /// <summary>
    /// A null request throws before any validation; both dates are stored without their time of
    /// day.
    /// </summary>
    public async Task RegistrarLicenciaAsync(RRHHLicenciaRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        RRHHRecordValidator.ValidateEmployee(request.EmpleadoId);
        RRHHRecordValidator.ValidateRequired(request.Tipo, nameof(request.Tipo), 80);
        RRHHRecordValidator.ValidateRequired(request.Estado, nameof(request.Estado), 40);
        RRHHRecordValidator.ValidateOptional(request.Observacion, nameof(request.Observacion), 500);
        RRHHRecordValidator.ValidateRange(request.FechaInicio, request.FechaFin);

        DemandAccess();
        await ValidateEmployeeExistsAsync(request.EmpleadoId);
        // The inserted type is trimmed, while the audit detail receives request.Tipo exactly as
        // given.
        await ExecuteWithAuditAsync("""
INSERT INTO dbo.RRHH_LicenciasControl
    (EmpleadoId, TipoLicencia, FechaInicio, FechaFin, Estado, Observacion)
VALUES (@EmpleadoId, @Tipo, @Inicio, @Fin, @Estado, @Observacion);
""", new Dictionary<string, object?>
        {
            ["@EmpleadoId"] = request.EmpleadoId,
            ["@Tipo"] = request.Tipo.Trim(),
            ["@Inicio"] = request.FechaInicio.Date,
            ["@Fin"] = request.FechaFin.Date,
            ["@Estado"] = request.Estado.Trim(),
            ["@Observacion"] = request.Observacion.Trim()
        }, "RRHH_LicenciasControl", "Crear licencia laboral", request.Tipo);
    }

    /// <summary>
    /// Vacations are ordered by start date rather than by registration date; FechaRegistro is read
    /// here but the insert below never supplies it.
    /// </summary>
    public async Task<List<RRHHVacacionControlDto>> ObtenerVacacionesAsync()
    {
        DemandPermission();
        var lista = new List<RRHHVacacionControlDto>();
        await LeerAsync("""
SELECT v.VacacionControlId, v.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)) AS Empleado,
       v.FechaInicio, v.FechaFin, v.Estado, v.FechaRegistro, v.Observacion
FROM dbo.RRHH_VacacionesControl v
INNER JOIN dbo.Empleados e ON e.EmpleadoId = v.EmpleadoId
ORDER BY v.FechaInicio DESC, v.VacacionControlId DESC;
""", null, reader => lista.Add(new RRHHVacacionControlDto
        {
            VacacionId = reader.GetInt32(0),
            EmpleadoId = reader.GetInt32(1),
            Empleado = reader.GetString(2),
            FechaInicio = reader.GetDateTime(3),
            FechaFin = reader.GetDateTime(4),
            Estado = reader.GetString(5),
            FechaRegistro = reader.GetDateTime(6),
            Observacion = reader.GetString(7)
        }));

        return lista;
    }

    public async Task RegistrarVacacionAsync(RRHHVacacionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        RRHHRecordValidator.ValidateEmployee(request.EmpleadoId);
        RRHHRecordValidator.ValidateRequired(request.Estado, nameof(request.Estado), 40);
        RRHHRecordValidator.ValidateOptional(request.Observacion, nameof(request.Observacion), 500);
        RRHHRecordValidator.ValidateRange(request.FechaInicio, request.FechaFin);

        DemandAccess();
        await ValidateEmployeeExistsAsync(request.EmpleadoId);
        // The audit detail is the range in short date form, e.g. a start and end date joined by "
        // - ".
        await ExecuteWithAuditAsync("""
INSERT INTO dbo.RRHH_VacacionesControl
    (EmpleadoId, FechaInicio, FechaFin, Estado, Observacion)
VALUES (@EmpleadoId, @Inicio, @Fin, @Estado, @Observacion);
""", new Dictionary<string, object?>
        {
            ["@EmpleadoId"] = request.EmpleadoId,
            ["@Inicio"] = request.FechaInicio.Date,
            ["@Fin"] = request.FechaFin.Date,
            ["@Estado"] = request.Estado.Trim(),
            ["@Observacion"] = request.Observacion.Trim()
        }, "RRHH_VacacionesControl", "Crear vacaciones", request.FechaInicio.ToString("d") + " - " + request.FechaFin.ToString("d"));
    }

    /// <summary>
    /// Sanctions are listed newest date first, with ties broken by the highest id.
    /// </summary>
    public async Task<List<RRHHSancionControlDto>> ObtenerSancionesAsync()
    {
        DemandPermission();
        var lista = new List<RRHHSancionControlDto>();
        await LeerAsync("""
SELECT s.SancionControlId, s.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)) AS Empleado,
       s.TipoFalta, s.TipoSancion, s.Fecha, s.Estado, s.Observacion
FROM dbo.RRHH_SancionesControl s
INNER JOIN dbo.Empleados e ON e.EmpleadoId = s.EmpleadoId
ORDER BY s.Fecha DESC, s.SancionControlId DESC;
""", null, reader => lista.Add(new RRHHSancionControlDto
        {
            SancionId = reader.GetInt32(0),
            EmpleadoId = reader.GetInt32(1),
            Empleado = reader.GetString(2),
            TipoFalta = reader.GetString(3),
            TipoSancion = reader.GetString(4),
            Fecha = reader.GetDateTime(5),
            Estado = reader.GetString(6),
            Observacion = reader.GetString(7)
        }));

        return lista;
    }

    /// <summary>
    /// The audit detail is the sanction type as given, untrimmed, while the inserted values are
    /// trimmed.
    /// </summary>
    public async Task RegistrarSancionAsync(RRHHSancionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        RRHHRecordValidator.ValidateEmployee(request.EmpleadoId);
        RRHHRecordValidator.ValidateRequired(request.TipoFalta, nameof(request.TipoFalta), 80);
        RRHHRecordValidator.ValidateRequired(request.TipoSancion, nameof(request.TipoSancion), 120);
        RRHHRecordValidator.ValidateRequired(request.Estado, nameof(request.Estado), 40);
        RRHHRecordValidator.ValidateOptional(request.Observacion, nameof(request.Observacion), 500);

        DemandAccess();
        await ValidateEmployeeExistsAsync(request.EmpleadoId);
        await ExecuteWithAuditAsync("""
INSERT INTO dbo.RRHH_SancionesControl
    (EmpleadoId, TipoFalta, TipoSancion, Fecha, Estado, Observacion)
VALUES (@EmpleadoId, @Falta, @Sancion, @Fecha, @Estado, @Observacion);
""", new Dictionary<string, object?>
        {
            ["@EmpleadoId"] = request.EmpleadoId,
            ["@Falta"] = request.TipoFalta.Trim(),
            ["@Sancion"] = request.TipoSancion.Trim(),
            ["@Fecha"] = request.Fecha.Date,
            ["@Estado"] = request.Estado.Trim(),
            ["@Observacion"] = request.Observacion.Trim()
        }, "RRHH_SancionesControl", "Crear sanción", request.TipoSancion);
    }

    /// <summary>
    /// Puntuacion is read as a 32-bit integer, matching the int passed when an evaluation is
    /// registered.
    /// </summary>
    public async Task<List<RRHHEvaluacionControlDto>> ObtenerEvaluacionesAsync()
    {
        DemandPermission();
        var lista = new List<RRHHEvaluacionControlDto>();
        await LeerAsync("""
SELECT ev.EvaluacionControlId, ev.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)) AS Empleado,
       ev.Area, ev.Fecha, ev.Puntuacion, ev.Resultado, ev.Observacion
FROM dbo.RRHH_EvaluacionesControl ev
INNER JOIN dbo.Empleados e ON e.EmpleadoId = ev.EmpleadoId
ORDER BY ev.Fecha DESC, ev.EvaluacionControlId DESC;
""", null, reader => lista.Add(new RRHHEvaluacionControlDto
        {
            EvaluacionId = reader.GetInt32(0),
            EmpleadoId = reader.GetInt32(1),
            Empleado = reader.GetString(2),
            Area = reader.GetString(3),
            Fecha = reader.GetDateTime(4),
            Puntuacion = reader.GetInt32(5),
            Resultado = reader.GetString(6),
            Observacion = reader.GetString(7)
        }));

        return lista;
    }

    /// <summary>
    /// The score goes through ValidateScore before access is demanded, so an out-of-range score
    /// fails without any permission or database check.
    /// </summary>
    public async Task RegistrarEvaluacionAsync(RRHHEvaluacionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        RRHHRecordValidator.ValidateEmployee(request.EmpleadoId);
        RRHHRecordValidator.ValidateRequired(request.Area, nameof(request.Area), 100);
        RRHHRecordValidator.ValidateRequired(request.Resultado, nameof(request.Resultado), 50);
        RRHHRecordValidator.ValidateOptional(request.Observacion, nameof(request.Observacion), 500);
        RRHHRecordValidator.ValidateScore(request.Puntuacion);

        DemandAccess();
        await ValidateEmployeeExistsAsync(request.EmpleadoId);
        await ExecuteWithAuditAsync("""
INSERT INTO dbo.RRHH_EvaluacionesControl
    (EmpleadoId, Area, Fecha, Puntuacion, Resultado, Observacion)
VALUES (@EmpleadoId, @Area, @Fecha, @Puntuacion, @Resultado, @Observacion);
""", new Dictionary<string, object?>
        {
            ["@EmpleadoId"] = request.EmpleadoId,
            ["@Area"] = request.Area.Trim(),
            ["@Fecha"] = request.Fecha.Date,
            ["@Puntuacion"] = request.Puntuacion,
            ["@Resultado"] = request.Resultado.Trim(),
            ["@Observacion"] = request.Observacion.Trim()
        }, "RRHH_EvaluacionesControl", "Crear evaluación", request.Area);
    }

    /// <summary>
    /// Missing and inactive employees are treated the same way; AsNoTracking keeps the lookup from
    /// adding entities to the context's change tracker.
    /// </summary>
    private async Task ValidateEmployeeExistsAsync(int employeeId)
    {
        // Runs through EF on the same connection that the raw SQL commands use.
        var exists = await _context.Empleados.AsNoTracking()
            .AnyAsync(e => e.EmpleadoId == employeeId && e.Activo);

        if (!exists)
        {
            throw new InvalidOperationException("El empleado seleccionado no existe o está inactivo.");
        }
    }

    /// <summary>
    /// The write guard is checked before the permission, so a caller lacking both sees the
    /// write-guard failure first.
    /// </summary>
    private void DemandAccess()
    {
        _writeGuard.DemandWriteAccess();
        DemandPermission();
    }

    /// <summary>
    /// Reads need only this permission; writes reach it through DemandAccess.
    /// </summary>
    private void DemandPermission()
    {
        if (!_session.HasPermission("RRHH_ADMIN"))
        {
            throw new UnauthorizedAccessException("No tiene permiso para administrar Recursos Humanos.");
        }
    }

    /// <summary>
    /// Runs one data statement and one audit insert inside a single transaction, so both rows are
    /// committed together or neither is kept.
    /// </summary>
    private async Task ExecuteWithAuditAsync(string sql, Dictionary<string, object?> parameters,
        string table, string action, string detail)
    {
        // Access is demanded again here, so the audit helper itself refuses any caller without
        // write access and permission.
        DemandAccess();
        var connection = _context.Database.GetDbConnection();
        // Remembers whether this call opened the connection, so that only such a connection is
        // closed in the finally block.
        var shouldClose = connection.State != ConnectionState.Open;
        if (shouldClose) await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            await using (var command = connection.CreateCommand())
            {
                // Each command must be enlisted in the transaction explicitly, or the provider
                // would run it outside it.
                command.Transaction = transaction;
                command.CommandText = sql;
                AgregarParametros(command, parameters);
                await command.ExecuteNonQueryAsync();
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Modulo is fixed to 'RRHH' and Fecha comes from the database server's clock;
                // Equipo records the machine running this process.
                command.CommandText = """
INSERT INTO dbo.AuditoriaSistema
    (UsuarioId, Modulo, Accion, TablaAfectada, ValorNuevo, Equipo, Fecha)
VALUES (@UsuarioId, 'RRHH', @Accion, @Tabla, @Detalle, @Equipo, SYSDATETIME());
""";
                AgregarParametros(command, new Dictionary<string, object?>
                {
                    ["@UsuarioId"] = _session.UsuarioId,
                    ["@Accion"] = action,
                    ["@Tabla"] = table,
                    ["@Detalle"] = detail,
                    ["@Equipo"] = Environment.MachineName
                });
                await command.ExecuteNonQueryAsync();
            }

            // The commit is reached only after both inserts have succeeded.
            await transaction.CommitAsync();
        }
        catch
        {
            // Any failure in either insert or in the commit rolls back both and rethrows the
            // original exception unchanged.
            await transaction.RollbackAsync();
            throw;
        }
        finally { if (shouldClose) await connection.CloseAsync(); }
    }

    /// <summary>
    /// The table, key and type-column names are spliced into the SQL text rather than bound as
    /// parameters; the only caller passes fixed literals.
    /// </summary>
    private async Task<List<T>> ObtenerRangoAsync<T>(string table, string key,
        Func<DbDataReader, T> map, string typeColumn)
    {
        // The result has eight columns in a fixed order that each map callback reads by position.
        var sql = $"""
SELECT x.{key}, x.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)) AS Empleado,
       x.{typeColumn}, x.FechaInicio, x.FechaFin, x.Estado, x.Observacion
FROM {table} x
INNER JOIN dbo.Empleados e ON e.EmpleadoId = x.EmpleadoId
ORDER BY x.FechaInicio DESC, x.{key} DESC;
""";
        var lista = new List<T>();
        await LeerAsync(sql, null, reader => lista.Add(map(reader)));
        return lista;
    }

    /// <summary>
    /// Calls map once per row while the reader is positioned on that row, so the callback must read
    /// what it needs before returning.
    /// </summary>
    private async Task LeerAsync(string sql,
        Dictionary<string, object?>? parametros,
        Action<DbDataReader> map)
    {
        var connection = _context.Database.GetDbConnection();
        var cerrar = connection.State != ConnectionState.Open;
        if (cerrar) await connection.OpenAsync();
        try
        {
            // Because command and reader are declared inside try, they are disposed before the
            // finally block closes the connection.
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            AgregarParametros(command, parametros);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) map(reader);
        }
        finally { if (cerrar) await connection.CloseAsync(); }
    }

    /// <summary>
    /// An empty or whitespace value passes; anything else must parse as a TimeSpan under the
    /// current culture, so "08:30" passes and "abc" throws ArgumentException.
    /// </summary>
    private static void ValidateTimeOrEmpty(string value, string parameterName)
    {
        if (!string.IsNullOrWhiteSpace(value) && !TimeSpan.TryParse(value.Trim(), CultureInfo.CurrentCulture, out _))
            throw new ArgumentException("La hora debe usar un formato válido, por ejemplo 08:30.", parameterName);
    }

    /// <summary>
    /// A null dictionary adds no parameters, as the read queries need; a null value is sent as
    /// DBNull so the column receives SQL NULL.
    /// </summary>
    private static void AgregarParametros(DbCommand command, Dictionary<string, object?>? parametros)
    {
        if (parametros is null) return;
        foreach (var item in parametros)
        {
            var p = command.CreateParameter();
            p.ParameterName = item.Key;
            p.Value = item.Value ?? DBNull.Value;
            command.Parameters.Add(p);
        }
    }

    /// <summary>
    /// Only "Presente" and "Tardanza" can earn overtime; every other state, and any time that fails
    /// to parse, yields 0.
    /// </summary>
    private static decimal CalcularHorasExtras(string entradaTexto, string salidaTexto, string estado)
    {
        if (estado is not "Presente" and not "Tardanza") return 0m;
        if (!TimeSpan.TryParse(entradaTexto, out var entrada) || !TimeSpan.TryParse(salidaTexto, out var salida)) return 0m;
        // Adding 24 and taking the remainder wraps a shift past midnight: entry 22:00 and exit
        // 08:00 gives -14 + 24 = 10 hours, while entry 08:00 and exit 18:30 gives 10.5.
        var horas = ((salida - entrada).TotalHours + 24) % 24;
        // Only time beyond 8 hours counts, so 10.5 hours yields 2.5 and exactly 8 hours yields 0.
        return horas > 8 ? (decimal)(horas - 8) : 0m;
    }
}
