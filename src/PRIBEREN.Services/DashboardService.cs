/*
 * Builds one dashboard summary from the database: counts of active students, teachers and
 * employees, enrollments, books, pending invoices, blocked users and payrolls, plus this month's
 * payment total, the newest payroll's net total, a percentage of attendance rows marked present
 * and up to twelve recent audit entries. Each call creates its own context from the factory, runs
 * the queries one after another without tracking, and disposes the context when the method
 * returns. The audit entries are then mapped in memory to display rows, and three of the counts
 * choose the wording of the alert messages.
 */
using PRIBEREN.Data.Context;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

public sealed class DashboardService
{
    /// <summary>
    /// A new context is created from this on every call, so calls share no tracked entities.
    /// </summary>
    private readonly IDbContextFactory<PriberenDbContext> _contextFactory;

    public DashboardService(IDbContextFactory<PriberenDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<DashboardResumenDto> ObtenerResumenAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The month window is half-open: inicioMes is midnight on the first day of the current
        // month and finMes the first day of the next, so the filter below keeps every payment made
        // on the month's last day.
        var inicioMes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var finMes = inicioMes.AddMonths(1);

        var estudiantesActivos = await context.Estudiantes.AsNoTracking().CountAsync(e => e.Activo, cancellationToken);
        var docentesActivos = await context.Docentes.AsNoTracking().CountAsync(d => d.Activo, cancellationToken);
        var empleadosActivos = await context.Empleados.AsNoTracking().CountAsync(e => e.Activo, cancellationToken);
        var inscripciones = await context.Inscripciones.AsNoTracking().CountAsync(cancellationToken);
        var libros = await context.Libros.AsNoTracking().CountAsync(cancellationToken);
        // Casting to decimal? makes a month with no payments sum to null, which ?? turns into 0.
        var ingresosMes = await context.Pagos.AsNoTracking()
            .Where(p => p.FechaPago >= inicioMes && p.FechaPago < finMes)
            .SumAsync(p => (decimal?)p.MontoPagado, cancellationToken) ?? 0;
        // With no payrolls the nullable projection yields null and the total becomes 0; otherwise
        // it takes the net total of the payroll with the latest FechaGeneracion.
        var ultimaNomina = await context.Nominas.AsNoTracking()
            .OrderByDescending(n => n.FechaGeneracion)
            .Select(n => (decimal?)n.TotalNeto)
            .FirstOrDefaultAsync(cancellationToken) ?? 0;
        var totalAsistencias = await context.AsistenciaEstudiantes.AsNoTracking().CountAsync(cancellationToken);
        var presentes = await context.AsistenciaEstudiantes.AsNoTracking().CountAsync(a => a.Estado == "Presente", cancellationToken);
        // Guards against dividing by zero when no attendance exists; for example, 45 present out
        // of 60 rows gives 4500 / 60 = 75.0.
        var asistenciaPromedio = totalAsistencias == 0 ? 0 : Math.Round(presentes * 100m / totalAsistencias, 1);
        var facturasPendientes = await context.Facturas.AsNoTracking().CountAsync(factura => factura.Estado != "Pagada" && factura.Estado != "Anulada", cancellationToken);
        var usuariosBloqueados = await context.Usuarios.AsNoTracking().CountAsync(usuario => usuario.Bloqueado, cancellationToken);
        var nominasGeneradas = await context.Nominas.AsNoTracking().CountAsync(cancellationToken);
        // The list is sorted newest first before Take, so the twelve rows are the latest, and only
        // three columns are read.
        var actividadReciente = await context.AuditoriaSistema.AsNoTracking()
            .OrderByDescending(item => item.Fecha)
            .Take(12)
            .Select(item => new { item.Fecha, item.Modulo, item.Accion })
            .ToListAsync(cancellationToken);

        // Runs in memory; the time drops the date part, and any action containing "rechaz" in any
        // letter case is shown as rejected.
        var actividadDto = actividadReciente
            .Select(item => new DashboardActividadDto
            {
                Hora = item.Fecha.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                Modulo = item.Modulo,
                Descripcion = item.Accion,
                Estado = item.Accion.Contains("rechaz", StringComparison.OrdinalIgnoreCase) ? "Rechazado" : "Registrado"
            })
            .ToList();

        // A placeholder row keeps the list from being empty when no audit entries exist.
        if (actividadDto.Count == 0)
        {
            actividadDto.Add(new DashboardActividadDto
            {
                Hora = "--:--",
                Modulo = "Sistema",
                Descripcion = "Aún no existen operaciones auditadas.",
                Estado = "Sin datos"
            });
        }

        // AlertaCritica is null when no account is blocked, while the other three alerts always
        // carry text.
        return new DashboardResumenDto
        {
            EstudiantesActivos = estudiantesActivos,
            DocentesActivos = docentesActivos,
            EmpleadosActivos = empleadosActivos,
            IngresosMes = ingresosMes,
            Inscripciones = inscripciones,
            AsistenciaPromedio = asistenciaPromedio,
            UltimaNomina = ultimaNomina,
            Libros = libros,
            FacturasPendientes = facturasPendientes,
            UsuariosBloqueados = usuariosBloqueados,
            NominasGeneradas = nominasGeneradas,
            ActividadReciente = actividadDto,
            AlertaInformativa = "Dashboard actualizado con información persistida en PRIBEREN_DB.",
            AlertaOperativa = facturasPendientes > 0 ? $"Hay {facturasPendientes} factura(s) pendiente(s) de revisión." : "No existen facturas pendientes de revisión.",
            AlertaPositiva = nominasGeneradas > 0 ? $"RR. HH. está operativo y existen {nominasGeneradas} nómina(s) registrada(s)." : "RR. HH. está operativo; todavía no se han generado nóminas.",
            AlertaCritica = usuariosBloqueados > 0 ? $"Hay {usuariosBloqueados} cuenta(s) bloqueada(s) que requieren revisión de Seguridad." : null
        };
    }
}
