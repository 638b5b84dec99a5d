/*
 * Serves the nursing module. One read call gathers medical records, active students, non-voided
 * consultations, active medications, supplies, allergies and emergencies into a single screen DTO
 * with summary reports. Several write calls save consultations, medications, supplies, allergies
 * and emergencies. Every call first checks the session's permission, and writes also pass the
 * write guard. Each write runs in a serializable transaction: it saves the entity, adds an audit
 * row that needs the saved key, saves again and commits, rolling back on any exception. Allergy
 * rows are mirrored into the medical record's free-text allergy field, and records that only hold
 * that text are still listed as allergies.
 */
using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// All methods share the one injected context. Pending changes such as audit rows and synced
/// records are written by whichever SaveChangesAsync comes next in the same method.
/// </summary>
public sealed class EnfermeriaService
{
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    /// <summary>
    /// Supplies the user id stamped on every saved row and audit entry, and the permission check
    /// used by DemandRead.
    /// </summary>
    private readonly CurrentUserSession _session;

    /// <summary>
    /// Rejects null dependencies at construction, so the other methods use the fields without
    /// checks.
    /// </summary>
    public EnfermeriaService(PriberenDbContext context, WriteAccessGuard writeGuard, CurrentUserSession session)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(writeGuard);
        ArgumentNullException.ThrowIfNull(session);

        _context = context;
        _writeGuard = writeGuard;
        _session = session;
    }

    /// <summary>
    /// Runs each query with its own await, one after another, because one context cannot run
    /// overlapping queries. AsNoTracking keeps these read-only rows out of the change tracker. The
    /// rows are then mapped to DTOs, and the reports are built from the mapped medication, supply
    /// and emergency lists.
    /// </summary>
    public async Task<EnfermeriaModuloDto> ObtenerAsync()
    {
        DemandRead();

        var expedientes = await _context.ExpedientesMedicos
            .AsNoTracking()
            .Include(e => e.Estudiante)
            .OrderBy(e => e.Estudiante!.Nombres)
            .ThenBy(e => e.Estudiante!.Apellidos)
            .ToListAsync();

        // Only display names are needed here. Trim removes the leftover space when one of the name
        // parts is empty.
        var estudiantesActivos = await _context.Estudiantes
            .AsNoTracking()
            .Where(e => e.Activo)
            .OrderBy(e => e.Nombres)
            .ThenBy(e => e.Apellidos)
            .Select(e => (e.Nombres + " " + e.Apellidos).Trim())
            .ToListAsync();

        // Voided consultations are left out. The newest date comes first, and the id breaks ties
        // between consultations on the same date.
        var consultas = await _context.ConsultasMedicas
            .AsNoTracking()
            .Include(c => c.Estudiante)
            .Where(c => !c.Anulada)
            .OrderByDescending(c => c.FechaConsulta)
            .ThenByDescending(c => c.ConsultaMedicaId)
            .ToListAsync();

        var medicamentos = await _context.EnfermeriaMedicamentos
            .AsNoTracking()
            .Where(x => x.Activo)
            .OrderBy(x => x.Nombre)
            .ThenBy(x => x.FechaVencimiento)
            .ToListAsync();

        var inventario = await _context.EnfermeriaInventario
            .AsNoTracking()
            .Where(x => x.Activo)
            .OrderBy(x => x.Articulo)
            .ToListAsync();

        var alergias = await _context.EnfermeriaAlergias
            .AsNoTracking()
            .Include(x => x.Estudiante)
            .Where(x => x.Activa)
            .OrderBy(x => x.Estudiante!.Nombres)
            .ThenBy(x => x.Nombre)
            .ToListAsync();

        // All emergencies are returned whatever their state; BuildReports counts the ones in state
        // Activa.
        var emergencias = await _context.EnfermeriaEmergencias
            .AsNoTracking()
            .Include(x => x.Estudiante)
            .OrderByDescending(x => x.FechaHoraUtc)
            .ThenByDescending(x => x.EnfermeriaEmergenciaId)
            .ToListAsync();

        // Maps each student with active allergy rows to their names joined by comma, with
        // duplicates removed ignoring case. For example, rows Polen, polen and Polvo give two
        // names, keeping whichever spelling of Polen came first.
        var alergiasPorEstudiante = alergias
            .GroupBy(x => x.EstudianteId)
            .ToDictionary(group => group.Key, group => string.Join(", ", group.Select(x => x.Nombre).Distinct(StringComparer.OrdinalIgnoreCase)));

        var datosAlergias = alergias.Select(MapAlergia).ToList();
        // Runs after datosAlergias is built and uses the same dictionary. Records whose student
        // already has allergy rows are skipped, so an allergy is not listed twice.
        AgregarAlergiasLegadas(expedientes, alergiasPorEstudiante, datosAlergias);

        var datosMedicamentos = medicamentos.Select(MapMedicamento).ToList();
        var datosInventario = inventario.Select(MapInventario).ToList();
        var datosEmergencias = emergencias.Select(MapEmergencia).ToList();

        // Historial uses the joined allergy rows when the student has any. Otherwise it falls back
        // to the record's own text, or to empty when that text is null.
        return new EnfermeriaModuloDto
        {
            EstudiantesActivos = estudiantesActivos,
            Historial = expedientes.Select(expediente => MapExpediente(
                    expediente,
                    alergiasPorEstudiante.GetValueOrDefault(expediente.EstudianteId, expediente.Alergias ?? string.Empty)))
                .ToList(),
            Atenciones = consultas.Select(MapAtencion).ToList(),
            Alergias = datosAlergias,
            Emergencias = datosEmergencias,
            Medicamentos = datosMedicamentos,
            Inventario = datosInventario,
            Reportes = BuildReports(expedientes, consultas, datosMedicamentos, datosInventario, datosEmergencias)
        };
    }

    /// <summary>
    /// Creates a consultation when ConsultaMedicaId is zero or less, otherwise updates an existing
    /// non-voided one. In both cases every field is overwritten from the DTO.
    /// </summary>
    public async Task GuardarAtencionAsync(EnfermeriaAtencionDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();

        // Text and state are checked before any database work, so invalid input fails without
        // opening a transaction.
        var motivo = NursingIntegrityRules.RequireText(dto.Motivo, nameof(dto.Motivo), 500);
        var diagnostico = NursingIntegrityRules.RequireText(dto.Diagnostico, nameof(dto.Diagnostico), 1000);
        var estado = NormalizeAttentionState(dto.Estado);
        NursingIntegrityRules.ValidateAttention(dto.Fecha, motivo, diagnostico, estado);

        var estudiante = await ResolverEstudianteAsync(dto.Estudiante);
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            ConsultaMedica consulta;
            string accion;
            if (dto.ConsultaMedicaId > 0)
            {
                // A voided consultation cannot be edited here; it surfaces as the not-found
                // message.
                consulta = await _context.ConsultasMedicas
                    .FirstOrDefaultAsync(x => x.ConsultaMedicaId == dto.ConsultaMedicaId && !x.Anulada)
                    ?? throw new InvalidOperationException("La atención seleccionada ya no existe o fue anulada.");
                accion = "Actualizar atención";
            }
            else
            {
                consulta = new ConsultaMedica
                {
                    FechaRegistroUtc = DateTime.UtcNow,
                    UsuarioId = _session.UsuarioId
                };
                _context.ConsultasMedicas.Add(consulta);
                accion = "Registrar atención";
            }

            consulta.EstudianteId = estudiante.EstudianteId;
            consulta.FechaConsulta = dto.Fecha;
            consulta.Motivo = motivo;
            consulta.Diagnostico = diagnostico;
            consulta.Estado = estado;
            // The emergency flag follows the normalized state, so moving a consultation away from
            // Emergencia clears it.
            consulta.EsEmergencia = string.Equals(estado, "Emergencia", StringComparison.OrdinalIgnoreCase);
            // Resetting the void fields means a consultation saved through this path is always
            // active.
            consulta.Anulada = false;
            consulta.MotivoAnulacion = null;
            consulta.UsuarioId = _session.UsuarioId;
            consulta.FechaActualizacionUtc = DateTime.UtcNow;

            // The first save gives a new consultation its database key, which the audit entry
            // records. The second save writes the audit row in the same transaction, so both are
            // committed together or not at all.
            await _context.SaveChangesAsync();
            AddAudit("ConsultasMedicas", accion, consulta.ConsultaMedicaId, $"EstudianteId={estudiante.EstudianteId}; Estado={estado}; Fecha={dto.Fecha:yyyy-MM-dd}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            // Any failure, including a failed audit save, undoes the consultation change before
            // the exception propagates unchanged.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Voids rather than deletes: the row stays with state Anulada and a fixed reason, so it drops
    /// out of ObtenerAsync and can no longer be edited. Calling this on an already voided
    /// consultation commits without changes or a new audit entry, so a repeated call has no further
    /// effect.
    /// </summary>
    public async Task EliminarAtencionAsync(int consultaMedicaId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(consultaMedicaId);
        DemandWrite();

        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var consulta = await _context.ConsultasMedicas.FirstOrDefaultAsync(x => x.ConsultaMedicaId == consultaMedicaId)
                         ?? throw new InvalidOperationException("La atención seleccionada no existe.");

            if (!consulta.Anulada)
            {
                consulta.Anulada = true;
                consulta.Estado = "Anulada";
                consulta.MotivoAnulacion = "Anulación solicitada desde el módulo de Enfermería.";
                consulta.FechaActualizacionUtc = DateTime.UtcNow;
                AddAudit("ConsultasMedicas", "Anular atención", consulta.ConsultaMedicaId, consulta.MotivoAnulacion);
                // The audit row was queued just before, so this single save stores the void and
                // its audit together.
                await _context.SaveChangesAsync();
            }

            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Quantities must be zero or more and the expiry date must be set. Only active medications can
    /// be updated, and new ones get a generated code inside the transaction.
    /// </summary>
    public async Task GuardarMedicamentoAsync(EnfermeriaMedicamentoDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();

        var nombre = NursingIntegrityRules.RequireText(dto.Nombre, nameof(dto.Nombre), 180);
        ArgumentOutOfRangeException.ThrowIfNegative(dto.Cantidad);
        ArgumentOutOfRangeException.ThrowIfNegative(dto.StockMinimo);
        // default is DateTime.MinValue, the value an unset date carries in the DTO.
        if (dto.FechaVencimiento == default)
            throw new ArgumentException("La fecha de vencimiento es obligatoria.", nameof(dto));

        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            EnfermeriaMedicamento medicamento;
            string accion;
            if (dto.EnfermeriaMedicamentoId > 0)
            {
                medicamento = await _context.EnfermeriaMedicamentos
                    .FirstOrDefaultAsync(x => x.EnfermeriaMedicamentoId == dto.EnfermeriaMedicamentoId && x.Activo)
                    ?? throw new InvalidOperationException("El medicamento seleccionado ya no existe.");
                accion = "Actualizar medicamento";
            }
            else
            {
                // The code is generated after the transaction starts, so the read of existing
                // codes and the insert fall under the same serializable isolation.
                medicamento = new EnfermeriaMedicamento
                {
                    Codigo = await GenerarCodigoMedicamentoAsync(),
                    FechaRegistroUtc = DateTime.UtcNow,
                    Activo = true
                };
                _context.EnfermeriaMedicamentos.Add(medicamento);
                accion = "Registrar medicamento";
            }

            medicamento.Nombre = nombre;
            medicamento.Cantidad = dto.Cantidad;
            medicamento.StockMinimo = dto.StockMinimo;
            // Only the date part is kept, so expiry is judged by day. The state is stored as of
            // today, and MapMedicamento recomputes it on every read.
            medicamento.FechaVencimiento = dto.FechaVencimiento.Date;
            medicamento.Estado = NursingIntegrityRules.CalculateMedicationState(medicamento.Cantidad, medicamento.StockMinimo, medicamento.FechaVencimiento, DateTime.Today);
            medicamento.UsuarioId = _session.UsuarioId;
            medicamento.FechaActualizacionUtc = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            AddAudit("EnfermeriaMedicamentos", accion, medicamento.EnfermeriaMedicamentoId, $"Código={medicamento.Codigo}; Cantidad={medicamento.Cantidad}; Estado={medicamento.Estado}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict is turned into a message asking the user to reload. Other
            // exceptions pass through unchanged after the rollback.
            await transaction.RollbackAsync();
            throw new InvalidOperationException("El medicamento fue modificado por otro usuario. Recargue la información e intente nuevamente.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Follows the same flow as GuardarMedicamentoAsync for supply items, without an expiry date.
    /// The state depends only on quantity and minimum stock.
    /// </summary>
    public async Task GuardarInventarioAsync(EnfermeriaInventarioDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();

        var articulo = NursingIntegrityRules.RequireText(dto.Articulo, nameof(dto.Articulo), 180);
        ArgumentOutOfRangeException.ThrowIfNegative(dto.Cantidad);
        ArgumentOutOfRangeException.ThrowIfNegative(dto.StockMinimo);

        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            EnfermeriaInventario item;
            string accion;
            if (dto.EnfermeriaInventarioId > 0)
            {
                item = await _context.EnfermeriaInventario
                    .FirstOrDefaultAsync(x => x.EnfermeriaInventarioId == dto.EnfermeriaInventarioId && x.Activo)
                    ?? throw new InvalidOperationException("El artículo seleccionado ya no existe.");
                accion = "Actualizar insumo";
            }
            else
            {
                item = new EnfermeriaInventario
                {
                    Codigo = await GenerarCodigoInventarioAsync(),
                    FechaRegistroUtc = DateTime.UtcNow,
                    Activo = true
                };
                _context.EnfermeriaInventario.Add(item);
                accion = "Registrar insumo";
            }

            item.Articulo = articulo;
            item.Cantidad = dto.Cantidad;
            item.StockMinimo = dto.StockMinimo;
            item.Estado = NursingIntegrityRules.CalculateInventoryState(item.Cantidad, item.StockMinimo);
            item.UsuarioId = _session.UsuarioId;
            item.FechaActualizacionUtc = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            AddAudit("EnfermeriaInventario", accion, item.EnfermeriaInventarioId, $"Código={item.Codigo}; Cantidad={item.Cantidad}; Estado={item.Estado}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            throw new InvalidOperationException("El inventario fue modificado por otro usuario. Recargue la información e intente nuevamente.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Saves an allergy and then rewrites the allergy text of every affected student's medical
    /// record.
    /// </summary>
    public async Task GuardarAlergiaAsync(EnfermeriaAlergiaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();

        var nombre = NursingIntegrityRules.RequireText(dto.Nombre, nameof(dto.Nombre), 250);
        var nivel = NursingIntegrityRules.NormalizeAllergyLevel(dto.Nivel);
        var estudiante = await ResolverEstudianteAsync(dto.Estudiante);

        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            EnfermeriaAlergia alergia;
            string accion;
            if (dto.EnfermeriaAlergiaId > 0)
            {
                alergia = await _context.EnfermeriaAlergias
                    .FirstOrDefaultAsync(x => x.EnfermeriaAlergiaId == dto.EnfermeriaAlergiaId && x.Activa)
                    ?? throw new InvalidOperationException("La alergia seleccionada ya no existe.");
                accion = "Actualizar alergia";
            }
            else
            {
                // A new entry with the same student and name as an active allergy reuses that row
                // instead of inserting a duplicate. The name comparison runs in the database, so
                // it follows the database collation.
                alergia = await _context.EnfermeriaAlergias
                    .FirstOrDefaultAsync(x => x.EstudianteId == estudiante.EstudianteId && x.Activa && x.Nombre == nombre)
                    ?? new EnfermeriaAlergia { FechaRegistroUtc = DateTime.UtcNow, Activa = true };
                // A zero key means the row is new and not yet stored, so only then is it added.
                // The same test picks the audit action.
                if (alergia.EnfermeriaAlergiaId == 0)
                    _context.EnfermeriaAlergias.Add(alergia);
                accion = alergia.EnfermeriaAlergiaId == 0 ? "Registrar alergia" : "Actualizar alergia existente";
            }

            // Kept before reassignment: when an edit moves the allergy to another student, both
            // students' records must be resynced. For a new row this is 0, which the check below
            // skips.
            var estudianteAnteriorId = alergia.EstudianteId;
            alergia.EstudianteId = estudiante.EstudianteId;
            alergia.Nombre = nombre;
            alergia.Nivel = nivel;
            alergia.Activa = true;
            alergia.UsuarioId = _session.UsuarioId;
            alergia.FechaActualizacionUtc = DateTime.UtcNow;

            // Must save before syncing, because SincronizarAlergiasExpedienteAsync queries the
            // database for active names and would otherwise miss this change.
            await _context.SaveChangesAsync();
            await SincronizarAlergiasExpedienteAsync(estudiante.EstudianteId);
            if (estudianteAnteriorId != 0 && estudianteAnteriorId != estudiante.EstudianteId)
                await SincronizarAlergiasExpedienteAsync(estudianteAnteriorId);
            AddAudit("EnfermeriaAlergias", accion, alergia.EnfermeriaAlergiaId, $"EstudianteId={estudiante.EstudianteId}; Alergia={nombre}; Nivel={nivel}");
            // Writes the synced record texts and the audit row in one save.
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
    /// Pairs each emergency with a consultation marked as an emergency, so it also appears among
    /// the attentions. The consultation's diagnosis text carries the contact.
    /// </summary>
    public async Task RegistrarEmergenciaAsync(EnfermeriaEmergenciaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();

        var motivo = NursingIntegrityRules.RequireText(dto.Motivo, nameof(dto.Motivo), 500);
        var contacto = NursingIntegrityRules.RequireText(dto.Contacto, nameof(dto.Contacto), 250);
        var estado = NursingIntegrityRules.NormalizeEmergencyState(dto.Estado);
        var estudiante = await ResolverEstudianteAsync(dto.Estudiante);

        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            EnfermeriaEmergencia emergencia;
            ConsultaMedica consulta;
            string accion;
            if (dto.EnfermeriaEmergenciaId > 0)
            {
                emergencia = await _context.EnfermeriaEmergencias
                    .Include(x => x.ConsultaMedica)
                    .FirstOrDefaultAsync(x => x.EnfermeriaEmergenciaId == dto.EnfermeriaEmergenciaId)
                    ?? throw new InvalidOperationException("La emergencia seleccionada ya no existe.");
                // An emergency with no linked consultation gets a new one here. Its key is copied
                // to the emergency after the save below.
                consulta = emergencia.ConsultaMedica ?? new ConsultaMedica
                {
                    EstudianteId = estudiante.EstudianteId,
                    FechaConsulta = DateTime.Now,
                    FechaRegistroUtc = DateTime.UtcNow,
                    UsuarioId = _session.UsuarioId
                };
                if (consulta.ConsultaMedicaId == 0) _context.ConsultasMedicas.Add(consulta);
                accion = "Actualizar emergencia";
            }
            else
            {
                consulta = new ConsultaMedica
                {
                    EstudianteId = estudiante.EstudianteId,
                    FechaConsulta = DateTime.Now,
                    FechaRegistroUtc = DateTime.UtcNow,
                    UsuarioId = _session.UsuarioId
                };
                _context.ConsultasMedicas.Add(consulta);
                // Saved early so the consultation key exists before the emergency that refers to
                // it is built.
                await _context.SaveChangesAsync();

                emergencia = new EnfermeriaEmergencia
                {
                    ConsultaMedicaId = consulta.ConsultaMedicaId,
                    FechaHoraUtc = DateTime.UtcNow,
                    FechaRegistroUtc = DateTime.UtcNow
                };
                _context.EnfermeriaEmergencias.Add(emergencia);
                accion = "Registrar emergencia";
            }

            consulta.EstudianteId = estudiante.EstudianteId;
            consulta.Motivo = motivo;
            consulta.Diagnostico = "Emergencia reportada. Contacto: " + contacto;
            consulta.Estado = "Emergencia";
            consulta.EsEmergencia = true;
            consulta.Anulada = false;
            consulta.UsuarioId = _session.UsuarioId;
            consulta.FechaActualizacionUtc = DateTime.UtcNow;

            emergencia.EstudianteId = estudiante.EstudianteId;
            emergencia.Motivo = motivo;
            emergencia.Contacto = contacto;
            emergencia.Estado = estado;
            // The attended time is set on the first save in state Atendida and kept on later
            // saves, while any other state clears it. For example, Activa then Atendida stamps the
            // current time, a second Atendida keeps that stamp, and a change back to Activa clears
            // it.
            emergencia.FechaAtencionUtc = string.Equals(estado, "Atendida", StringComparison.OrdinalIgnoreCase)
                ? emergencia.FechaAtencionUtc ?? DateTime.UtcNow
                : null;
            emergencia.UsuarioId = _session.UsuarioId;
            emergencia.FechaActualizacionUtc = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            // Links an emergency that had no consultation to the one just created, whose key
            // exists only after the previous save. The next save stores the link together with the
            // audit row.
            emergencia.ConsultaMedicaId ??= consulta.ConsultaMedicaId;
            AddAudit("EnfermeriaEmergencias", accion, emergencia.EnfermeriaEmergenciaId, $"EstudianteId={estudiante.EstudianteId}; Estado={estado}; Contacto={contacto}");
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
    /// Rebuilds the record's allergy text from the active allergy rows: names sorted and joined
    /// with case-insensitive duplicates removed, or Ninguna when there are none. A missing record
    /// is created. Nothing is saved here; the caller's next SaveChangesAsync writes it.
    /// </summary>
    private async Task SincronizarAlergiasExpedienteAsync(int estudianteId)
    {
        var nombres = await _context.EnfermeriaAlergias
            .Where(x => x.EstudianteId == estudianteId && x.Activa)
            .OrderBy(x => x.Nombre)
            .Select(x => x.Nombre)
            .ToListAsync();

        var expediente = await _context.ExpedientesMedicos.FirstOrDefaultAsync(x => x.EstudianteId == estudianteId);
        if (expediente is null)
        {
            expediente = new ExpedienteMedico
            {
                EstudianteId = estudianteId,
                FechaCreacion = DateTime.Now
            };
            _context.ExpedientesMedicos.Add(expediente);
        }

        expediente.Alergias = nombres.Count == 0 ? "Ninguna" : string.Join(", ", nombres.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    private async Task<Estudiante> ResolverEstudianteAsync(string? texto)
    {
        var valor = NursingIntegrityRules.RequireText(texto, nameof(texto), 250);
        // Matches an active student by exact code, enrollment number or full name. Take(2) is
        // enough to tell a unique match from an ambiguous one without loading every match.
        var coincidencias = await _context.Estudiantes
            .Where(e => e.Activo && (e.CodigoEstudiante == valor || e.Matricula == valor || (e.Nombres + " " + e.Apellidos) == valor))
            .Take(2)
            .ToListAsync();
        if (coincidencias.Count > 1)
            throw new InvalidOperationException("Existen varios estudiantes activos que coinciden con el valor indicado. Indique el código o la matrícula del estudiante.");
        return coincidencias.FirstOrDefault()
            ?? throw new InvalidOperationException("El estudiante indicado no existe, está inactivo o el nombre no coincide exactamente. Selecciónelo desde Estudiantes.");
    }

    private async Task<string> GenerarCodigoMedicamentoAsync()
    {
        // The query has no Activo filter, so codes of inactive medications are passed to the
        // generator as well.
        var existentes = await _context.EnfermeriaMedicamentos.Select(x => x.Codigo).ToListAsync();
        return EntityCodeGenerator.NextSequentialCode("MED-", existentes, 4);
    }

    private async Task<string> GenerarCodigoInventarioAsync()
    {
        var existentes = await _context.EnfermeriaInventario.Select(x => x.Codigo).ToListAsync();
        return EntityCodeGenerator.NextSequentialCode("INS-", existentes, 4);
    }

    private void DemandRead()
    {
        // Reading and writing both need ENFERMERIA_ADMIN. A missing permission throws before any
        // query runs.
        if (!_session.HasPermission("ENFERMERIA_ADMIN"))
            throw new UnauthorizedAccessException("No tiene permiso para consultar Enfermería.");
    }

    private void DemandWrite()
    {
        // Write access requires the read permission first, then whatever the write guard demands.
        DemandRead();
        _writeGuard.DemandWriteAccess();
    }

    /// <summary>
    /// Only queues the audit row, which the caller's next SaveChangesAsync writes; that is why each
    /// write method saves once more after calling this. The record id is formatted with the
    /// invariant culture.
    /// </summary>
    private void AddAudit(string table, string action, object recordId, string detail)
    {
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.UsuarioId,
            Modulo = "Enfermería",
            Accion = action,
            TablaAfectada = table,
            RegistroId = Convert.ToString(recordId, CultureInfo.InvariantCulture),
            ValorNuevo = detail,
            Equipo = Environment.MachineName,
            Fecha = DateTime.Now
        });
    }

    /// <summary>
    /// Accepts the three states in any case, with or without the accent, and returns the canonical
    /// spelling. For example, ATENCION becomes Atención. Anything else throws.
    /// </summary>
    private static string NormalizeAttentionState(string? value)
    {
        var normalized = NursingIntegrityRules.RequireText(value, nameof(value), 30);
        if (string.Equals(normalized, "Atencion", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "Atención", StringComparison.OrdinalIgnoreCase)) return "Atención";
        if (string.Equals(normalized, "Normal", StringComparison.OrdinalIgnoreCase)) return "Normal";
        if (string.Equals(normalized, "Emergencia", StringComparison.OrdinalIgnoreCase)) return "Emergencia";
        throw new ArgumentException("El estado de atención no es válido.", nameof(value));
    }

    /// <summary>
    /// Adds one list entry for a record's free-text allergies when its student has no allergy rows
    /// and the text is not blank or Ninguna. The whole text becomes a single entry with level
    /// Moderada and a code built from the record id, for example ALE-LEG-0007 for id 7.
    /// </summary>
    private static void AgregarAlergiasLegadas(IEnumerable<ExpedienteMedico> expedientes, Dictionary<int, string> alergiasPorEstudiante, List<EnfermeriaAlergiaDto> resultado)
    {
        foreach (var expediente in expedientes)
        {
            if (alergiasPorEstudiante.ContainsKey(expediente.EstudianteId) || string.IsNullOrWhiteSpace(expediente.Alergias) || string.Equals(expediente.Alergias.Trim(), "Ninguna", StringComparison.OrdinalIgnoreCase))
                continue;
            resultado.Add(new EnfermeriaAlergiaDto
            {
                Codigo = "ALE-LEG-" + expediente.ExpedienteMedicoId.ToString("0000", CultureInfo.InvariantCulture),
                Estudiante = NombreEstudiante(expediente.Estudiante),
                Nombre = expediente.Alergias.Trim(),
                Nivel = "Moderada"
            });
        }
    }

    private static EnfermeriaExpedienteDto MapExpediente(ExpedienteMedico expediente, string alergias)
    {
        // The status is Atención when medical conditions are filled in and not Ninguna, otherwise
        // Normal.
        var estado = !string.IsNullOrWhiteSpace(expediente.CondicionesMedicas) && !string.Equals(expediente.CondicionesMedicas, "Ninguna", StringComparison.OrdinalIgnoreCase) ? "Atención" : "Normal";
        // Joins the contact name and phone with a dash and leaves out blank parts, so a record
        // with only a phone shows just the phone.
        var contacto = string.Join(" - ", new[] { expediente.ContactoEmergencia, expediente.TelefonoEmergencia }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return new EnfermeriaExpedienteDto
        {
            Codigo = "MED-" + expediente.ExpedienteMedicoId.ToString("0000", CultureInfo.InvariantCulture),
            Estudiante = NombreEstudiante(expediente.Estudiante),
            TipoSangre = expediente.TipoSangre ?? string.Empty,
            Alergias = alergias,
            CondicionMedica = expediente.CondicionesMedicas ?? string.Empty,
            Medicamentos = expediente.Medicamentos ?? string.Empty,
            ContactoEmergencia = contacto,
            Estado = estado
        };
    }

    /// <summary>
    /// Ids are padded to four digits, so 7 shows as ATE-0007 while 12345 keeps all five digits. A
    /// blank state is shown as Normal.
    /// </summary>
    private static EnfermeriaAtencionDto MapAtencion(ConsultaMedica consulta) => new()
    {
        ConsultaMedicaId = consulta.ConsultaMedicaId,
        Codigo = "ATE-" + consulta.ConsultaMedicaId.ToString("0000", CultureInfo.InvariantCulture),
        Estudiante = NombreEstudiante(consulta.Estudiante),
        Motivo = consulta.Motivo,
        Diagnostico = consulta.Diagnostico ?? string.Empty,
        Fecha = consulta.FechaConsulta,
        Estado = string.IsNullOrWhiteSpace(consulta.Estado) ? "Normal" : consulta.Estado
    };

    /// <summary>
    /// The state is recomputed with today's date rather than read from the row, so an item that
    /// expired after it was saved shows its current state.
    /// </summary>
    private static EnfermeriaMedicamentoDto MapMedicamento(EnfermeriaMedicamento medicamento) => new()
    {
        EnfermeriaMedicamentoId = medicamento.EnfermeriaMedicamentoId,
        Codigo = medicamento.Codigo,
        Nombre = medicamento.Nombre,
        Cantidad = medicamento.Cantidad,
        StockMinimo = medicamento.StockMinimo,
        FechaVencimiento = medicamento.FechaVencimiento,
        Estado = NursingIntegrityRules.CalculateMedicationState(medicamento.Cantidad, medicamento.StockMinimo, medicamento.FechaVencimiento, DateTime.Today)
    };

    /// <summary>
    /// The supply state is recomputed from quantity and minimum stock instead of read from the
    /// stored Estado.
    /// </summary>
    private static EnfermeriaInventarioDto MapInventario(EnfermeriaInventario item) => new()
    {
        EnfermeriaInventarioId = item.EnfermeriaInventarioId,
        Codigo = item.Codigo,
        Articulo = item.Articulo,
        Cantidad = item.Cantidad,
        StockMinimo = item.StockMinimo,
        Estado = NursingIntegrityRules.CalculateInventoryState(item.Cantidad, item.StockMinimo)
    };

    /// <summary>
    /// The display code pads the allergy id to four digits; legacy entries from
    /// AgregarAlergiasLegadas use a different prefix.
    /// </summary>
    private static EnfermeriaAlergiaDto MapAlergia(EnfermeriaAlergia alergia) => new()
    {
        EnfermeriaAlergiaId = alergia.EnfermeriaAlergiaId,
        Codigo = "ALE-" + alergia.EnfermeriaAlergiaId.ToString("0000", CultureInfo.InvariantCulture),
        Estudiante = NombreEstudiante(alergia.Estudiante),
        Nombre = alergia.Nombre,
        Nivel = alergia.Nivel
    };

    /// <summary>
    /// The stored UTC time is converted to the machine's local time for display.
    /// </summary>
    private static EnfermeriaEmergenciaDto MapEmergencia(EnfermeriaEmergencia emergencia) => new()
    {
        EnfermeriaEmergenciaId = emergencia.EnfermeriaEmergenciaId,
        Codigo = "EME-" + emergencia.EnfermeriaEmergenciaId.ToString("0000", CultureInfo.InvariantCulture),
        Estudiante = NombreEstudiante(emergencia.Estudiante),
        Motivo = emergencia.Motivo,
        Contacto = emergencia.Contacto,
        Estado = emergencia.Estado,
        FechaHora = emergencia.FechaHoraUtc.ToLocalTime()
    };

    /// <summary>
    /// Builds three summary rows dated today from lists that are already loaded. Inventory alerts
    /// add medications in Bajo Stock or Vencido to supplies in Bajo Stock. For example, two low
    /// medications, one expired medication and one low supply give 4 alerts and state Revisión,
    /// while zero alerts give Actualizado. Any emergency in state Activa sets the emergency report
    /// to Atención.
    /// </summary>
    private static List<EnfermeriaReporteDto> BuildReports(
        List<ExpedienteMedico> expedientes,
        List<ConsultaMedica> consultas,
        List<EnfermeriaMedicamentoDto> medicamentos,
        List<EnfermeriaInventarioDto> inventario,
        List<EnfermeriaEmergenciaDto> emergencias)
    {
        var hoy = DateTime.Today;
        var alertasInventario = medicamentos.Count(x => x.Estado is "Bajo Stock" or "Vencido") + inventario.Count(x => x.Estado == "Bajo Stock");
        var activasEmergencia = emergencias.Count(x => x.Estado == "Activa");

        return
        [
            new EnfermeriaReporteDto { Codigo = $"REP-MED-{hoy:yyyyMMdd}", Nombre = $"{consultas.Count} atenciones y {expedientes.Count} expedientes médicos registrados", Tipo = "Médico", Fecha = hoy, Estado = "Actualizado" },
            new EnfermeriaReporteDto { Codigo = $"REP-INV-{hoy:yyyyMMdd}", Nombre = $"{medicamentos.Count} medicamentos, {inventario.Count} insumos y {alertasInventario} alertas de inventario", Tipo = "Inventario", Fecha = hoy, Estado = alertasInventario > 0 ? "Revisión" : "Actualizado" },
            new EnfermeriaReporteDto { Codigo = $"REP-EME-{hoy:yyyyMMdd}", Nombre = $"{emergencias.Count} emergencias registradas; {activasEmergencia} activas", Tipo = "Emergencia", Fecha = hoy, Estado = activasEmergencia > 0 ? "Atención" : "Actualizado" }
        ];
    }

    /// <summary>
    /// Returns an empty string when the student is null or was not loaded, so mapped rows never
    /// carry a null student name.
    /// </summary>
    private static string NombreEstudiante(Estudiante? estudiante)
        => estudiante is null ? string.Empty : (estudiante.Nombres + " " + estudiante.Apellidos).Trim();
}
