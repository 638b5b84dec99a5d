/*
 * Reads and records personnel files, documents and job-history entries in SQL Server tables
 * through raw ADO.NET commands on the Entity Framework connection. Each read checks the RRHH_ADMIN
 * permission and passes every row through ReadAsync into a list ordered newest first. Each write
 * validates the request, checks write access and permission, confirms the employee exists and is
 * active, then hands its INSERT to ExecuteWithAuditAsync. That helper runs the INSERT and an audit
 * row in one transaction. Both helpers open the shared connection only when it is closed, and
 * close it again only in that case.
 */
using System.Data;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

public sealed record RRHHLicenciaRequest(
    int EmpleadoId,
    string Tipo,
    DateTime FechaInicio,
    DateTime FechaFin,
    string Estado,
    string Observacion);

public sealed record RRHHVacacionRequest(
    int EmpleadoId,
    DateTime FechaInicio,
    DateTime FechaFin,
    string Estado,
    string Observacion);

public sealed class RRHHPersonalRecordsService
{
    /// <summary>
    /// The context's connection is reused by both helpers, so EF queries and raw commands go
    /// through the same connection.
    /// </summary>
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    private readonly CurrentUserSession _session;

    /// <summary>
    /// Dependencies are stored as given and shared by every method for the lifetime of this
    /// instance.
    /// </summary>
    public RRHHPersonalRecordsService(PriberenDbContext context, WriteAccessGuard writeGuard, CurrentUserSession session)
    {
        _context = context;
        _writeGuard = writeGuard;
        _session = session;
    }

    /// <summary>
    /// Needs only RRHH_ADMIN, not write access. With no paging or filter, every file row is
    /// returned with the employee's name.
    /// </summary>
    public async Task<List<RRHHExpedienteDto>> ObtenerExpedientesAsync()
    {
        DemandPermission();
        var result = new List<RRHHExpedienteDto>();
        // The name joins first and last names with a space and trims both ends, so an empty first
        // name and 'Ruiz' give 'Ruiz' rather than ' Ruiz'. Rows with equal dates list the higher
        // ExpedienteId first.
        await ReadAsync("""
            SELECT x.ExpedienteId, x.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)),
                   x.TipoDocumento, x.FechaDocumento, x.Descripcion, x.Estado
            FROM dbo.RRHH_ExpedientesPersonal x
            INNER JOIN dbo.Empleados e ON e.EmpleadoId = x.EmpleadoId
            ORDER BY x.FechaDocumento DESC, x.ExpedienteId DESC;
            """, reader => result.Add(new RRHHExpedienteDto
            {
                ExpedienteId = reader.GetInt32(0),
                EmpleadoId = reader.GetInt32(1),
                Empleado = reader.GetString(2),
                TipoDocumento = reader.GetString(3),
                FechaDocumento = reader.GetDateTime(4),
                Descripcion = reader.GetString(5),
                Estado = reader.GetString(6)
            }));
        return result;
    }

    public async Task<List<RRHHDocumentoDto>> ObtenerDocumentosAsync()
    {
        DemandPermission();
        var result = new List<RRHHDocumentoDto>();
        // Only FechaVencimiento is checked for DBNull and mapped to a nullable date. The other
        // columns are read directly. Ties on FechaEmision put the higher DocumentoId first.
        await ReadAsync("""
            SELECT x.DocumentoId, x.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)),
                   x.TipoDocumento, x.NombreDocumento, x.FechaEmision, x.FechaVencimiento, x.Estado, x.Observacion
            FROM dbo.RRHH_DocumentosPersonal x
            INNER JOIN dbo.Empleados e ON e.EmpleadoId = x.EmpleadoId
            ORDER BY x.FechaEmision DESC, x.DocumentoId DESC;
            """, reader => result.Add(new RRHHDocumentoDto
            {
                DocumentoId = reader.GetInt32(0),
                EmpleadoId = reader.GetInt32(1),
                Empleado = reader.GetString(2),
                TipoDocumento = reader.GetString(3),
                NombreDocumento = reader.GetString(4),
                FechaEmision = reader.GetDateTime(5),
                FechaVencimiento = reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                Estado = reader.GetString(7),
                Observacion = reader.GetString(8)
            }));
        return result;
    }

    public async Task<List<RRHHHistorialDto>> ObtenerHistorialAsync()
    {
        DemandPermission();
        var result = new List<RRHHHistorialDto>();
        // Same join and name trimming as the other reads, ordered by movement date and then by
        // HistorialId, newest first.
        await ReadAsync("""
            SELECT x.HistorialId, x.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)),
                   x.TipoMovimiento, x.Fecha, x.Origen, x.Destino, x.Observacion
            FROM dbo.RRHH_HistorialLaboral x
            INNER JOIN dbo.Empleados e ON e.EmpleadoId = x.EmpleadoId
            ORDER BY x.Fecha DESC, x.HistorialId DESC;
            """, reader => result.Add(new RRHHHistorialDto
            {
                HistorialId = reader.GetInt32(0),
                EmpleadoId = reader.GetInt32(1),
                Empleado = reader.GetString(2),
                TipoMovimiento = reader.GetString(3),
                Fecha = reader.GetDateTime(4),
                Origen = reader.GetString(5),
                Destino = reader.GetString(6),
                Observacion = reader.GetString(7)
            }));
        return result;
    }

    public async Task RegistrarExpedienteAsync(RRHHExpedienteRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // All field checks run before DemandAccess, so malformed input is rejected with a
        // validation error even for a user without rights.
        RRHHRecordValidator.ValidateEmployee(request.EmpleadoId);
        RRHHRecordValidator.ValidateRequired(request.TipoDocumento, "TipoDocumento", 100);
        RRHHRecordValidator.ValidateRequired(request.Estado, "Estado", 40);
        RRHHRecordValidator.ValidateOptional(request.Descripcion, "Descripcion", 500);
        DemandAccess();
        // The existence check runs after the permission checks, so a caller without rights never
        // queries Empleados.
        await ValidateEmployeeExistsAsync(request.EmpleadoId);
        // Text values are trimmed and the date is cut to midnight with .Date. The audit detail
        // gets TipoDocumento untrimmed.
        await ExecuteWithAuditAsync("""
            INSERT INTO dbo.RRHH_ExpedientesPersonal
                (EmpleadoId, TipoDocumento, FechaDocumento, Descripcion, Estado)
            VALUES (@EmpleadoId, @Tipo, @Fecha, @Descripcion, @Estado);
            """, new Dictionary<string, object>
            {
                ["@EmpleadoId"] = request.EmpleadoId,
                ["@Tipo"] = request.TipoDocumento.Trim(),
                ["@Fecha"] = request.FechaDocumento.Date,
                ["@Descripcion"] = request.Descripcion.Trim(),
                ["@Estado"] = request.Estado.Trim()
            }, "RRHH_ExpedientesPersonal", "Crear expediente", request.TipoDocumento);
    }

    public async Task RegistrarDocumentoAsync(RRHHDocumentoRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        RRHHRecordValidator.ValidateEmployee(request.EmpleadoId);
        RRHHRecordValidator.ValidateRequired(request.TipoDocumento, "TipoDocumento", 100);
        RRHHRecordValidator.ValidateRequired(request.NombreDocumento, "NombreDocumento", 200);
        RRHHRecordValidator.ValidateRequired(request.Estado, "Estado", 40);
        RRHHRecordValidator.ValidateOptional(request.Observacion, "Observacion", 500);
        // The range check runs only when an expiry date is given. A null FechaVencimiento skips it
        // and is stored as NULL through AddParameters.
        if (request.FechaVencimiento.HasValue) RRHHRecordValidator.ValidateRange(request.FechaEmision, request.FechaVencimiento.Value);
        DemandAccess();
        await ValidateEmployeeExistsAsync(request.EmpleadoId);
        await ExecuteWithAuditAsync("""
            INSERT INTO dbo.RRHH_DocumentosPersonal
                (EmpleadoId, TipoDocumento, NombreDocumento, FechaEmision, FechaVencimiento, Estado, Observacion)
            VALUES (@EmpleadoId, @Tipo, @Nombre, @Emision, @Vencimiento, @Estado, @Observacion);
            """, new Dictionary<string, object>
            {
                ["@EmpleadoId"] = request.EmpleadoId,
                ["@Tipo"] = request.TipoDocumento.Trim(),
                ["@Nombre"] = request.NombreDocumento.Trim(),
                ["@Emision"] = request.FechaEmision.Date,
                ["@Vencimiento"] = request.FechaVencimiento?.Date,
                ["@Estado"] = request.Estado.Trim(),
                ["@Observacion"] = request.Observacion.Trim()
            }, "RRHH_DocumentosPersonal", "Crear documento", request.NombreDocumento);
    }

    public async Task RegistrarHistorialAsync(RRHHHistorialRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        RRHHRecordValidator.ValidateEmployee(request.EmpleadoId);
        RRHHRecordValidator.ValidateRequired(request.TipoMovimiento, "TipoMovimiento", 100);
        RRHHRecordValidator.ValidateRequired(request.Destino, "Destino", 200);
        // Origen goes through the optional check while Destino is required, and both are trimmed
        // before the insert.
        RRHHRecordValidator.ValidateOptional(request.Origen, "Origen", 200);
        RRHHRecordValidator.ValidateOptional(request.Observacion, "Observacion", 500);
        DemandAccess();
        await ValidateEmployeeExistsAsync(request.EmpleadoId);
        await ExecuteWithAuditAsync("""
            INSERT INTO dbo.RRHH_HistorialLaboral
                (EmpleadoId, TipoMovimiento, Fecha, Origen, Destino, Observacion)
            VALUES (@EmpleadoId, @Tipo, @Fecha, @Origen, @Destino, @Observacion);
            """, new Dictionary<string, object>
            {
                ["@EmpleadoId"] = request.EmpleadoId,
                ["@Tipo"] = request.TipoMovimiento.Trim(),
                ["@Fecha"] = request.Fecha.Date,
                ["@Origen"] = request.Origen.Trim(),
                ["@Destino"] = request.Destino.Trim(),
                ["@Observacion"] = request.Observacion.Trim()
            }, "RRHH_HistorialLaboral", "Crear movimiento laboral", request.TipoMovimiento);
    }
    /// <summary>
    /// Throws unless an Empleados row with this id exists and is flagged Activo. AsNoTracking keeps
    /// the check from attaching entities to the shared context.
    /// </summary>
    private async Task ValidateEmployeeExistsAsync(int employeeId)
    {
        if (!await _context.Empleados.AsNoTracking().AnyAsync(e => e.EmpleadoId == employeeId && e.Activo))
            throw new InvalidOperationException("El empleado seleccionado no existe o está inactivo.");
    }

    /// <summary>
    /// Write paths check the write guard first and then the RRHH_ADMIN permission. Reads call only
    /// DemandPermission.
    /// </summary>
    private void DemandAccess()
    {
        _writeGuard.DemandWriteAccess();
        DemandPermission();
    }

    private void DemandPermission()
    {
        // The permission is asked of the session on each call, and no result is kept here.
        if (!_session.HasPermission("RRHH_ADMIN")) throw new UnauthorizedAccessException("No tiene permiso para administrar Recursos Humanos.");
    }

    private async Task ReadAsync(string sql, Action<System.Data.Common.DbDataReader> map)
    {
        var connection = _context.Database.GetDbConnection();
        // Records whether this method opened the connection, so one already opened by the context
        // or a caller stays open afterwards.
        var close = connection.State != ConnectionState.Open;
        if (close) await connection.OpenAsync();
        try
        {
            await using var command = connection.CreateCommand();
            // The SQL runs without parameters. map is called once per row while the reader sits on
            // it, so it must copy the values out rather than keep the reader.
            command.CommandText = sql;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) map(reader);
        }
        finally
        {
            if (close) await connection.CloseAsync();
        }
    }

    private async Task ExecuteWithAuditAsync(
        string sql,
        Dictionary<string, object> parameters,
        string table,
        string action,
        string detail)
    {
        // Access is checked again here, so every audited write is guarded no matter which caller
        // reaches it.
        DemandAccess();
        var connection = _context.Database.GetDbConnection();
        var close = connection.State != ConnectionState.Open;
        if (close) await connection.OpenAsync();
        // The data INSERT and the audit INSERT are both bound to this transaction, so a record is
        // not kept without its audit row.
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                AddParameters(command, parameters);
                await command.ExecuteNonQueryAsync();
            }
            await using (var audit = connection.CreateCommand())
            {
                audit.Transaction = transaction;
                audit.CommandText = """
                    INSERT INTO dbo.AuditoriaSistema
                        (UsuarioId, Modulo, Accion, TablaAfectada, ValorNuevo, Equipo, Fecha)
                    VALUES (@UsuarioId, 'RRHH', @Accion, @Tabla, @Detalle, @Equipo, SYSDATETIME());
                    """;
                // UsuarioId comes from the session and Equipo from the local machine name. The
                // timestamp comes from the server clock through SYSDATETIME().
                AddParameters(audit, new Dictionary<string, object>
                {
                    ["@UsuarioId"] = _session.UsuarioId,
                    ["@Accion"] = action,
                    ["@Tabla"] = table,
                    ["@Detalle"] = detail,
                    ["@Equipo"] = Environment.MachineName
                });
                await audit.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();
        }
        catch
        {
            // A failure in either command rolls back both inserts and rethrows the original
            // exception to the caller.
            await transaction.RollbackAsync();
            throw;
        }
        finally
        {
            // Closes only a connection this method opened, the same rule ReadAsync follows.
            if (close) await connection.CloseAsync();
        }
    }

    private static void AddParameters(System.Data.Common.DbCommand command, Dictionary<string, object> parameters)
    {
        // Each dictionary key becomes the parameter name as written, including the @ prefix the
        // SQL text uses.
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // ADO.NET expects DBNull.Value for SQL NULL, so nulls are converted here. A missing
            // FechaVencimiento, for example, is written as NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
