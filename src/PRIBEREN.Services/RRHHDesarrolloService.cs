/*
 * Serves the RRHH development screens by running raw SQL on the EF Core context's own connection,
 * and uses EF queries for the settings table. Every read first calls DemandPermission, which
 * requires RRHH_ADMIN. Writes validate their input, then call DemandAccess, which checks the write
 * guard and the permission, and then commit the change together with an audit row. Settings are
 * stored as text rows whose keys start with RRHH_DESARROLLO_. They are read back with defaults and
 * range clamping, and saved as upserts plus an audit entity in one SaveChangesAsync. The helper
 * methods open the shared connection only when it is closed, and close it only if they opened it.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace PRIBEREN.Services;

/// <summary>
/// Centraliza acceso a las tablas funcionales de RRHH Desarrollo.
/// No toca la tabla Usuarios ni el acceso al sistema.
/// </summary>
public class RRHHDesarrolloService
{
    /// <summary>
    /// Its underlying DbConnection is shared by every raw SQL helper below, so they must leave it
    /// in the state they found it.
    /// </summary>
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    /// <summary>
    /// Supplies the RRHH_ADMIN permission check and the UsuarioId written into each audit row.
    /// </summary>
    private readonly CurrentUserSession _session;

    public RRHHDesarrolloService(
        PriberenDbContext context,
        WriteAccessGuard writeGuard,
        CurrentUserSession session)
    {
        _context = context;
        _writeGuard = writeGuard;
        _session = session;
    }

    /// <summary>
    /// Lists active employees ordered by first and last names, with the display name built in SQL
    /// as the two names joined by a space and trimmed.
    /// </summary>
    public async Task<List<RRHHEmpleadoComboDto>> ObtenerEmpleadosAsync()
    {
        DemandPermission();

        var lista = new List<RRHHEmpleadoComboDto>();

        await LeerAsync(@"
SELECT EmpleadoId, LTRIM(RTRIM(Nombres + ' ' + Apellidos)) AS Nombre
FROM dbo.Empleados
WHERE Activo = 1
ORDER BY Nombres, Apellidos;", null, reader =>
        {
            // The ordinals match the SELECT column order, so the two must change together.
            lista.Add(new RRHHEmpleadoComboDto
            {
                EmpleadoId = reader.GetInt32(0),
                Nombre = reader.GetString(1)
            });
        });

        return lista;
    }

    public async Task<List<string>> ObtenerDepartamentosAsync()
    {
        DemandPermission();
        var lista = new List<string> { "Todos" };
        await LeerAsync(@"
SELECT Nombre
FROM dbo.Departamentos
WHERE Activo = 1
ORDER BY Nombre;", null, r => lista.Add(r.GetString(0)));
        return lista;
    }

    public async Task<List<RRHHDashboardDesarrolloDto>> ObtenerDashboardAsync()
    {
        DemandPermission();

        // Each count is its own round trip through EscalarIntAsync, so the five figures come from
        // five separate queries rather than from one snapshot.
        var activos = await EscalarIntAsync("SELECT COUNT(1) FROM dbo.Empleados WHERE Activo = 1;");
        var contratos = await EscalarIntAsync("SELECT COUNT(1) FROM dbo.Contratos WHERE Estado = 'Activo';");
        var permisos = await EscalarIntAsync("SELECT COUNT(1) FROM dbo.RRHH_PermisosControl WHERE Estado = 'Pendiente';");
        var sanciones = await EscalarIntAsync("SELECT COUNT(1) FROM dbo.RRHH_SancionesControl WHERE Estado = 'Abierto';");
        var vacaciones = await EscalarIntAsync("SELECT COUNT(1) FROM dbo.RRHH_VacacionesControl WHERE Estado IN ('Pendiente', 'Aprobada');");
        // One date stamps all five indicators, so they show the same day even if the queries cross
        // midnight.
        var hoy = DateTime.Today;

        return new List<RRHHDashboardDesarrolloDto>
        {
            new()
            {
                // Indicator ids are fixed from 1 to 5. The first two always report "Normal". The
                // others change status when their count is above zero; for example, 3 pending
                // permits gives "Pendiente" and 0 gives "Normal".
                IndicadorId = 1,
                Indicador = "Empleados Activos",
                Valor = activos.ToString(CultureInfo.CurrentCulture),
                Estado = "Normal",
                Detalle = "Personal activo registrado en PRIBEREN_DB.",
                Fecha = hoy
            },
            new()
            {
                IndicadorId = 2,
                Indicador = "Contratos Vigentes",
                Valor = contratos.ToString(CultureInfo.CurrentCulture),
                Estado = "Normal",
                Detalle = "Contratos activos vinculados al personal.",
                Fecha = hoy
            },
            new()
            {
                IndicadorId = 3,
                Indicador = "Permisos Pendientes",
                Valor = permisos.ToString(CultureInfo.CurrentCulture),
                Estado = permisos > 0 ? "Pendiente" : "Normal",
                Detalle = "Solicitudes pendientes de aprobacion.",
                Fecha = hoy
            },
            new()
            {
                IndicadorId = 4,
                Indicador = "Vacaciones Programadas",
                Valor = vacaciones.ToString(CultureInfo.CurrentCulture),
                Estado = vacaciones > 0 ? "Programado" : "Normal",
                Detalle = "Vacaciones proximas o en curso.",
                Fecha = hoy
            },
            new()
            {
                IndicadorId = 5,
                Indicador = "Sanciones Abiertas",
                Valor = sanciones.ToString(CultureInfo.CurrentCulture),
                Estado = sanciones > 0 ? "Atencion" : "Normal",
                Detalle = "Casos disciplinarios pendientes de cierre.",
                Fecha = hoy
            }
        };
    }

    /// <summary>
    /// Returns every training record joined to its employee, newest date first, with ties broken by
    /// the higher CapacitacionId first.
    /// </summary>
    public async Task<List<RRHHCapacitacionDesarrolloDto>> ObtenerCapacitacionesAsync()
    {
        DemandPermission();

        var lista = new List<RRHHCapacitacionDesarrolloDto>();

        await LeerAsync(@"
SELECT c.CapacitacionId, c.EmpleadoId, LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)) AS Empleado,
       c.Nombre, c.Tipo, c.Horas, c.Fecha, c.Estado
FROM dbo.RRHH_CapacitacionesDesarrollo c
INNER JOIN dbo.Empleados e ON e.EmpleadoId = c.EmpleadoId
ORDER BY c.Fecha DESC, c.CapacitacionId DESC;", null, reader =>
        {
            lista.Add(new RRHHCapacitacionDesarrolloDto
            {
                CapacitacionId = reader.GetInt32(0),
                EmpleadoId = reader.GetInt32(1),
                Empleado = reader.GetString(2),
                Nombre = reader.GetString(3),
                Tipo = reader.GetString(4),
                Horas = reader.GetInt32(5),
                Fecha = reader.GetDateTime(6),
                Estado = reader.GetString(7)
            });
        });

        return lista;
    }

    public async Task RegistrarCapacitacionAsync(
        int empleadoId,
        string nombre,
        string tipo,
        int horas,
        DateTime fecha,
        string estado)
    {
        // Input checks run before any permission or database work, so malformed input fails with
        // an argument error even for callers without access.
        RRHHRecordValidator.ValidateEmployee(empleadoId);
        RRHHRecordValidator.ValidateRequired(nombre, nameof(nombre), 180);
        RRHHRecordValidator.ValidateRequired(tipo, nameof(tipo), 80);
        RRHHRecordValidator.ValidateRequired(estado, nameof(estado), 40);

        // The pattern rejects 0, negative numbers and anything above 1000; 1 and 1000 are both
        // accepted.
        if (horas is <= 0 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(horas), "Las horas deben estar entre 1 y 1000.");

        // Checked here so that the employee lookup below only runs for authorized callers;
        // ExecuteWithAuditAsync checks again.
        DemandAccess();

        // The existence and active check runs outside the insert transaction, as a separate EF
        // query.
        if (!await _context.Empleados.AsNoTracking().AnyAsync(e => e.EmpleadoId == empleadoId && e.Activo))
            throw new InvalidOperationException("El empleado seleccionado no existe o está inactivo.");

        // Text values are trimmed and the date is cut to midnight before storage. The trimmed
        // course name becomes the audit detail.
        await ExecuteWithAuditAsync(@"
INSERT INTO dbo.RRHH_CapacitacionesDesarrollo (EmpleadoId, Nombre, Tipo, Horas, Fecha, Estado)
VALUES (@EmpleadoId, @Nombre, @Tipo, @Horas, @Fecha, @Estado);",
            new Dictionary<string, object?>
            {
                ["@EmpleadoId"] = empleadoId,
                ["@Nombre"] = nombre.Trim(),
                ["@Tipo"] = tipo.Trim(),
                ["@Horas"] = horas,
                ["@Fecha"] = fecha.Date,
                ["@Estado"] = estado.Trim()
            },
            "RRHH_CapacitacionesDesarrollo",
            "Crear capacitación",
            nombre.Trim());
    }

    /// <summary>
    /// Builds a single activity feed by joining six sources with UNION ALL: employees, contracts,
    /// vacations, permits, sanctions and trainings.
    /// </summary>
    public async Task<List<RRHHReporteDesarrolloDto>> ObtenerReportesAsync()
    {
        DemandPermission();

        var lista = new List<RRHHReporteDesarrolloDto>();

        // ReporteId is a ROW_NUMBER over the whole union, so it is only a position in this result
        // and shifts as data changes. The outer query has no ORDER BY, so ReporteId is what
        // carries the sort. The descriptions use CONVERT style 103, which gives dd/mm/yyyy dates,
        // and NULLIF drops the " - " suffix when the note is empty or null.
        await LeerAsync(@"
SELECT ROW_NUMBER() OVER (ORDER BY Fecha DESC, TipoReporte, Empleado) AS ReporteId,
       TipoReporte, Empleado, Departamento, Detalle, Estado, Fecha
FROM
(
    SELECT 'Empleados' AS TipoReporte,
           LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)) AS Empleado,
           d.Nombre AS Departamento,
           'Empleado activo registrado en RRHH.' AS Detalle,
           CASE WHEN e.Activo = 1 THEN 'Activo' ELSE 'Inactivo' END AS Estado,
           CAST(e.FechaIngreso AS date) AS Fecha
    FROM dbo.Empleados e
    LEFT JOIN dbo.Departamentos d ON d.DepartamentoId = e.DepartamentoId

    UNION ALL

    SELECT 'Contratos',
           LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)),
           d.Nombre,
           c.TipoContrato + CASE WHEN NULLIF(c.Observacion, '') IS NULL THEN '' ELSE ' - ' + c.Observacion END,
           c.Estado,
           CAST(c.FechaInicio AS date)
    FROM dbo.Contratos c
    INNER JOIN dbo.Empleados e ON e.EmpleadoId = c.EmpleadoId
    LEFT JOIN dbo.Departamentos d ON d.DepartamentoId = e.DepartamentoId

    UNION ALL

    SELECT 'Vacaciones',
           LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)),
           d.Nombre,
           'Vacaciones desde ' + CONVERT(varchar(10), v.FechaInicio, 103) + ' hasta ' + CONVERT(varchar(10), v.FechaFin, 103),
           v.Estado,
           CAST(v.FechaInicio AS date)
    FROM dbo.RRHH_VacacionesControl v
    INNER JOIN dbo.Empleados e ON e.EmpleadoId = v.EmpleadoId
    LEFT JOIN dbo.Departamentos d ON d.DepartamentoId = e.DepartamentoId

    UNION ALL

    SELECT 'Permisos',
           LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)),
           d.Nombre,
           p.TipoPermiso + CASE WHEN NULLIF(p.Motivo, '') IS NULL THEN '' ELSE ' - ' + p.Motivo END,
           p.Estado,
           CAST(p.Fecha AS date)
    FROM dbo.RRHH_PermisosControl p
    INNER JOIN dbo.Empleados e ON e.EmpleadoId = p.EmpleadoId
    LEFT JOIN dbo.Departamentos d ON d.DepartamentoId = e.DepartamentoId

    UNION ALL

    SELECT 'Sanciones',
           LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)),
           d.Nombre,
           s.TipoSancion + CASE WHEN NULLIF(s.Observacion, '') IS NULL THEN '' ELSE ' - ' + s.Observacion END,
           s.Estado,
           CAST(s.Fecha AS date)
    FROM dbo.RRHH_SancionesControl s
    INNER JOIN dbo.Empleados e ON e.EmpleadoId = s.EmpleadoId
    LEFT JOIN dbo.Departamentos d ON d.DepartamentoId = e.DepartamentoId

    UNION ALL

    SELECT 'Capacitaciones',
           LTRIM(RTRIM(e.Nombres + ' ' + e.Apellidos)),
           d.Nombre,
           c.Nombre + ' - ' + c.Tipo + ' (' + CONVERT(varchar(10), c.Horas) + ' horas)',
           c.Estado,
           CAST(c.Fecha AS date)
    FROM dbo.RRHH_CapacitacionesDesarrollo c
    INNER JOIN dbo.Empleados e ON e.EmpleadoId = c.EmpleadoId
    LEFT JOIN dbo.Departamentos d ON d.DepartamentoId = e.DepartamentoId
) r;", null, reader =>
        {
            // ROW_NUMBER yields a bigint, hence Convert.ToInt32 instead of GetInt32. The
            // department can be null because of the LEFT JOIN, so it becomes an empty string.
            lista.Add(new RRHHReporteDesarrolloDto
            {
                ReporteId = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                TipoReporte = reader.GetString(1),
                Empleado = reader.GetString(2),
                Departamento = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                Detalle = reader.GetString(4),
                Estado = reader.GetString(5),
                Fecha = reader.GetDateTime(6)
            });
        });

        return lista;
    }

    /// <summary>
    /// Loads every key with the RRHH_DESARROLLO_ prefix into a dictionary; ToDictionaryAsync throws
    /// if the same key appears twice.
    /// </summary>
    public async Task<RRHHDesarrolloConfiguracionDto> ObtenerConfiguracionAsync()
    {
        DemandPermission();

        var valores = await _context.ConfiguracionSistema
            .AsNoTracking()
            .Where(c => c.Clave.StartsWith("RRHH_DESARROLLO_"))
            .ToDictionaryAsync(c => c.Clave, c => c.Valor);

        // A missing or unparsable value falls back to the default passed here. Whole-number
        // settings are also clamped into the same ranges that GuardarConfiguracionAsync enforces.
        return new RRHHDesarrolloConfiguracionDto
        {
            AsistenciaObligatoria = GetBool(valores, "RRHH_DESARROLLO_ASISTENCIA_OBLIGATORIA", true),
            EvaluacionActiva = GetBool(valores, "RRHH_DESARROLLO_EVALUACION_ACTIVA", true),
            VacacionesAutomaticas = GetBool(valores, "RRHH_DESARROLLO_VACACIONES_AUTOMATICAS", true),
            LicenciasAutomaticas = GetBool(valores, "RRHH_DESARROLLO_LICENCIAS_AUTOMATICAS", true),
            DiasVacaciones = GetInt(valores, "RRHH_DESARROLLO_DIAS_VACACIONES", 14, 1, 365),
            HorasLaborales = GetInt(valores, "RRHH_DESARROLLO_HORAS_LABORALES", 8, 1, 24),
            PeriodoEvaluacion = GetString(valores, "RRHH_DESARROLLO_PERIODO_EVALUACION", "Anual"),
            AlertarContratos = GetBool(valores, "RRHH_DESARROLLO_ALERTAR_CONTRATOS", true),
            AlertarVacaciones = GetBool(valores, "RRHH_DESARROLLO_ALERTAR_VACACIONES", true),
            AlertarLicencias = GetBool(valores, "RRHH_DESARROLLO_ALERTAR_LICENCIAS", true),
            AlertarEvaluaciones = GetBool(valores, "RRHH_DESARROLLO_ALERTAR_EVALUACIONES", true),
            NotificarCorreo = GetBool(valores, "RRHH_DESARROLLO_NOTIFICAR_CORREO", true),
            NotificarSistema = GetBool(valores, "RRHH_DESARROLLO_NOTIFICAR_SISTEMA", true),
            NotificarWhatsapp = GetBool(valores, "RRHH_DESARROLLO_NOTIFICAR_WHATSAPP", false)
        };
    }

    /// <summary>
    /// Range checks run before DemandAccess. The method then upserts all fourteen keys and adds an
    /// audit entity, and persists everything in one save.
    /// </summary>
    public async Task GuardarConfiguracionAsync(RRHHDesarrolloConfiguracionDto configuracion)
    {
        ArgumentNullException.ThrowIfNull(configuracion);

        // These bounds match the min and max that GetInt applies on read, so stored values
        // round-trip unchanged.
        if (configuracion.DiasVacaciones is < 1 or > 365)
            throw new ArgumentOutOfRangeException(nameof(configuracion), "Los días de vacaciones deben estar entre 1 y 365.");

        if (configuracion.HorasLaborales is < 1 or > 24)
            throw new ArgumentOutOfRangeException(nameof(configuracion), "Las horas laborales deben estar entre 1 y 24.");

        DemandAccess();

        // Only used for rows created below; existing rows keep their institution.
        var institucionId = await ObtenerInstitucionIdAsync();
        // Booleans are stored as "True" or "False" and numbers in the invariant culture, which
        // GetBool and GetInt parse back. PeriodoEvaluacion must not be null because it is trimmed
        // here.
        var valores = new Dictionary<string, string>
        {
            ["RRHH_DESARROLLO_ASISTENCIA_OBLIGATORIA"] = ToStorage(configuracion.AsistenciaObligatoria),
            ["RRHH_DESARROLLO_EVALUACION_ACTIVA"] = ToStorage(configuracion.EvaluacionActiva),
            ["RRHH_DESARROLLO_VACACIONES_AUTOMATICAS"] = ToStorage(configuracion.VacacionesAutomaticas),
            ["RRHH_DESARROLLO_LICENCIAS_AUTOMATICAS"] = ToStorage(configuracion.LicenciasAutomaticas),
            ["RRHH_DESARROLLO_DIAS_VACACIONES"] = configuracion.DiasVacaciones.ToString(CultureInfo.InvariantCulture),
            ["RRHH_DESARROLLO_HORAS_LABORALES"] = configuracion.HorasLaborales.ToString(CultureInfo.InvariantCulture),
            ["RRHH_DESARROLLO_PERIODO_EVALUACION"] = configuracion.PeriodoEvaluacion.Trim(),
            ["RRHH_DESARROLLO_ALERTAR_CONTRATOS"] = ToStorage(configuracion.AlertarContratos),
            ["RRHH_DESARROLLO_ALERTAR_VACACIONES"] = ToStorage(configuracion.AlertarVacaciones),
            ["RRHH_DESARROLLO_ALERTAR_LICENCIAS"] = ToStorage(configuracion.AlertarLicencias),
            ["RRHH_DESARROLLO_ALERTAR_EVALUACIONES"] = ToStorage(configuracion.AlertarEvaluaciones),
            ["RRHH_DESARROLLO_NOTIFICAR_CORREO"] = ToStorage(configuracion.NotificarCorreo),
            ["RRHH_DESARROLLO_NOTIFICAR_SISTEMA"] = ToStorage(configuracion.NotificarSistema),
            ["RRHH_DESARROLLO_NOTIFICAR_WHATSAPP"] = ToStorage(configuracion.NotificarWhatsapp)
        };

        // Each key costs one query. Changes are only tracked by the context until SaveChangesAsync
        // runs.
        foreach (var item in valores)
        {
            // The row is matched by Clave alone, regardless of InstitucionId.
            var registro = await _context.ConfiguracionSistema.FirstOrDefaultAsync(c => c.Clave == item.Key);
            if (registro == null)
            {
                _context.ConfiguracionSistema.Add(new ConfiguracionSistema
                {
                    InstitucionId = institucionId,
                    Clave = item.Key,
                    Valor = item.Value,
                    Descripcion = "Configuración de RRHH Desarrollo",
                    FechaCreacion = DateTime.Now
                });
            }
            else
            {
                registro.Valor = item.Value;
                registro.Descripcion = "Configuración de RRHH Desarrollo";
            }
        }

        // The audit records only the key pattern, not the old or new values of individual
        // settings.
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.UsuarioId,
            Modulo = "RRHH",
            Accion = "Actualizar configuración de desarrollo",
            TablaAfectada = "ConfiguracionSistema",
            ValorNuevo = "RRHH_DESARROLLO_*",
            Equipo = Environment.MachineName,
            Fecha = DateTime.Now
        });

        // A single save writes the upserts and the audit row together. EF Core wraps this in a
        // transaction for relational providers, so a failure leaves none of them saved.
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Runs a single-value query and converts the result to int; a null result converts to 0.
    /// </summary>
    private async Task<int> EscalarIntAsync(string sql)
    {
        var connection = _context.Database.GetDbConnection();
        // The connection is closed again only if it was opened here, so a connection that EF
        // already holds open stays open for its owner.
        var cerrar = connection.State != ConnectionState.Open;

        if (cerrar)
            await connection.OpenAsync();

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;

            var resultado = await command.ExecuteScalarAsync();
            return Convert.ToInt32(resultado, CultureInfo.InvariantCulture);
        }
        finally
        {
            if (cerrar)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Streams the rows of a query and calls the map delegate once per row. Callers collect results
    /// into their own list through that delegate.
    /// </summary>
    private async Task LeerAsync(string sql, Dictionary<string, object?>? parametros, Action<DbDataReader> map)
    {
        var connection = _context.Database.GetDbConnection();
        var cerrar = connection.State != ConnectionState.Open;

        if (cerrar)
            await connection.OpenAsync();

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            // Passing null adds no parameters, as the fixed read queries do.
            AgregarParametros(command, parametros);

            // The reader is disposed when the try block ends, before the finally block can close
            // the connection.
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                map(reader);
        }
        finally
        {
            if (cerrar)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// The same RRHH_ADMIN permission governs reads and writes; write paths also need the guard in
    /// DemandAccess.
    /// </summary>
    private void DemandPermission()
    {
        if (!_session.HasPermission("RRHH_ADMIN"))
            throw new UnauthorizedAccessException("No tiene permiso para administrar Recursos Humanos.");
    }

    /// <summary>
    /// The write guard is checked before the permission, so its exception wins when both would
    /// fail.
    /// </summary>
    private void DemandAccess()
    {
        _writeGuard.DemandWriteAccess();
        DemandPermission();
    }

    /// <summary>
    /// Picks the lowest InstitucionId, or 1 when the table is empty.
    /// </summary>
    private async Task<int> ObtenerInstitucionIdAsync()
    {
        var institucionId = await _context.Instituciones
            .AsNoTracking()
            .OrderBy(i => i.InstitucionId)
            .Select(i => (int?)i.InstitucionId)
            .FirstOrDefaultAsync();

        return institucionId ?? 1;
    }

    /// <summary>
    /// bool.TryParse ignores case, so "true" and "TRUE" both work, while values such as "1" or "si"
    /// fall back to the default.
    /// </summary>
    private static bool GetBool(Dictionary<string, string> values, string key, bool defaultValue)
    {
        return values.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// For example, a stored "400" for vacation days gives 365, "0" gives 1, and "abc" or a missing
    /// key gives the default of 14.
    /// </summary>
    private static int GetInt(Dictionary<string, string> values, string key, int defaultValue, int min, int max)
    {
        if (!values.TryGetValue(key, out var raw) ||
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return defaultValue;
        }

        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// A missing, empty or whitespace-only value returns the default; anything else is returned
    /// trimmed.
    /// </summary>
    private static string GetString(Dictionary<string, string> values, string key, string defaultValue)
    {
        return values.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw)
            ? raw.Trim()
            : defaultValue;
    }

    /// <summary>
    /// Produces "True" or "False", the forms that GetBool reads back.
    /// </summary>
    private static string ToStorage(bool value)
    {
        return value ? bool.TrueString : bool.FalseString;
    }

    /// <summary>
    /// Runs one write statement and its audit insert in a single local transaction on the raw
    /// connection. The audit time comes from the database server's SYSDATETIME, not the client
    /// clock.
    /// </summary>
    private async Task ExecuteWithAuditAsync(
        string sql,
        Dictionary<string, object?>? parametros,
        string tabla,
        string accion,
        string detalle)
    {
        DemandAccess();

        var connection = _context.Database.GetDbConnection();
        var cerrar = connection.State != ConnectionState.Open;

        if (cerrar)
            await connection.OpenAsync();

        // The transaction belongs to the DbConnection itself, not to EF's transaction tracking, so
        // each command must be attached to it by hand.
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            await using (var command = connection.CreateCommand())
            {
                // ADO.NET does not attach a command to a pending transaction automatically, so
                // this assignment is needed.
                command.Transaction = transaction;
                command.CommandText = sql;
                AgregarParametros(command, parametros);
                await command.ExecuteNonQueryAsync();
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"
INSERT INTO dbo.AuditoriaSistema
    (UsuarioId, Modulo, Accion, TablaAfectada, ValorNuevo, Equipo, Fecha)
VALUES (@UsuarioId, 'RRHH', @Accion, @Tabla, @Detalle, @Equipo, SYSDATETIME());";

                // The user, action, table, detail and machine name are sent as parameters; Modulo
                // is fixed to 'RRHH' in the SQL.
                AgregarParametros(command, new Dictionary<string, object?>
                {
                    ["@UsuarioId"] = _session.UsuarioId,
                    ["@Accion"] = accion,
                    ["@Tabla"] = tabla,
                    ["@Detalle"] = detalle,
                    ["@Equipo"] = Environment.MachineName
                });

                await command.ExecuteNonQueryAsync();
            }

            // Commit happens only after both the data row and the audit row succeed.
            await transaction.CommitAsync();
        }
        catch
        {
            // Any failure in either statement undoes both, and the original exception is rethrown
            // unchanged.
            await transaction.RollbackAsync();
            throw;
        }
        finally
        {
            if (cerrar)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Adds one parameter per dictionary entry, converting a null value to DBNull.Value so that it
    /// reaches SQL as NULL.
    /// </summary>
    private static void AgregarParametros(DbCommand command, Dictionary<string, object?>? parametros)
    {
        if (parametros == null)
            return;

        foreach (var item in parametros)
        {
            var param = command.CreateParameter();
            param.ParameterName = item.Key;
            param.Value = item.Value ?? DBNull.Value;
            command.Parameters.Add(param);
        }
    }
}

/// <summary>
/// A dashboard tile. Valor holds the count already formatted with the current culture.
/// </summary>
public class RRHHDashboardDesarrolloDto
{
    public int IndicadorId { get; set; }
    public string Indicador { get; set; } = string.Empty;
    public string Valor { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
}

/// <summary>
/// One training row as returned by ObtenerCapacitacionesAsync, including the joined employee name.
/// </summary>
public class RRHHCapacitacionDesarrolloDto
{
    public int CapacitacionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public int Horas { get; set; }
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
}

/// <summary>
/// One feed row from ObtenerReportesAsync.
/// </summary>
public class RRHHReporteDesarrolloDto
{
    /// <summary>
    /// The position from ROW_NUMBER, not a stored key.
    /// </summary>
    public int ReporteId { get; set; }
    public string TipoReporte { get; set; } = string.Empty;
    public string Empleado { get; set; } = string.Empty;
    /// <summary>
    /// Empty when the employee has no department.
    /// </summary>
    public string Departamento { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
}

/// <summary>
/// The RRHH development settings. Its initial values match the defaults used in
/// ObtenerConfiguracionAsync when a key is missing.
/// </summary>
public class RRHHDesarrolloConfiguracionDto
{
    public bool AsistenciaObligatoria { get; set; } = true;
    public bool EvaluacionActiva { get; set; } = true;
    public bool VacacionesAutomaticas { get; set; } = true;
    public bool LicenciasAutomaticas { get; set; } = true;
    public int DiasVacaciones { get; set; } = 14;
    public int HorasLaborales { get; set; } = 8;
    public string PeriodoEvaluacion { get; set; } = "Anual";
    public bool AlertarContratos { get; set; } = true;
    public bool AlertarVacaciones { get; set; } = true;
    public bool AlertarLicencias { get; set; } = true;
    public bool AlertarEvaluaciones { get; set; } = true;
    public bool NotificarCorreo { get; set; } = true;
    public bool NotificarSistema { get; set; } = true;
    /// <summary>
    /// False by default, the same default that GetBool uses for the WhatsApp key.
    /// </summary>
    public bool NotificarWhatsapp { get; set; }
}
