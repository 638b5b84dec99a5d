/*
 * Reads, generates, edits, processes, reopens and voids payroll runs (Nomina) and their
 * per-employee lines (NominaDetalle) through one shared database context. Every public method
 * first checks permissions (DemandRead, or DemandWrite for changes), and every write runs in a
 * serializable transaction that saves, recalculates totals, records an audit row and commits. Each
 * line's amounts come from CalcularDetalleEmpleado, and the run totals are summed from those
 * lines. A run moves from "Abierta" to "Procesada" and back, or to "Anulada". Only open runs can
 * be edited.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Globalization;

namespace PRIBEREN.Services;

public sealed class NominaService
{
    /// <summary>
    /// Shared by every method and by their transactions, so audit rows added with AddAudit are
    /// saved by the same SaveChangesAsync as the data they describe.
    /// </summary>
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    /// <summary>
    /// Supplies the user id stamped on runs and audit rows, and the permission check used by
    /// DemandRead.
    /// </summary>
    private readonly CurrentUserSession _session;

    public NominaService(PriberenDbContext context, WriteAccessGuard writeGuard, CurrentUserSession session)
    {
        _context = context;
        _writeGuard = writeGuard;
        _session = session;
    }

    /// <summary>
    /// Newest runs first, with NominaId breaking ties when two runs share a FechaGeneracion; voided
    /// runs are included.
    /// </summary>
    public async Task<List<Nomina>> ObtenerTodasAsync()
    {
        DemandRead();
        return await _context.Nominas
            .AsNoTracking()
            .OrderByDescending(n => n.FechaGeneracion)
            .ThenByDescending(n => n.NominaId)
            .ToListAsync();
    }

    /// <summary>
    /// AsSplitQuery makes EF Core load the runs, their lines and the employees in separate SQL
    /// queries instead of one joined result that repeats each run once per line.
    /// </summary>
    public async Task<List<Nomina>> ObtenerTodasConDetallesAsync()
    {
        DemandRead();
        return await _context.Nominas
            .Include(n => n.Detalles)
            .ThenInclude(d => d.Empleado)
            .AsSplitQuery()
            .AsNoTracking()
            .OrderByDescending(n => n.FechaGeneracion)
            .ThenByDescending(n => n.NominaId)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when no run has this id; the result is not tracked, so changing it has no
    /// effect on the database.
    /// </summary>
    public async Task<Nomina?> ObtenerPorIdAsync(int nominaId)
    {
        DemandRead();
        return await _context.Nominas
            .Include(n => n.Detalles)
            .ThenInclude(d => d.Empleado)
            .AsNoTracking()
            .FirstOrDefaultAsync(n => n.NominaId == nominaId);
    }

    /// <summary>
    /// Returns an empty list for an unknown id rather than failing.
    /// </summary>
    public async Task<List<NominaDetalle>> ObtenerDetallesAsync(int nominaId)
    {
        DemandRead();
        return await _context.NominaDetalles
            .Include(d => d.Empleado)
            .AsNoTracking()
            .Where(d => d.NominaId == nominaId)
            .OrderBy(d => d.Empleado.Nombres)
            .ThenBy(d => d.Empleado.Apellidos)
            .ToListAsync();
    }

    /// <summary>
    /// Matches the exact start and end dates, with the time part dropped, not overlapping periods,
    /// and includes voided runs.
    /// </summary>
    public async Task<List<Nomina>> ObtenerPorPeriodoAsync(DateTime periodoInicio, DateTime periodoFin)
    {
        DemandRead();
        return await _context.Nominas
            .Include(n => n.Detalles)
            .ThenInclude(d => d.Empleado)
            .AsNoTracking()
            .Where(n => n.PeriodoInicio == periodoInicio.Date && n.PeriodoFin == periodoFin.Date)
            .OrderByDescending(n => n.FechaGeneracion)
            .ToListAsync();
    }

    /// <summary>
    /// Builds a run for every active employee with a non-negative salary. Any failure, such as an
    /// overlap or a single employee whose deductions exceed income, rolls back the whole run.
    /// </summary>
    public async Task<Nomina> GenerarNominaGeneralAsync(
        DateTime periodoInicio,
        DateTime periodoFin,
        string observaciones = "")
    {
        DemandWrite();
        PayrollIntegrityRules.ValidatePeriod(periodoInicio, periodoFin);
        // A blank or whitespace-only note becomes null in NormalizeOptional and is stored as an
        // empty string here.
        observaciones = NormalizeOptional(observaciones, 1000) ?? string.Empty;

        // Serializable isolation keeps the rows read by the overlap check and the number lookup
        // from being changed by other transactions until this one commits.
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // Two periods overlap when each starts on or before the other's end. An existing run
            // for 01/01–15/01 blocks a new one for 10/01–31/01, but one for 16/01–31/01 is
            // allowed. Voided runs never block.
            var existsOverlap = await _context.Nominas
                .AnyAsync(n => n.PeriodoInicio <= periodoFin.Date
                            && n.PeriodoFin >= periodoInicio.Date
                            && n.Estado != "Anulada");
            if (existsOverlap)
                throw new InvalidOperationException("Ya existe una nómina vigente para este período. Reutilícela o anule la anterior.");

            var empleados = await _context.Empleados
                .Include(e => e.Cargo)
                .Include(e => e.Departamento)
                .Where(e => e.Activo && e.SalarioBase >= 0)
                .OrderBy(e => e.Nombres)
                .ThenBy(e => e.Apellidos)
                .ToListAsync();

            if (empleados.Count == 0)
                throw new InvalidOperationException("No hay empleados activos para generar la nómina.");

            // FechaInicio/FechaFin and PeriodoInicio/PeriodoFin receive the same dates; the
            // overlap and period queries in this class read only PeriodoInicio/PeriodoFin.
            var nomina = new Nomina
            {
                NumeroNomina = await GenerateUniquePayrollNumberAsync(),
                Periodo = $"{periodoInicio:dd/MM/yyyy} - {periodoFin:dd/MM/yyyy}",
                FechaGeneracion = DateTime.Now,
                FechaCreacion = DateTime.Now,
                FechaInicio = periodoInicio.Date,
                FechaFin = periodoFin.Date,
                PeriodoInicio = periodoInicio.Date,
                PeriodoFin = periodoFin.Date,
                Estado = "Abierta",
                Procesada = false,
                Observaciones = observaciones,
                UsuarioGeneracionId = _session.UsuarioId,
                Detalles = empleados.Select(empleado => CalcularDetalleEmpleado(empleado)).ToList()
            };

            // The lines exist only in memory at this point, so the synchronous version that sums
            // the Detalles collection is the one that can be used.
            RecalcularTotales(nomina);
            await _context.Nominas.AddAsync(nomina);
            // This first save gives the run its generated NominaId, which the audit entry below
            // records.
            await _context.SaveChangesAsync();

            AddAudit(
                "Nominas",
                "Generar nómina",
                nomina.NominaId,
                $"{nomina.NumeroNomina}; Período={nomina.Periodo}; Empleados={nomina.Detalles.Count}");

            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return nomina;
        }
        catch
        {
            await transaction.RollbackAsync();
            // The rollback does not detach the entities added to the context; clearing it stops a
            // later SaveChangesAsync on this context from inserting them again.
            _context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Adds one active employee who is not yet in an open run, with manual adjustments added on top
    /// of the standard deductions.
    /// </summary>
    public async Task<NominaDetalle> AgregarDetalleManualAsync(
        int nominaId,
        int empleadoId,
        decimal horasExtras,
        decimal bonificacion,
        decimal comision,
        decimal otrosDescuentos)
    {
        DemandWrite();
        PayrollIntegrityRules.ValidateAdjustments(horasExtras, bonificacion, comision, otrosDescuentos);
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var nomina = await GetEditablePayrollAsync(nominaId);
            var empleado = await _context.Empleados
                .FirstOrDefaultAsync(e => e.EmpleadoId == empleadoId && e.Activo);

            if (empleado is null)
                throw new InvalidOperationException("Empleado no encontrado o inactivo.");

            var existe = await _context.NominaDetalles
                .AnyAsync(d => d.NominaId == nominaId && d.EmpleadoId == empleadoId);
            if (existe)
                throw new InvalidOperationException("Este empleado ya existe en la nómina.");

            // The adjustments reach CalcularDetalleEmpleado, which may still throw when the
            // resulting net pay is negative.
            var detalle = CalcularDetalleEmpleado(empleado, horasExtras, bonificacion, comision, otrosDescuentos);
            detalle.NominaId = nominaId;
            detalle.Nomina = nomina;

            await _context.NominaDetalles.AddAsync(detalle);
            // The line must be saved before RecalcularTotalesAsync, which reads lines from the
            // database and would otherwise leave out the new one; the save also assigns the
            // NominaDetalleId used by the audit entry.
            await _context.SaveChangesAsync();
            await RecalcularTotalesAsync(nomina);
            AddAudit(
                "NominaDetalles",
                "Agregar empleado a nómina",
                detalle.NominaDetalleId,
                $"Nomina={nomina.NumeroNomina}; EmpleadoId={empleadoId}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return detalle;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Recomputes every amount of a line from the employee's current base salary and the new
    /// adjustments, so a changed salary is also applied.
    /// </summary>
    public async Task<NominaDetalle?> ActualizarDetalleAsync(
        int nominaDetalleId,
        decimal horasExtras,
        decimal bonificacion,
        decimal comision,
        decimal otrosDescuentos)
    {
        DemandWrite();
        PayrollIntegrityRules.ValidateAdjustments(horasExtras, bonificacion, comision, otrosDescuentos);
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var detalle = await _context.NominaDetalles
                .Include(d => d.Nomina)
                .Include(d => d.Empleado)
                .FirstOrDefaultAsync(d => d.NominaDetalleId == nominaDetalleId);

            if (detalle is null)
                throw new InvalidOperationException("El detalle de nómina no existe.");

            EnsureEditable(detalle.Nomina);
            if (detalle.Empleado is null)
                throw new InvalidOperationException("Empleado no encontrado.");

            var actualizado = CalcularDetalleEmpleado(
                detalle.Empleado,
                horasExtras,
                bonificacion,
                comision,
                otrosDescuentos);

            // Copying the amounts into the tracked entity keeps its key and links, so EF Core
            // updates the existing row instead of inserting a new one.
            CopyAmounts(actualizado, detalle);
            await _context.SaveChangesAsync();
            await RecalcularTotalesAsync(detalle.Nomina!);
            AddAudit(
                "NominaDetalles",
                "Actualizar detalle de nómina",
                detalle.NominaDetalleId,
                $"NominaId={detalle.NominaId}; EmpleadoId={detalle.EmpleadoId}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            return detalle;
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            throw new InvalidOperationException("La nómina fue modificada por otra operación. Recargue los datos antes de continuar.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns false when the line does not exist. The run must be open.
    /// </summary>
    public async Task<bool> EliminarDetalleAsync(int nominaDetalleId)
    {
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var detalle = await _context.NominaDetalles
                .Include(d => d.Nomina)
                .FirstOrDefaultAsync(d => d.NominaDetalleId == nominaDetalleId);

            if (detalle is null)
                return false;

            EnsureEditable(detalle.Nomina);
            var nomina = detalle.Nomina!;

            _context.NominaDetalles.Remove(detalle);
            // The audit row is added before the first save so that it is stored together with the
            // deletion; it uses the id parameter because the entity is being removed.
            AddAudit(
                "NominaDetalles",
                "Eliminar detalle de nómina",
                nominaDetalleId,
                $"NominaId={detalle.NominaId}; EmpleadoId={detalle.EmpleadoId}");
            await _context.SaveChangesAsync();
            // Runs after the delete is saved, so the database query it makes no longer returns the
            // removed line.
            await RecalcularTotalesAsync(nomina);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            return true;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Closes an open run for payment. Returns false for an unknown id and throws for an empty run
    /// or any negative net line. The payment fields are overwritten, so any that are omitted are
    /// stored as null.
    /// </summary>
    public async Task<bool> ProcesarNominaAsync(int nominaId, DateTime? fechaPago = null, string? metodoPago = null, string? referenciaPago = null, string? observacionPago = null)
    {
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var nomina = await _context.Nominas
                .Include(n => n.Detalles)
                .FirstOrDefaultAsync(n => n.NominaId == nominaId);

            if (nomina is null)
                return false;

            EnsureEditable(nomina);
            if (nomina.Detalles.Count == 0)
                throw new InvalidOperationException("No puede procesar una nómina sin detalles.");

            if (nomina.Detalles.Any(d => d.NetoPagar < 0))
                throw new InvalidOperationException("La nómina contiene salarios netos negativos.");

            // Detalles was loaded by the Include above, so the totals are re-summed from the lines
            // actually being processed.
            RecalcularTotales(nomina);
            nomina.Procesada = true;
            nomina.Estado = "Procesada";
            nomina.UsuarioProcesoId = _session.UsuarioId;
            nomina.FechaProcesamientoUtc = DateTime.UtcNow;
            nomina.FechaPago = fechaPago;
            nomina.MetodoPago = metodoPago;
            nomina.ReferenciaPago = referenciaPago;
            nomina.ObservacionPago = observacionPago;

            AddAudit(
                "Nominas",
                "Procesar nómina",
                nomina.NominaId,
                $"{nomina.NumeroNomina}; Neto={nomina.TotalNeto.ToString(CultureInfo.InvariantCulture)}");

            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return true;
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            throw new InvalidOperationException("La nómina fue procesada o modificada por otra operación. Recargue los datos.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns false for an unknown id and true without changes when the run is not processed, so
    /// calling it twice does no harm.
    /// </summary>
    public async Task<bool> ReabrirNominaAsync(int nominaId)
    {
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var nomina = await _context.Nominas.FirstOrDefaultAsync(n => n.NominaId == nominaId);
            if (nomina is null)
                return false;
            if (nomina.Estado == "Anulada")
                throw new InvalidOperationException("Una nómina anulada no puede reabrirse.");
            if (!nomina.Procesada)
                return true;

            // FechaProcesamientoUtc and the payment fields are kept; the audit entry records the
            // earlier processing time in round-trip "O" format.
            nomina.Procesada = false;
            nomina.Estado = "Abierta";
            AddAudit(
                "Nominas",
                "Reabrir nómina",
                nomina.NominaId,
                $"{nomina.NumeroNomina}; ProcesadaUtc={nomina.FechaProcesamientoUtc:O}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return true;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Voids rather than deletes: the run and its lines stay, but the "Anulada" state frees its
    /// period for the overlap check and drops it from the period totals. A processed run must be
    /// reopened before it can be voided.
    /// </summary>
    public async Task<bool> EliminarNominaAsync(int nominaId)
    {
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var nomina = await _context.Nominas
                .Include(n => n.Detalles)
                .FirstOrDefaultAsync(n => n.NominaId == nominaId);

            if (nomina is null)
                return false;

            EnsureEditable(nomina);
            nomina.Estado = "Anulada";
            nomina.FechaAnulacionUtc = DateTime.UtcNow;
            nomina.MotivoAnulacion = "Anulación solicitada desde Nómina";
            AddAudit(
                "Nominas",
                "Anular nómina",
                nomina.NominaId,
                nomina.NumeroNomina);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return true;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Sums only runs whose dates match the period exactly, leaving out voided runs;
    /// TotalDescuentosPeriodoAsync below applies the same filter.
    /// </summary>
    public async Task<decimal> TotalNetoPeriodoAsync(DateTime periodoInicio, DateTime periodoFin)
    {
        DemandRead();
        return await _context.Nominas
            .Where(n => n.PeriodoInicio == periodoInicio.Date
                     && n.PeriodoFin == periodoFin.Date
                     && n.Estado != "Anulada")
            .SumAsync(n => n.TotalNeto);
    }

    public async Task<decimal> TotalDescuentosPeriodoAsync(DateTime periodoInicio, DateTime periodoFin)
    {
        DemandRead();
        return await _context.Nominas
            .Where(n => n.PeriodoInicio == periodoInicio.Date
                     && n.PeriodoFin == periodoFin.Date
                     && n.Estado != "Anulada")
            .SumAsync(n => n.TotalDescuentos);
    }

    /// <summary>
    /// Distinct counts an employee once even when more than one line refers to them.
    /// </summary>
    public async Task<int> CantidadEmpleadosNominaAsync(int nominaId)
    {
        DemandRead();
        return await _context.NominaDetalles
            .Where(d => d.NominaId == nominaId)
            .Select(d => d.EmpleadoId)
            .Distinct()
            .CountAsync();
    }

    /// <summary>
    /// AFP, SFS and ISR are computed from the base salary only; overtime, bonus and commission
    /// raise the gross amount but not these deductions. Example with a base of 50,000 and no
    /// adjustments: AFP 1,435.00, SFS 1,520.00, ISR 2,297.25, total deductions 5,252.25, net pay
    /// 44,747.75, before rounding.
    /// </summary>
    private static NominaDetalle CalcularDetalleEmpleado(
        Empleado empleado,
        decimal horasExtras = 0m,
        decimal bonificacion = 0m,
        decimal comision = 0m,
        decimal otrosDescuentos = 0m)
    {
        ArgumentNullException.ThrowIfNull(empleado);
        PayrollIntegrityRules.ValidateAdjustments(horasExtras, bonificacion, comision, otrosDescuentos);
        if (empleado.SalarioBase < 0)
            throw new InvalidOperationException("El salario base del empleado no puede ser negativo.");

        // Reglas explícitas y auditables:
        // AFP = 2.87% del salario base.
        // SFS = 3.04% del salario base.
        // ISR anual aplica tramos dominicanos y se prorratea a la frecuencia laboral mensual del motor actual.
        var salarioBase = RoundMoney(empleado.SalarioBase);
        var afp = RoundMoney(salarioBase * 0.0287m);
        var sfs = RoundMoney(salarioBase * 0.0304m);
        var isr = CalcularISR(salarioBase);

        // Bonificaciones holds bonus plus commission, while Bonificacion and Comision keep them
        // separately. Deducciones and SalarioNeto mirror TotalDescuentos and NetoPagar.
        var totalDevengado = RoundMoney(salarioBase + horasExtras + bonificacion + comision);
        var totalDescuentos = RoundMoney(afp + sfs + isr + otrosDescuentos);
        var neto = RoundMoney(totalDevengado - totalDescuentos);
        // This check rejects a line whose net pay is negative, for example when large
        // otrosDescuentos are added to a small salary. ProcesarNominaAsync checks the same
        // condition again.
        if (neto < 0)
            throw new InvalidOperationException($"Las deducciones del empleado {empleado.Nombres} {empleado.Apellidos} exceden sus ingresos.");

        return new NominaDetalle
        {
            EmpleadoId = empleado.EmpleadoId,
            SalarioBase = salarioBase,
            HorasExtras = RoundMoney(horasExtras),
            Bonificacion = RoundMoney(bonificacion),
            Bonificaciones = RoundMoney(bonificacion + comision),
            Comision = RoundMoney(comision),
            AFP = afp,
            SFS = sfs,
            ISR = isr,
            OtrosDescuentos = RoundMoney(otrosDescuentos),
            TotalDevengado = totalDevengado,
            TotalDescuentos = totalDescuentos,
            Deducciones = totalDescuentos,
            NetoPagar = neto,
            SalarioNeto = neto
        };
    }

    /// <summary>
    /// Loads the run with its lines, tracked, and throws when the run does not exist or is voided
    /// or processed.
    /// </summary>
    private async Task<Nomina> GetEditablePayrollAsync(int nominaId)
    {
        var nomina = await _context.Nominas
            .Include(n => n.Detalles)
            .FirstOrDefaultAsync(n => n.NominaId == nominaId);
        if (nomina is null)
            throw new InvalidOperationException("La nómina no existe.");
        EnsureEditable(nomina);
        return nomina;
    }

    private static void EnsureEditable(Nomina nomina)
    {
        if (nomina is null)
            throw new InvalidOperationException("La nómina no existe.");
        if (nomina.Estado == "Anulada")
            throw new InvalidOperationException("La nómina está anulada.");
        // Either marker alone blocks editing, so a run whose Procesada flag and Estado disagree is
        // still treated as processed.
        if (nomina.Procesada || nomina.Estado == "Procesada")
            throw new InvalidOperationException("No puede modificar una nómina procesada.");
    }

    /// <summary>
    /// Sums the lines saved in the database within the current transaction rather than the run's
    /// loaded Detalles collection, so callers must save line changes before calling it.
    /// </summary>
    private async Task RecalcularTotalesAsync(Nomina nomina)
    {
        var detalles = await _context.NominaDetalles
            .AsNoTracking()
            .Where(d => d.NominaId == nomina.NominaId)
            .ToListAsync();

        nomina.TotalBruto = RoundMoney(detalles.Sum(d => d.TotalDevengado));
        nomina.TotalDescuentos = RoundMoney(detalles.Sum(d => d.TotalDescuentos));
        nomina.TotalDeducciones = nomina.TotalDescuentos;
        nomina.TotalNeto = RoundMoney(detalles.Sum(d => d.NetoPagar));
    }

    /// <summary>
    /// Sums the in-memory Detalles collection, so it is correct only when that collection holds
    /// every line of the run.
    /// </summary>
    private static void RecalcularTotales(Nomina nomina)
    {
        nomina.TotalBruto = RoundMoney(nomina.Detalles.Sum(d => d.TotalDevengado));
        nomina.TotalDescuentos = RoundMoney(nomina.Detalles.Sum(d => d.TotalDescuentos));
        nomina.TotalDeducciones = nomina.TotalDescuentos;
        nomina.TotalNeto = RoundMoney(nomina.Detalles.Sum(d => d.NetoPagar));
    }

    private static void CopyAmounts(NominaDetalle source, NominaDetalle target)
    {
        target.SalarioBase = source.SalarioBase;
        target.HorasExtras = source.HorasExtras;
        target.Bonificacion = source.Bonificacion;
        target.Bonificaciones = source.Bonificaciones;
        target.Comision = source.Comision;
        target.AFP = source.AFP;
        target.SFS = source.SFS;
        target.ISR = source.ISR;
        target.OtrosDescuentos = source.OtrosDescuentos;
        target.TotalDevengado = source.TotalDevengado;
        target.TotalDescuentos = source.TotalDescuentos;
        target.Deducciones = source.Deducciones;
        target.NetoPagar = source.NetoPagar;
        target.SalarioNeto = source.SalarioNeto;
    }

    /// <summary>
    /// The monthly salary is projected over twelve months, taxed by bracket, and the annual tax is
    /// divided back by 12. Example: 50,000 a month gives 600,000 a year, in the 15% bracket, so
    /// (600,000 − 416,220) × 0.15 / 12 = 2,297.25. Each higher bracket adds a fixed amount to the
    /// percentage of the part above its lower limit.
    /// </summary>
    private static decimal CalcularISR(decimal salarioMensual)
    {
        var salarioAnual = salarioMensual * 12m;

        // Proyección anual hasta RD$416,220 se exonera; luego aplican tramos de 15%, 20% y 25%.
        if (salarioAnual <= 416_220.00m)
            return 0m;

        if (salarioAnual <= 624_329.00m)
            return RoundMoney((salarioAnual - 416_220.00m) * 0.15m / 12m);

        if (salarioAnual <= 867_123.00m)
            return RoundMoney((31_216.00m + (salarioAnual - 624_329.00m) * 0.20m) / 12m);

        return RoundMoney((79_776.00m + (salarioAnual - 867_123.00m) * 0.25m) / 12m);
    }

    /// <summary>
    /// Reads every existing run number, voided runs included, so a number is not handed out again.
    /// </summary>
    private async Task<string> GenerateUniquePayrollNumberAsync()
    {
        var existing = await _context.Nominas
            .Select(n => n.NumeroNomina)
            .ToListAsync();
        return EntityCodeGenerator.NextSequentialCode("NOM-", existing, 4);
    }

    /// <summary>
    /// Reads need the NOMINA_ADMIN permission; writes also need it, because DemandWrite calls this
    /// first.
    /// </summary>
    private void DemandRead()
    {
        if (!_session.HasPermission("NOMINA_ADMIN"))
            throw new UnauthorizedAccessException("No tiene permiso para consultar Nómina.");
    }

    /// <summary>
    /// Called before any transaction is opened, so a denied call leaves no open transaction behind.
    /// </summary>
    private void DemandWrite()
    {
        DemandRead();
        _writeGuard.DemandWriteAccess();
    }

    /// <summary>
    /// Only adds the row to the context; it is stored by the caller's next SaveChangesAsync and
    /// discarded if that transaction rolls back.
    /// </summary>
    private void AddAudit(string table, string action, object recordId, string detail)
    {
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.UsuarioId,
            Modulo = "Nómina",
            Accion = action,
            TablaAfectada = table,
            RegistroId = Convert.ToString(recordId, CultureInfo.InvariantCulture),
            ValorNuevo = detail,
            Equipo = Environment.MachineName,
            Fecha = DateTime.Now
        });
    }

    private static decimal RoundMoney(decimal value) => PayrollIntegrityRules.RoundMoney(value);

    /// <summary>
    /// Trims the text, returns null when nothing is left, and throws when the trimmed text is
    /// longer than maxLength.
    /// </summary>
    private static string? NormalizeOptional(string? value, int maxLength)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
            return null;
        if (normalized.Length > maxLength)
            throw new ArgumentException($"El texto no puede exceder {maxLength} caracteres.");
        return normalized;
    }
}
