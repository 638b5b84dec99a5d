/*
 * Create, read, update and delete for employment contracts. Reads include the related Empleado and
 * return the newest start date first. The list reads are untracked, while ObtenerPorIdAsync
 * returns a tracked entity. Each write first calls DemandWrite, which checks the RRHH_ADMIN
 * permission and then write access. Create and update then run ValidarContrato before touching the
 * database.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services
{
    public class ContratoService
    {
        private readonly PriberenDbContext _context;
        private readonly WriteAccessGuard _writeGuard;
        private readonly PermissionService _permissions;

        public ContratoService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions)
        {
            _context = context;
            _writeGuard = writeGuard;
            _permissions = permissions;
        }

        public async Task<List<Contrato>> ObtenerTodosAsync()
        {
            return await _context.Contratos
                .AsNoTracking()
                .Include(c => c.Empleado)
                .OrderByDescending(c => c.FechaInicio)
                .ToListAsync();
        }

        public async Task<List<Contrato>> ObtenerPorEmpleadoAsync(int empleadoId)
        {
            return await _context.Contratos
                .AsNoTracking()
                .Include(c => c.Empleado)
                .Where(c => c.EmpleadoId == empleadoId)
                .OrderByDescending(c => c.FechaInicio)
                .ToListAsync();
        }

        /// <summary>
        /// Tracked, so edits to the returned entity are saved by any later SaveChanges on the same
        /// context.
        /// </summary>
        public async Task<Contrato?> ObtenerPorIdAsync(int contratoId)
        {
            return await _context.Contratos
                .Include(c => c.Empleado)
                .FirstOrDefaultAsync(c => c.ContratoId == contratoId);
        }

        public async Task<Contrato> CrearAsync(Contrato contrato)
        {
            DemandWrite();
            ValidarContrato(contrato);

            // Values are stored exactly as given; only ActualizarAsync trims the text fields.
            await _context.Contratos.AddAsync(contrato);
            await _context.SaveChangesAsync();
            return contrato;
        }

        public async Task<Contrato> ActualizarAsync(Contrato contrato)
        {
            DemandWrite();
            ValidarContrato(contrato);

            // The tracked row is loaded and its fields copied one by one. An unknown id throws
            // instead of inserting a new contract.
            var existente = await _context.Contratos
                .FirstOrDefaultAsync(c => c.ContratoId == contrato.ContratoId);

            if (existente is null)
                throw new InvalidOperationException("El contrato no existe.");

            existente.EmpleadoId = contrato.EmpleadoId;
            // Text fields are trimmed on update, so " Fijo " is stored as "Fijo".
            existente.TipoContrato = contrato.TipoContrato.Trim();
            existente.FechaInicio = contrato.FechaInicio;
            existente.FechaFin = contrato.FechaFin;
            existente.Salario = contrato.Salario;
            existente.Estado = contrato.Estado.Trim();
            existente.Observacion = contrato.Observacion.Trim();

            await _context.SaveChangesAsync();
            return existente;
        }

        /// <summary>
        /// Returns false when the id does not exist, and true after the row is removed.
        /// </summary>
        public async Task<bool> EliminarAsync(int contratoId)
        {
            DemandWrite();

            var contrato = await _context.Contratos
                .FirstOrDefaultAsync(c => c.ContratoId == contratoId);

            if (contrato is null)
                return false;

            _context.Contratos.Remove(contrato);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// The permission check runs first, then the read-only check, both before any query.
        /// </summary>
        private void DemandWrite()
        {
            _permissions.Demand("RRHH_ADMIN");
            _writeGuard.DemandWriteAccess();
        }

        /// <summary>
        /// Rules: EmpleadoId must be positive, TipoContrato must not be blank, and FechaInicio must
        /// not be default(DateTime). FechaFin may be null for an open-ended contract; otherwise it
        /// must not fall before the start, so an end on the same day passes. A salary of zero is
        /// accepted, but -1 is rejected.
        /// </summary>
        private static void ValidarContrato(Contrato contrato)
        {
            if (contrato.EmpleadoId <= 0)
                throw new ArgumentException("Debe seleccionar un empleado.");

            if (string.IsNullOrWhiteSpace(contrato.TipoContrato))
                throw new ArgumentException("El tipo de contrato es obligatorio.");

            if (contrato.FechaInicio == default)
                throw new ArgumentException("La fecha de inicio es obligatoria.");

            if (contrato.FechaFin.HasValue && contrato.FechaFin.Value < contrato.FechaInicio)
                throw new ArgumentException("La fecha final no puede ser menor que la fecha inicial.");

            if (contrato.Salario < 0)
                throw new ArgumentException("El salario no puede ser negativo.");
        }
    }
}
