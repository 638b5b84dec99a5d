/*
 * Provides the read, create, update and delete operations for departments on a PriberenDbContext.
 * Every method that changes data first calls DemandWrite, which asks the permission service for
 * "RRHH_ADMIN" and then the write guard, before it touches the database. Names and descriptions
 * are trimmed on the way in, and blank descriptions are stored as null. A department is removed
 * only when no employee points at it, and each change is saved with its own SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Security;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Services
{
    public class DepartamentoService
    {
        private readonly PriberenDbContext _context;
        private readonly WriteAccessGuard _writeGuard;
        private readonly PermissionService _permissions;

        public DepartamentoService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions)
        {
            _context = context;
            _writeGuard = writeGuard;
            _permissions = permissions;
        }

        /// <summary>
        /// Returns every department, active or not, sorted by name. AsNoTracking keeps the results
        /// detached, so editing them does not change what the context would save.
        /// </summary>
        public async Task<List<Departamento>> ObtenerTodosAsync()
        {
            return await _context.Departamentos
                .AsNoTracking()
                .OrderBy(d => d.Nombre)
                .ToListAsync();
        }

        public async Task<List<Departamento>> ObtenerActivosAsync()
        {
            return await _context.Departamentos
                .AsNoTracking()
                .Where(d => d.Activo)
                .OrderBy(d => d.Nombre)
                .ToListAsync();
        }

        /// <summary>
        /// Unlike the list queries, this one is tracked, so the returned entity stays attached to
        /// the context. Null means no row has that id.
        /// </summary>
        public async Task<Departamento?> ObtenerPorIdAsync(int departamentoId)
        {
            return await _context.Departamentos
                .FirstOrDefaultAsync(d => d.DepartamentoId == departamentoId);
        }

        public async Task<Departamento> CrearAsync(Departamento departamento)
        {
            DemandWrite();

            // Validaciones
            if (string.IsNullOrWhiteSpace(departamento.Nombre))
                throw new ArgumentException("El nombre del departamento es obligatorio.");

            // Trimming happens before the duplicate check, so " Ventas " is compared as "Ventas"
            // and collides with an existing "Ventas".
            departamento.Nombre = departamento.Nombre.Trim();
            departamento.Descripcion = NormalizarOpcional(departamento.Descripcion);

            // Verificar duplicados
            var existente = await _context.Departamentos
                .AnyAsync(d => d.Nombre == departamento.Nombre);

            if (existente)
                throw new InvalidOperationException("Ya existe un departamento con este nombre.");

            // The caller's own object is added and returned, so it carries whatever the save
            // writes back to it.
            await _context.Departamentos.AddAsync(departamento);
            await _context.SaveChangesAsync();

            return departamento;
        }

        public async Task<Departamento> ActualizarAsync(Departamento departamento)
        {
            DemandWrite();

            // The row is looked up before the name is validated, so an unknown id reports a
            // missing department even when the name is also blank.
            var existente = await _context.Departamentos
                .FirstOrDefaultAsync(d => d.DepartamentoId == departamento.DepartamentoId);

            if (existente == null)
                throw new InvalidOperationException("El departamento no existe.");

            // Validaciones
            if (string.IsNullOrWhiteSpace(departamento.Nombre))
                throw new ArgumentException("El nombre del departamento es obligatorio.");

            // Only name, description and active flag are copied onto the tracked row. Any other
            // values on the incoming object are ignored.
            existente.Nombre = departamento.Nombre.Trim();
            existente.Descripcion = NormalizarOpcional(departamento.Descripcion);
            existente.Activo = departamento.Activo;

            await _context.SaveChangesAsync();

            return existente;
        }

        public async Task<bool> EliminarAsync(int departamentoId)
        {
            DemandWrite();

            var departamento = await _context.Departamentos
                .FirstOrDefaultAsync(d => d.DepartamentoId == departamentoId);

            // A missing department is reported with false rather than an exception. Callers only
            // get an exception here when employees still reference the department.
            if (departamento == null)
                return false;

            // Verificar si tiene empleados asociados
            var tieneEmpleados = await _context.Empleados
                .AnyAsync(e => e.DepartamentoId == departamentoId);

            if (tieneEmpleados)
                throw new InvalidOperationException("No puede eliminar un departamento con empleados asociados.");

            _context.Departamentos.Remove(departamento);
            await _context.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// The permission check runs before the write guard, and both run ahead of any query in the
        /// writing methods.
        /// </summary>
        private void DemandWrite()
        {
            _permissions.Demand("RRHH_ADMIN");
            _writeGuard.DemandWriteAccess();
        }

        /// <summary>
        /// Turns null, empty or all-space text into null and otherwise returns the trimmed value: "
        /// Norte  " becomes "Norte", and "   " becomes null.
        /// </summary>
        private static string? NormalizarOpcional(string? valor)
        {
            valor = valor?.Trim();
            return string.IsNullOrWhiteSpace(valor) ? null : valor;
        }
    }
}
