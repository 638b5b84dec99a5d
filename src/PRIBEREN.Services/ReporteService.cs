/*
 * Builds the reports this program offers and records each exported file. The catalog method lists
 * the report definitions the session's user may see, with a row count for each over the requested
 * date range. The generate method checks permissions, then sends a report code to one of twelve
 * generators; each queries one table with EF Core, turns every entity into a row of trimmed
 * strings keyed by column, and adds summary metrics under a shared institutional header. The
 * registration method writes a generated-report record and a matching audit row in one
 * transaction. Every query, including the catalog counts, goes through the same context in
 * sequence.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
namespace PRIBEREN.Services;

/// <summary>
/// Reads report data through the injected context, applies permissions and date ranges, and shapes
/// the results for export; only the registration method writes.
/// </summary>
public sealed class ReporteService
{
    /// <summary>
    /// Each query and the registration write run on this single context, so report operations must
    /// be awaited one after another rather than run in parallel.
    /// </summary>
    private readonly PriberenDbContext _context;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Supplies the user id, the display name or login, and the per-report permission checks for
    /// every method here.
    /// </summary>
    private readonly CurrentUserSession _session;
    /// <summary>
    /// Hands out a disposable scope that the registration method holds while it saves its two rows.
    /// </summary>
    private readonly WriteAccessGuard _writeGuard;

    public ReporteService(
        PriberenDbContext context,
        PermissionService permissions,
        CurrentUserSession session,
        WriteAccessGuard writeGuard)
    {
        // Each dependency is checked at construction, so later methods never test them for null.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(writeGuard);

        _context = context;
        _permissions = permissions;
        _session = session;
        _writeGuard = writeGuard;
    }

    /// <summary>
    /// Lists the reports the user may open. Each entry carries the number of rows that report's
    /// date column yields for the range, so the UI can mark empty reports before generating them.
    /// </summary>
    public async Task<IReadOnlyList<ReporteCatalogoItem>> ObtenerCatalogoAsync(DateTime? desde = null, DateTime? hasta = null)
    {
        // The general reports permission is demanded before any definition is enumerated. A user
        // without it gets the exception from PermissionService, not an empty list.
        DemandRead();
        // The catalog normalizes the range the same way as generation, so a catalog count and its
        // report see the same bounds.
        var range = ReportQueryRules.NormalizeRange(desde, hasta);
        var result = new List<ReporteCatalogoItem>();

        // VisibleDefinitions is lazy, so the per-report permission is checked as each definition
        // is reached. Reports the user lacks are skipped silently, which differs from
        // GenerarAsync, where they throw.
        foreach (var definition in VisibleDefinitions())
        {
            // Counts are awaited one at a time inside the loop. EF Core does not allow concurrent
            // operations on one context instance.
            var count = await CountAsync(definition.Code, range);
            result.Add(new ReporteCatalogoItem
            {
                Codigo = definition.Code,
                Nombre = definition.Name,
                Modulo = definition.Module,
                Descripcion = definition.Description,
                CantidadRegistros = count,
                Estado = count > 0 ? "Disponible" : "Sin datos"
            });
        }

        return result;
    }

    /// <summary>
    /// Produces one complete report table. The order of checks is: the general read permission,
    /// then normalizing the code, then lookup plus the per-report permission, then normalizing the
    /// range, then the generator.
    /// </summary>
    public async Task<ReporteTablaResultado> GenerarAsync(
        string codigo,
        DateTime? desde = null,
        DateTime? hasta = null)
    {
        DemandRead();
        // Normalization happens before the lookup so that DemandDefinition and the switch below
        // both see the same form of the code.
        var normalizedCode = ReportQueryRules.NormalizeReportCode(codigo);
        // An unknown code throws KeyNotFoundException. A known code the user may not open throws
        // UnauthorizedAccessException. Both happen before any query runs.
        var definition = DemandDefinition(normalizedCode);
        var range = ReportQueryRules.NormalizeRange(desde, hasta);

        // These switch patterns are exact, case-sensitive string matches. A code accepted by
        // DemandDefinition's case-insensitive lookup reaches a generator only if its casing equals
        // these literals; any other casing lands on the default arm and throws.
        ReporteTablaResultado resultado = normalizedCode switch
        {
            "EST-001" => await GenerateStudentsAsync(definition, range),
            "DOC-001" => await GenerateTeachersAsync(definition, range),
            "ACA-001" => await GenerateGradesAsync(definition, range),
            "ASI-001" => await GenerateAttendanceAsync(definition, range),
            "FIN-001" => await GenerateInvoicesAsync(definition, range),
            "FIN-002" => await GenerateCashLedgerAsync(definition, range),
            "RRH-001" => await GenerateEmployeesAsync(definition, range),
            "NOM-001" => await GeneratePayrollAsync(definition, range),
            "BIB-001" => await GenerateLibraryAsync(definition, range),
            "TRA-001" => await GenerateTransportAsync(definition, range),
            "ENF-001" => await GenerateNursingAsync(definition, range),
            "SEG-001" => await GenerateAuditAsync(definition, range),
            _ => throw new InvalidOperationException("El reporte solicitado no está implementado.")
        };

        // The row limit is checked once more on the finished table, after the generator's own
        // check on the entities it fetched.
        ReportQueryRules.EnsureRowLimit(resultado.Filas.Count);
        return resultado;
    }

    /// <summary>
    /// Records that a report was exported. The caller passes the format, file name, row count,
    /// filter text and an optional SHA-256 of the file, and this method stores them as a
    /// generated-report record and an audit entry.
    /// </summary>
    public async Task RegistrarGeneracionAsync(
        string codigo,
        string formato,
        string nombreArchivo,
        int cantidadRegistros,
        string filtroResumen,
        string? sha256 = null)
    {
        // The caller needs only the general read permission and the permission for this report. No
        // separate write permission is demanded here; the write scope is opened further down.
        DemandRead();

        var normalizedCode = ReportQueryRules.NormalizeReportCode(codigo);
        var definition = DemandDefinition(normalizedCode);
        var normalizedFormat = ReportQueryRules.NormalizeFormat(formato);
        // A negative row count throws before any value is cleaned or stored. Zero is accepted.
        ArgumentOutOfRangeException.ThrowIfNegative(cantidadRegistros);

        // Only the final path segment is kept, so any directory part passed by the caller is not
        // stored. Blank input becomes an empty string.
        var safeFileName = string.IsNullOrWhiteSpace(nombreArchivo)
            ? string.Empty
            : Path.GetFileName(nombreArchivo.Trim()) ?? string.Empty;

        // An invalid or missing hash becomes an empty string here, then null in the stored record.
        // The audit text still prints it as an empty "SHA256=" field.
        var safeHash = NormalizeSha256(sha256);
        // A blank filter becomes "Sin filtros". Longer text is cut to its first 400 characters,
        // for example a 450-character summary keeps characters 0 to 399.
        var safeFilter = Truncate(string.IsNullOrWhiteSpace(filtroResumen) ? "Sin filtros" : filtroResumen.Trim(), 400);

        using IDisposable systemWrite = _writeGuard.AllowSystemWrites();
        // The explicit transaction wraps both inserts, so the report record and its audit row are
        // committed together or not at all. Both using declarations end when the method returns,
        // the transaction first and then the write scope.
        await using var transaction = await _context.Database.BeginTransactionAsync();

        // Any failure in saving or committing rolls back and then rethrows the original exception,
        // so the caller sees the real error and no partial record remains.
        try
        {
            // The record stores the definition's canonical code and name rather than the caller's
            // text, so casing differences in the request do not reach the database.
            _context.ReportesGenerados.Add(new ReporteGenerado
            {
                UsuarioId = _session.UsuarioId,
                CodigoReporte = definition.Code,
                NombreReporte = definition.Name,
                TipoReporte = normalizedFormat,
                RutaArchivo = safeFileName,
                CantidadRegistros = cantidadRegistros,
                FiltroResumen = safeFilter,
                Sha256 = string.IsNullOrWhiteSpace(safeHash) ? null : safeHash,
                FechaGeneracion = DateTime.Now
            });

            // This audit row is itself picked up later by the SEG-001 report, where Accion shows
            // as, for example, "Generar PDF" if that is the normalized format.
            _context.AuditoriaSistema.Add(new AuditoriaSistema
            {
                UsuarioId = _session.UsuarioId,
                Modulo = "Reportes",
                Accion = $"Generar {normalizedFormat}",
                TablaAfectada = nameof(PriberenDbContext.ReportesGenerados),
                RegistroId = definition.Code,
                ValorNuevo = $"Reporte={definition.Name}; Registros={cantidadRegistros}; Archivo={safeFileName}; Filtros={safeFilter}; SHA256={safeHash}",
                Equipo = Environment.MachineName,
                Fecha = DateTime.Now
            });

            // A single SaveChangesAsync sends both added entities. The commit then makes them
            // durable.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Counts rows per report using the same table, date column and null-Nomina filter as the
    /// matching generator, without loading entities or includes. TRA-001 counts all routes
    /// regardless of the range, because its report has no date column. Unknown codes give 0.
    /// </summary>
    private async Task<int> CountAsync(string code, ReporteRangoFechas range)
    {
        return code switch
        {
            "EST-001" => await ApplyRange(_context.Estudiantes.AsNoTracking(), range, x => x.FechaCreacion).CountAsync(),
            "DOC-001" => await ApplyRange(_context.Docentes.AsNoTracking(), range, x => x.FechaCreacion).CountAsync(),
            "ACA-001" => await ApplyRange(_context.Calificaciones.AsNoTracking(), range, x => x.FechaRegistro).CountAsync(),
            "ASI-001" => await ApplyRange(_context.AsistenciaEstudiantes.AsNoTracking(), range, x => x.Fecha).CountAsync(),
            "FIN-001" => await ApplyRange(_context.Facturas.AsNoTracking(), range, x => x.FechaFactura).CountAsync(),
            "FIN-002" => await ApplyRange(_context.CajaMovimientos.AsNoTracking(), range, x => x.Fecha).CountAsync(),
            "RRH-001" => await ApplyRange(_context.Empleados.AsNoTracking(), range, x => x.FechaCreacion).CountAsync(),
            "NOM-001" => await ApplyRange(_context.NominaDetalles.AsNoTracking().Where(x => x.Nomina != null), range, x => x.Nomina.FechaGeneracion).CountAsync(),
            "BIB-001" => await ApplyRange(_context.PrestamosLibros.AsNoTracking(), range, x => x.FechaPrestamo).CountAsync(),
            "TRA-001" => await _context.Rutas.AsNoTracking().CountAsync(),
            "ENF-001" => await ApplyRange(_context.ConsultasMedicas.AsNoTracking(), range, x => x.FechaConsulta).CountAsync(),
            "SEG-001" => await ApplyRange(_context.AuditoriaSistema.AsNoTracking(), range, x => x.Fecha).CountAsync(),
            _ => 0
        };
    }

    /// <summary>
    /// Students are filtered on their creation date, not on FechaIngreso, which is only displayed.
    /// The list is ordered by first names, then last names.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateStudentsAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        // Take(50001) caps what is loaded. The count passed to EnsureRowLimit can therefore be at
        // most 50,001, whatever the table size.
        var records = await ApplyRange(
                _context.Estudiantes.AsNoTracking(),
                range,
                x => x.FechaCreacion)
            .OrderBy(x => x.Nombres)
            .ThenBy(x => x.Apellidos)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        // The institutional header is loaded only after the data query succeeds. Each column key
        // must match a key given to Row below, or that cell stays absent from the row.
        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("matricula", "Matrícula", 1.1f),
            Col("nombre", "Nombre completo", 2f),
            Col("sexo", "Sexo"),
            Col("telefono", "Teléfono", 1.1f),
            Col("correo", "Correo", 1.6f),
            Col("ingreso", "Ingreso"),
            Col("estado", "Estado")
        ]);

        // Each student's Activo flag becomes "Activo" or "Inactivo". FullName skips blank name
        // parts, so a student with no last name shows only the first names.
        foreach (var estudiante in records)
            result.Filas.Add(Row(
                ("matricula", estudiante.Matricula),
                ("nombre", FullName(estudiante.Nombres, estudiante.Apellidos)),
                ("sexo", estudiante.Sexo),
                ("telefono", estudiante.Telefono),
                ("correo", estudiante.Correo),
                ("ingreso", FormatDate(estudiante.FechaIngreso)),
                ("estado", estudiante.Activo ? "Activo" : "Inactivo")));

        // The metrics are computed over the rows actually loaded and formatted with the current
        // culture's group separator, for example 1234 becomes "1,234" under an English culture.
        result.Metricas.Add(new ReporteMetrica("Registros", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Activos", records.Count(x => x.Activo).ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Inactivos", records.Count(x => !x.Activo).ToString("N0", CultureInfo.CurrentCulture)));
        return result;
    }

    /// <summary>
    /// Teachers are filtered on creation date and ordered by name like students. The only metrics
    /// are the total and the active count.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateTeachersAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.Docentes.AsNoTracking(),
                range,
                x => x.FechaCreacion)
            .OrderBy(x => x.Nombres)
            .ThenBy(x => x.Apellidos)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("codigo", "Código"),
            Col("nombre", "Nombre completo", 2f),
            Col("cedula", "Cédula", 1.1f),
            Col("telefono", "Teléfono"),
            Col("correo", "Correo", 1.5f),
            Col("especialidad", "Especialidad", 1.5f),
            Col("estado", "Estado")
        ]);

        foreach (var docente in records)
            result.Filas.Add(Row(
                ("codigo", string.IsNullOrWhiteSpace(docente.Codigo) ? docente.CodigoDocente : docente.Codigo),
                ("nombre", FullName(docente.Nombres, docente.Apellidos)),
                ("cedula", docente.Cedula),
                ("telefono", docente.Telefono),
                ("correo", docente.Correo),
                ("especialidad", docente.Especialidad),
                ("estado", docente.Activo ? "Activo" : "Inactivo")));

        result.Metricas.Add(new ReporteMetrica("Docentes", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Activos", records.Count(x => x.Activo).ToString("N0", CultureInfo.CurrentCulture)));
        return result;
    }

    /// <summary>
    /// Grades are filtered and sorted newest first by FechaRegistro. The evaluation's course and
    /// subject are both reached through CursoMateria, which is why Evaluacion is included twice
    /// with different ThenInclude chains.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateGradesAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.Calificaciones.AsNoTracking()
                    .Include(x => x.Estudiante)
                    .Include(x => x.Evaluacion)!
                        .ThenInclude(x => x.CursoMateria)!
                            .ThenInclude(x => x.Curso)
                    .Include(x => x.Evaluacion)!
                        .ThenInclude(x => x.CursoMateria)!
                            .ThenInclude(x => x.Materia),
                range,
                x => x.FechaRegistro)
            .OrderByDescending(x => x.FechaRegistro)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("fecha", "Fecha"),
            Col("estudiante", "Estudiante", 1.8f),
            Col("curso", "Curso"),
            Col("materia", "Materia", 1.4f),
            Col("evaluacion", "Evaluación", 1.5f),
            Col("nota", "Nota", 0.7f, true),
            Col("maximo", "Máximo", 0.7f, true),
            Col("porcentaje", "%", 0.7f, true)
        ]);

        foreach (var item in records)
        {
            // A grade with no loaded evaluation is treated as having maximum 0.
            var maximum = item.Evaluacion?.PuntajeMaximo ?? 0;
            // The percentage is the grade over the maximum times 100, rounded to two decimals: a
            // grade of 17 out of 20 gives 85.00. A zero or negative maximum yields 0 instead of
            // dividing.
            var percent = maximum <= 0 ? 0 : Math.Round(item.Nota / maximum * 100, 2);
            result.Filas.Add(Row(
                ("fecha", FormatDate(item.FechaRegistro)),
                ("estudiante", FullName(item.Estudiante?.Nombres, item.Estudiante?.Apellidos)),
                ("curso", item.Evaluacion?.CursoMateria?.Curso?.Nombre),
                ("materia", item.Evaluacion?.CursoMateria?.Materia?.Nombre),
                ("evaluacion", item.Evaluacion?.Titulo),
                ("nota", FormatNumber(item.Nota)),
                ("maximo", FormatNumber(maximum)),
                ("porcentaje", percent.ToString("N2", CultureInfo.CurrentCulture))));
        }

        result.Metricas.Add(new ReporteMetrica("Calificaciones", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        // The average is taken over every grade loaded, ignoring maxima, so grades out of
        // different scales are averaged as raw numbers. An empty list shows the fixed text "0.00"
        // without culture formatting.
        result.Metricas.Add(new ReporteMetrica("Promedio", records.Count == 0 ? "0.00" : records.Average(x => x.Nota).ToString("N2", CultureInfo.CurrentCulture)));
        return result;
    }

    /// <summary>
    /// Attendance rows are ordered newest day first, then by student first name within a day.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateAttendanceAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.AsistenciaEstudiantes.AsNoTracking()
                    .Include(x => x.Estudiante)
                    .Include(x => x.Curso),
                range,
                x => x.Fecha)
            .OrderByDescending(x => x.Fecha)
            .ThenBy(x => x.Estudiante.Nombres)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("fecha", "Fecha"),
            Col("matricula", "Matrícula"),
            Col("estudiante", "Estudiante", 2f),
            Col("curso", "Curso", 1.2f),
            Col("estado", "Estado"),
            Col("observacion", "Observación", 2f)
        ]);

        foreach (var item in records)
            result.Filas.Add(Row(
                ("fecha", FormatDate(item.Fecha)),
                ("matricula", item.Estudiante?.Matricula),
                ("estudiante", FullName(item.Estudiante?.Nombres, item.Estudiante?.Apellidos)),
                ("curso", item.Curso?.Nombre),
                ("estado", item.Estado),
                ("observacion", item.Observacion)));

        result.Metricas.Add(new ReporteMetrica("Registros", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        // The three status metrics compare Estado case-insensitively to exact words. Any other
        // status value counts only toward Registros.
        result.Metricas.Add(new ReporteMetrica("Presentes", records.Count(x => string.Equals(x.Estado, "Presente", StringComparison.OrdinalIgnoreCase)).ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Ausentes", records.Count(x => string.Equals(x.Estado, "Ausente", StringComparison.OrdinalIgnoreCase)).ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Tardanzas", records.Count(x => string.Equals(x.Estado, "Tardanza", StringComparison.OrdinalIgnoreCase)).ToString("N0", CultureInfo.CurrentCulture)));
        return result;
    }

    /// <summary>
    /// Invoices are loaded with all their payments, so the paid amount is computed in memory per
    /// invoice.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateInvoicesAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.Facturas.AsNoTracking()
                    .Include(x => x.Estudiante)
                    .Include(x => x.Pagos),
                range,
                x => x.FechaFactura)
            .OrderByDescending(x => x.FechaFactura)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("factura", "Factura"),
            Col("fecha", "Fecha"),
            Col("vence", "Vence"),
            Col("estudiante", "Estudiante", 1.8f),
            Col("total", "Total", 0.9f, true),
            Col("pagado", "Pagado", 0.9f, true),
            Col("saldo", "Saldo", 0.9f, true),
            Col("estado", "Estado")
        ]);

        decimal total = 0, paid = 0;
        foreach (var invoice in records)
        {
            // Payments whose Estado is "Anulado", in any casing, are left out. All other payments
            // count toward the paid amount.
            var paidAmount = invoice.Pagos
                .Where(x => !string.Equals(x.Estado, "Anulado", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.MontoPagado);
            // Balance per invoice never goes below zero: a total of 1,000 with 1,200 paid shows a
            // balance of 0.
            var balance = Math.Max(0, invoice.Total - paidAmount);
            total += invoice.Total;
            paid += paidAmount;

            result.Filas.Add(Row(
                ("factura", invoice.NumeroFactura),
                ("fecha", FormatDate(invoice.FechaFactura)),
                ("vence", FormatDate(invoice.FechaVencimiento)),
                ("estudiante", FullName(invoice.Estudiante?.Nombres, invoice.Estudiante?.Apellidos)),
                ("total", FormatMoney(invoice.Total)),
                ("pagado", FormatMoney(paidAmount)),
                ("saldo", FormatMoney(balance)),
                ("estado", invoice.Estado)));
        }

        result.Metricas.Add(new ReporteMetrica("Facturas", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Facturado", FormatMoney(total)));
        result.Metricas.Add(new ReporteMetrica("Cobrado", FormatMoney(paid)));
        // Pendiente clamps the overall difference, not the sum of row balances. For invoices of
        // 100 with 150 paid and 100 with 0 paid, the rows show balances of 0 and 100, but
        // Pendiente is max(0, 200 - 150) = 50.
        result.Metricas.Add(new ReporteMetrica("Pendiente", FormatMoney(Math.Max(0, total - paid))));
        return result;
    }

    /// <summary>
    /// Cash movements sort newest first. The id is the tiebreaker, so movements with the same
    /// timestamp keep a fixed order.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateCashLedgerAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.CajaMovimientos.AsNoTracking(),
                range,
                x => x.Fecha)
            .OrderByDescending(x => x.Fecha)
            .ThenByDescending(x => x.CajaMovimientoId)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("codigo", "Código"),
            Col("fecha", "Fecha"),
            Col("tipo", "Tipo"),
            Col("origen", "Origen"),
            Col("concepto", "Concepto", 2f),
            Col("monto", "Monto", 1f, true),
            Col("estado", "Estado"),
            Col("observacion", "Observación", 1.5f)
        ]);

        foreach (var item in records)
            result.Filas.Add(Row(
                ("codigo", item.CodigoMovimiento),
                ("fecha", FormatDate(item.Fecha)),
                ("tipo", item.Tipo),
                ("origen", item.OrigenTipo),
                ("concepto", item.Concepto),
                ("monto", FormatMoney(item.Monto)),
                ("estado", item.Estado),
                ("observacion", item.Observacion)));

        // Movements are split by IsIncome on their Tipo text, and amounts are summed as stored
        // without looking at their sign. A null or unmatched Tipo counts as an outflow.
        var income = records.Where(IsIncome).Sum(x => x.Monto);
        var expense = records.Where(x => !IsIncome(x)).Sum(x => x.Monto);
        result.Metricas.Add(new ReporteMetrica("Movimientos", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Entradas", FormatMoney(income)));
        result.Metricas.Add(new ReporteMetrica("Salidas", FormatMoney(expense)));
        // Balance is inflows minus outflows: 5,000 in and 1,200 out gives 3,800, formatted as
        // currency.
        result.Metricas.Add(new ReporteMetrica("Balance", FormatMoney(income - expense)));
        return result;
    }

    /// <summary>
    /// Employees are filtered on their creation date, and each row shows the department and
    /// position names when they are loaded.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateEmployeesAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.Empleados.AsNoTracking()
                    .Include(x => x.Departamento)
                    .Include(x => x.Cargo),
                range,
                x => x.FechaCreacion)
            .OrderBy(x => x.Nombres)
            .ThenBy(x => x.Apellidos)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("codigo", "Código"),
            Col("nombre", "Nombre", 1.8f),
            Col("cedula", "Cédula", 1f),
            Col("departamento", "Departamento", 1.4f),
            Col("cargo", "Cargo", 1.4f),
            Col("ingreso", "Ingreso"),
            Col("salario", "Salario", 1f, true),
            Col("estado", "Estado")
        ]);

        foreach (var employee in records)
            result.Filas.Add(Row(
                ("codigo", employee.CodigoEmpleado),
                ("nombre", FullName(employee.Nombres, employee.Apellidos)),
                ("cedula", employee.Cedula),
                ("departamento", employee.Departamento?.Nombre),
                ("cargo", employee.Cargo?.Nombre),
                ("ingreso", FormatDate(employee.FechaIngreso)),
                ("salario", FormatMoney(employee.SalarioBase)),
                ("estado", employee.Activo ? "Activo" : "Inactivo")));

        result.Metricas.Add(new ReporteMetrica("Empleados", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Activos", records.Count(x => x.Activo).ToString("N0", CultureInfo.CurrentCulture)));
        // The base payroll metric adds SalarioBase only for active employees among the loaded
        // rows.
        result.Metricas.Add(new ReporteMetrica("Nómina base", FormatMoney(records.Where(x => x.Activo).Sum(x => x.SalarioBase))));
        return result;
    }

    private async Task<ReporteTablaResultado> GeneratePayrollAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        // Details whose Nomina is null are removed before the range is applied, because the date
        // selector reads Nomina.FechaGeneracion. Rows sort by generation date, newest first, then
        // by employee first name.
        var records = await ApplyRange(
                _context.NominaDetalles.AsNoTracking()
                    .Include(x => x.Nomina)
                    .Include(x => x.Empleado)
                    .Where(x => x.Nomina != null),
                range,
                x => x.Nomina.FechaGeneracion)
            .OrderByDescending(x => x.Nomina.FechaGeneracion)
            .ThenBy(x => x.Empleado.Nombres)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("nomina", "Nómina"),
            Col("periodo", "Período", 1.3f),
            Col("empleado", "Empleado", 1.8f),
            Col("salario", "Salario", 0.9f, true),
            Col("devengado", "Devengado", 0.9f, true),
            Col("descuentos", "Descuentos", 0.9f, true),
            Col("neto", "Neto", 0.9f, true),
            Col("estado", "Estado")
        ]);

        foreach (var item in records)
        {
            var nomina = item.Nomina;
            result.Filas.Add(Row(
                ("nomina", nomina?.NumeroNomina),
                ("periodo", nomina is null ? string.Empty : $"{nomina.PeriodoInicio:dd/MM/yyyy} - {nomina.PeriodoFin:dd/MM/yyyy}"),
                ("empleado", FullName(item.Empleado?.Nombres, item.Empleado?.Apellidos)),
                ("salario", FormatMoney(item.SalarioBase)),
                ("devengado", FormatMoney(item.TotalDevengado)),
                ("descuentos", FormatMoney(item.TotalDescuentos)),
                ("neto", FormatMoney(item.NetoPagar)),
                ("estado", nomina?.Estado ?? string.Empty)));
        }

        // Devengado, Deducciones and Neto are straight sums of the per-detail totals as stored.
        // Neto is not recomputed from the other two.
        result.Metricas.Add(new ReporteMetrica("Detalles", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Devengado", FormatMoney(records.Sum(x => x.TotalDevengado))));
        result.Metricas.Add(new ReporteMetrica("Deducciones", FormatMoney(records.Sum(x => x.TotalDescuentos))));
        result.Metricas.Add(new ReporteMetrica("Neto", FormatMoney(records.Sum(x => x.NetoPagar))));
        return result;
    }

    /// <summary>
    /// Loans are filtered and sorted by loan date. The book, student and employee are all included
    /// because a reader may be either a student or an employee.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateLibraryAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.PrestamosLibros.AsNoTracking()
                    .Include(x => x.Libro)
                    .Include(x => x.Estudiante)
                    .Include(x => x.Empleado),
                range,
                x => x.FechaPrestamo)
            .OrderByDescending(x => x.FechaPrestamo)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("prestamo", "Préstamo"),
            Col("libro", "Libro", 2f),
            Col("lector", "Lector", 1.6f),
            Col("fecha", "Préstamo"),
            Col("vence", "Vence"),
            Col("devuelto", "Devuelto"),
            Col("estado", "Estado")
        ]);

        foreach (var item in records)
        {
            // The student is shown when present. Otherwise the employee's name is used, and if
            // both are missing the reader is an empty string.
            var reader = item.Estudiante is null
                ? FullName(item.Empleado?.Nombres, item.Empleado?.Apellidos)
                : FullName(item.Estudiante.Nombres, item.Estudiante.Apellidos);
            // Status precedence is: any real return date gives "Devuelto"; otherwise an expected
            // date strictly before today gives "Vencido"; otherwise the stored Estado. Only dates
            // are compared, so a loan due today is not overdue.
            var status = item.FechaDevolucionReal.HasValue
                ? "Devuelto"
                : item.FechaDevolucionEsperada.HasValue && item.FechaDevolucionEsperada.Value.Date < DateTime.Today
                    ? "Vencido"
                    : item.Estado;
            result.Filas.Add(Row(
                ("prestamo", "PRE-" + item.PrestamoLibroId.ToString("000000", CultureInfo.InvariantCulture)),
                ("libro", item.Libro?.Titulo),
                ("lector", reader),
                ("fecha", FormatDate(item.FechaPrestamo)),
                ("vence", FormatDate(item.FechaDevolucionEsperada)),
                ("devuelto", FormatDate(item.FechaDevolucionReal)),
                ("estado", status)));
        }

        result.Metricas.Add(new ReporteMetrica("Préstamos", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        // Activos counts every unreturned loan, overdue ones included. Activos plus Devueltos
        // always equals the total.
        result.Metricas.Add(new ReporteMetrica("Activos", records.Count(x => !x.FechaDevolucionReal.HasValue).ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Devueltos", records.Count(x => x.FechaDevolucionReal.HasValue).ToString("N0", CultureInfo.CurrentCulture)));
        return result;
    }

    /// <summary>
    /// The route report ignores the date range entirely. It lists every route with its driver,
    /// vehicle and assigned students, ordered by route name.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateTransportAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var routes = await _context.Rutas.AsNoTracking()
            .Include(x => x.Chofer)
            .Include(x => x.Vehiculo)
            .Include(x => x.RutaEstudiantes)
            .OrderBy(x => x.NombreRuta)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(routes.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("ruta", "Ruta", 1.8f),
            Col("chofer", "Conductor", 1.5f),
            Col("vehiculo", "Vehículo", 1.3f),
            Col("placa", "Placa"),
            Col("capacidad", "Capacidad", 0.8f, true),
            Col("asignados", "Asignados", 0.8f, true),
            Col("salida", "Salida"),
            Col("regreso", "Regreso"),
            Col("estado", "Estado")
        ]);

        foreach (var route in routes)
        {
            // Only student assignments marked Activo are counted, both here per route and in the
            // Estudiantes metric below.
            var assigned = route.RutaEstudiantes.Count(x => x.Activo);
            result.Filas.Add(Row(
                ("ruta", route.NombreRuta),
                ("chofer", route.Chofer?.NombreCompleto),
                ("vehiculo", string.Join(" ", new[] { route.Vehiculo?.Marca, route.Vehiculo?.Modelo }.Where(x => !string.IsNullOrWhiteSpace(x)))),
                ("placa", route.Vehiculo?.Placa),
                ("capacidad", (route.Vehiculo?.Capacidad ?? 0).ToString("N0", CultureInfo.CurrentCulture)),
                ("asignados", assigned.ToString("N0", CultureInfo.CurrentCulture)),
                ("salida", FormatTime(route.HoraSalida)),
                ("regreso", FormatTime(route.HoraRegreso)),
                ("estado", route.Activo ? "Activa" : "Inactiva")));
        }

        result.Metricas.Add(new ReporteMetrica("Rutas", routes.Count.ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Activas", routes.Count(x => x.Activo).ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Estudiantes", routes.Sum(x => x.RutaEstudiantes.Count(y => y.Activo)).ToString("N0", CultureInfo.CurrentCulture)));
        return result;
    }

    /// <summary>
    /// Nursing consultations sort newest first. The date column includes hours and minutes, unlike
    /// the date-only columns of other reports.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateNursingAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.ConsultasMedicas.AsNoTracking()
                    .Include(x => x.Estudiante)
                    .Include(x => x.Usuario),
                range,
                x => x.FechaConsulta)
            .OrderByDescending(x => x.FechaConsulta)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("fecha", "Fecha"),
            Col("estudiante", "Estudiante", 1.8f),
            Col("motivo", "Motivo", 1.7f),
            Col("diagnostico", "Diagnóstico", 1.7f),
            Col("estado", "Estado"),
            Col("emergencia", "Emergencia"),
            Col("responsable", "Responsable", 1.3f),
            Col("anulada", "Anulada")
        ]);

        foreach (var item in records)
        {
            result.Filas.Add(Row(
                ("fecha", item.FechaConsulta.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)),
                ("estudiante", FullName(item.Estudiante?.Nombres, item.Estudiante?.Apellidos)),
                ("motivo", item.Motivo),
                ("diagnostico", item.Diagnostico),
                ("estado", item.Estado),
                ("emergencia", item.EsEmergencia ? "Sí" : "No"),
                ("responsable", item.Usuario?.NombreCompleto),
                ("anulada", item.Anulada ? "Sí" : "No")));
        }

        result.Metricas.Add(new ReporteMetrica("Atenciones", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        result.Metricas.Add(new ReporteMetrica("Emergencias", records.Count(x => x.EsEmergencia).ToString("N0", CultureInfo.CurrentCulture)));
        // Cancelled consultations stay in the list and in Atenciones. They are only counted
        // separately here.
        result.Metricas.Add(new ReporteMetrica("Anuladas", records.Count(x => x.Anulada).ToString("N0", CultureInfo.CurrentCulture)));
        return result;
    }

    /// <summary>
    /// Audit events sort newest first, with the audit id breaking ties between events with the same
    /// timestamp.
    /// </summary>
    private async Task<ReporteTablaResultado> GenerateAuditAsync(ReporteDefinition definition, ReporteRangoFechas range)
    {
        var records = await ApplyRange(
                _context.AuditoriaSistema.AsNoTracking()
                    .Include(x => x.Usuario),
                range,
                x => x.Fecha)
            .OrderByDescending(x => x.Fecha)
            .ThenByDescending(x => x.AuditoriaId)
            .Take(50001)
            .ToListAsync();
        ReportQueryRules.EnsureRowLimit(records.Count);

        var result = await CreateBaseResultAsync(definition, range,
        [
            Col("fecha", "Fecha", 1.2f),
            Col("usuario", "Usuario", 1.4f),
            Col("modulo", "Módulo"),
            Col("accion", "Acción", 1.5f),
            Col("tabla", "Tabla"),
            Col("registro", "Registro"),
            Col("equipo", "Equipo", 1.2f),
            Col("detalle", "Detalle", 2.2f)
        ]);

        foreach (var item in records)
        {
            result.Filas.Add(Row(
                ("fecha", item.Fecha.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.CurrentCulture)),
                ("usuario", item.Usuario?.NombreCompleto ?? "Sistema"),
                ("modulo", item.Modulo),
                ("accion", item.Accion),
                ("tabla", item.TablaAfectada),
                ("registro", item.RegistroId),
                ("equipo", item.Equipo),
                ("detalle", item.ValorNuevo)));
        }

        result.Metricas.Add(new ReporteMetrica("Eventos", records.Count.ToString("N0", CultureInfo.CurrentCulture)));
        // Usuarios counts distinct non-null user ids among the loaded events, so system events
        // without a user add nothing.
        result.Metricas.Add(new ReporteMetrica("Usuarios", records.Select(x => x.UsuarioId).Where(x => x.HasValue).Distinct().Count().ToString("N0", CultureInfo.CurrentCulture)));
        // Modules are counted case-insensitively, so "Reportes" and "reportes" count as one.
        result.Metricas.Add(new ReporteMetrica("Módulos", records.Select(x => x.Modulo).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString("N0", CultureInfo.CurrentCulture)));
        return result;
    }

    /// <summary>
    /// Builds the shared header of every report. It reads the active institution with the lowest
    /// id, joins its contact details, and fills in the title, author, generation time, filter text
    /// and columns.
    /// </summary>
    private async Task<ReporteTablaResultado> CreateBaseResultAsync(
        ReporteDefinition definition,
        ReporteRangoFechas range,
        IReadOnlyList<ReporteColumna> columns)
    {
        // Only one institution is used even if several are active. With none active, the fields
        // below fall back to blanks and a fixed default name.
        var institution = await _context.Instituciones.AsNoTracking()
            .Where(x => x.Activo)
            .OrderBy(x => x.InstitucionId)
            .FirstOrDefaultAsync();

        // Details are joined with " · " and blank parts are skipped. The tax id gets an "RNC "
        // prefix only when it is not empty, so missing data never leaves stray separators.
        var details = string.Join(" · ", new[]
        {
            string.IsNullOrEmpty(institution?.RNC) ? null : $"RNC {institution.RNC}",
            institution?.Telefono,
            institution?.Correo,
            institution?.Direccion
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        return new ReporteTablaResultado
        {
            Codigo = definition.Code,
            Titulo = definition.Name,
            Subtitulo = definition.Description,
            Modulo = definition.Module,
            Institucion = institution?.Nombre ?? "PRIBEREN Enterprise",
            DetalleInstitucion = details,
            GeneradoPor = string.IsNullOrWhiteSpace(_session.NombreCompleto)
                ? _session.UsuarioLogin
                : _session.NombreCompleto,
            FechaGeneracion = DateTime.Now,
            FiltroResumen = definition.Code.Equals("TRA-001", StringComparison.OrdinalIgnoreCase)
                ? "Estado actual de rutas; no utiliza rango de fecha"
                : ReportQueryRules.BuildFilterSummary(range),
            Columnas = columns.ToList()
        };
    }

    /// <summary>
    /// Yields definitions in the fixed order of the Definitions list. Entries with a null
    /// permission are always included, and the others only when the session holds that permission.
    /// </summary>
    private IEnumerable<ReporteDefinition> VisibleDefinitions()
    {
        foreach (var definition in Definitions)
        {
            if (definition.RequiredPermission is null || _session.HasPermission(definition.RequiredPermission))
                yield return definition;
        }
    }

    /// <summary>
    /// Finds a definition by case-insensitive code and enforces its permission. Callers therefore
    /// receive either a definition the user may open or an exception.
    /// </summary>
    private ReporteDefinition DemandDefinition(string code)
    {
        var definition = Definitions.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (definition is null)
            throw new KeyNotFoundException("El código de reporte indicado no existe.");

        if (definition.RequiredPermission is not null && !_session.HasPermission(definition.RequiredPermission))
            throw new UnauthorizedAccessException("El usuario no tiene permiso para consultar este reporte.");

        return definition;
    }

    private void DemandRead()
    {
        // "REPORTES_VER" is the general gate demanded at the start of every public method, before
        // any report-specific check.
        _permissions.Demand("REPORTES_VER");
    }

    /// <summary>
    /// Adds an inclusive lower bound and an exclusive upper bound on the selected date, skipping
    /// either side when it is missing. A lower bound at midnight of one day and an upper bound at
    /// midnight of the next keeps exactly that day, including times up to 23:59:59.
    /// </summary>
    private static IQueryable<T> ApplyRange<T>(
        IQueryable<T> query,
        ReporteRangoFechas range,
        Expression<Func<T, DateTime>> dateSelector)
    {
        if (range.Desde.HasValue)
        {
            var from = range.Desde.Value;
            query = query.Where(BuildDatePredicate(dateSelector, from, true));
        }

        if (range.HastaExclusive.HasValue)
        {
            var until = range.HastaExclusive.Value;
            query = query.Where(BuildDatePredicate(dateSelector, until, false));
        }

        return query;
    }

    /// <summary>
    /// Builds "selected date &gt;= boundary" or "selected date &lt; boundary" as an expression
    /// tree, so EF Core can translate the comparison to SQL instead of filtering in memory.
    /// </summary>
    private static Expression<Func<T, bool>> BuildDatePredicate<T>(
        Expression<Func<T, DateTime>> selector,
        DateTime boundary,
        bool greaterThanOrEqual)
    {
        Expression body = greaterThanOrEqual
            ? Expression.GreaterThanOrEqual(selector.Body, Expression.Constant(boundary))
            : Expression.LessThan(selector.Body, Expression.Constant(boundary));

        // The new lambda reuses the selector's own parameter, which keeps the selector body valid,
        // including navigation paths such as Nomina.FechaGeneracion.
        return Expression.Lambda<Func<T, bool>>(body, selector.Parameters);
    }

    /// <summary>
    /// Column widths are relative, with a default of 1, and columns are left-aligned unless marked
    /// otherwise. The numeric columns above pass true to align right.
    /// </summary>
    private static ReporteColumna Col(string key, string header, float width = 1, bool alignRight = false)
        => new()
        {
            Clave = key,
            Encabezado = header,
            AnchoRelativo = width,
            AlinearDerecha = alignRight
        };

    /// <summary>
    /// Each cell is trimmed and null becomes an empty string. Keys are matched case-insensitively,
    /// and a key repeated within one row makes ToDictionary throw.
    /// </summary>
    private static ReporteFila Row(params (string Key, string? Value)[] values)
        => new(values.ToDictionary(x => x.Key, x => (x.Value ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts only exactly 64 hex characters after trimming, returned uppercase. Any other length
    /// or a non-hex character yields an empty string.
    /// </summary>
    private static string NormalizeSha256(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Trim().ToUpperInvariant();
        return normalized.Length == 64 && normalized.All(Uri.IsHexDigit)
            ? normalized
            : string.Empty;
    }

    /// <summary>
    /// Throws when the limit is zero or negative. Otherwise it returns the string unchanged or its
    /// leading maximumLength characters.
    /// </summary>
    private static string Truncate(string value, int maximumLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLength);
        return value.Length <= maximumLength ? value : value[..maximumLength];
    }

    /// <summary>
    /// One report's code, display name, module, description and the session permission needed to
    /// open it. A null permission means only the general read permission applies.
    /// </summary>
    private sealed record ReporteDefinition(
        string Code,
        string Name,
        string Module,
        string Description,
        string? RequiredPermission);
    /// <summary>
    /// The codes here must match the literals in the GenerarAsync and CountAsync switches. A code
    /// listed here but missing from a switch is shown in the catalog with a count of 0 and throws
    /// when generated.
    /// </summary>
    private static readonly IReadOnlyList<ReporteDefinition> Definitions =
    [
        new("EST-001", "Matrícula estudiantil", "Estudiantes", "Listado de estudiantes activos e inactivos.", "ESTUDIANTES_ADMIN"),
        new("DOC-001", "Plantilla docente", "Docentes", "Listado general de docentes registrados.", "DOCENTES_ADMIN"),
        new("ACA-001", "Calificaciones por evaluación", "Académico", "Notas registradas por estudiante, curso, materia y evaluación.", "CALIFICACIONES_ADMIN"),
        new("ASI-001", "Asistencia estudiantil", "Asistencia", "Registros diarios de asistencia, tardanza y ausencia.", "ASISTENCIA_ADMIN"),
        new("FIN-001", "Estado de facturación", "Finanzas", "Facturas, pagos aplicados, saldos y vencimientos.", "FINANZAS_ADMIN"),
        new("FIN-002", "Libro de caja", "Finanzas", "Ingresos, egresos, ajustes y anulaciones del libro de caja.", "FINANZAS_ADMIN"),
        new("RRH-001", "Personal institucional", "Recursos Humanos", "Empleados, departamentos, cargos, salarios y estado.", "RRHH_ADMIN"),
        new("NOM-001", "Detalle de nómina", "Nómina", "Devengados, deducciones y neto por empleado y período.", "NOMINA_ADMIN"),
        new("BIB-001", "Préstamos de biblioteca", "Biblioteca", "Préstamos, devoluciones, vencimientos y lectores.", "BIBLIOTECA_ADMIN"),
        new("TRA-001", "Rutas y capacidad", "Transporte", "Rutas, vehículos, conductores y estudiantes asignados.", "TRANSPORTE_ADMIN"),
        new("ENF-001", "Atenciones de enfermería", "Enfermería", "Consultas médicas, diagnósticos, emergencias y estado.", "ENFERMERIA_ADMIN"),
        new("SEG-001", "Auditoría del sistema", "Seguridad", "Operaciones auditadas por usuario, módulo, tabla y equipo.", "SEGURIDAD_ADMIN")
    ];
    /// <summary>
    /// Blank parts are dropped before joining, so two missing names give an empty string rather
    /// than a single space.
    /// </summary>
    private static string FullName(string? firstName, string? lastName) => string.Join(" ", new[] { firstName, lastName }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
    /// <summary>
    /// With the current culture, the "/" in the pattern is replaced by that culture's date
    /// separator. A null date gives an empty cell.
    /// </summary>
    private static string FormatDate(DateTime? value) => value?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? string.Empty;
    /// <summary>
    /// Uses the hours and minutes of the time span with invariant formatting. Any whole days in the
    /// value are not shown.
    /// </summary>
    private static string FormatTime(TimeSpan? value) => value?.ToString(@"hh\:mm", CultureInfo.InvariantCulture) ?? string.Empty;
    /// <summary>
    /// Currency symbol and decimal style follow the current culture, always with two decimals.
    /// </summary>
    private static string FormatMoney(decimal value) => value.ToString("C2", CultureInfo.CurrentCulture);
    private static string FormatNumber(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// A movement counts as income when its Tipo contains any of four words, case-insensitively,
    /// with or without the accent on "Crédito". A null Tipo is never income.
    /// </summary>
    private static bool IsIncome(CajaMovimiento item)
    {
        return item.Tipo?.Contains("Ingreso", StringComparison.OrdinalIgnoreCase) == true ||
               item.Tipo?.Contains("Entrada", StringComparison.OrdinalIgnoreCase) == true ||
               item.Tipo?.Contains("Crédito", StringComparison.OrdinalIgnoreCase) == true ||
               item.Tipo?.Contains("Credito", StringComparison.OrdinalIgnoreCase) == true;
    }
}
