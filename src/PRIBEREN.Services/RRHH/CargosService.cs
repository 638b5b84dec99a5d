/*
 * Manages job positions (Cargo). Reads are ordered by name, and ObtenerActivosAsync keeps only
 * those marked Activo. Every write goes through DemandWrite, which checks the RRHH_ADMIN
 * permission and then write access. Creation validates the name and salary, trims the text, and
 * rejects a name already used in the same department. Update repeats only the name and salary
 * checks. Deletion refuses while any employee references the position.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services
{
    public class CargoService
    {
        private readonly PriberenDbContext _context;
        private readonly WriteAccessGuard _writeGuard;
        private readonly PermissionService _permissions;

        public CargoService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions)
        {
            _context = context;
            _writeGuard = writeGuard;
            _permissions = permissions;
        }

        public async Task<List<Cargo>> ObtenerTodosAsync()
        {
            return await _context.Cargos
                .AsNoTracking()
                .OrderBy(c => c.Nombre)
                .ToListAsync();
        }

        public async Task<List<Cargo>> ObtenerActivosAsync()
        {
            return await _context.Cargos
                .AsNoTracking()
                .Where(c => c.Activo)
                .OrderBy(c => c.Nombre)
                .ToListAsync();
        }

        /// <summary>
        /// Unlike the list reads, this returns a tracked entity.
        /// </summary>
        public async Task<Cargo?> ObtenerPorIdAsync(int cargoId)
        {
            return await _context.Cargos.FirstOrDefaultAsync(c => c.CargoId == cargoId);
        }

        public async Task<Cargo> CrearAsync(Cargo cargo)
        {
            DemandWrite();

            if (string.IsNullOrWhiteSpace(cargo.Nombre))
                throw new ArgumentException("El nombre del cargo es obligatorio.");

            if (cargo.SalarioBase < 0)
                throw new ArgumentException("El salario base no puede ser negativo.");

            // Trimming happens before the duplicate query, so " Docente " and "Docente" count as
            // the same name.
            cargo.Nombre = cargo.Nombre.Trim();
            cargo.Descripcion = NormalizarOpcional(cargo.Descripcion);

            // Uniqueness is scoped per DepartamentoId. "Docente" can exist in department 1 and
            // department 2, but not twice in department 1.
            var existeNombreEnDepartamento = await _context.Cargos
                .AnyAsync(c => c.DepartamentoId == cargo.DepartamentoId && c.Nombre == cargo.Nombre);

            if (existeNombreEnDepartamento)
                throw new InvalidOperationException("Ya existe un cargo con este nombre.");

            await _context.Cargos.AddAsync(cargo);
            await _context.SaveChangesAsync();
            return cargo;
        }

        public async Task<Cargo> ActualizarAsync(Cargo cargo)
        {
            DemandWrite();

            // Existence is checked before validation, so an unknown id throws
            // InvalidOperationException even when the name is also blank.
            var existente = await _context.Cargos
                .FirstOrDefaultAsync(c => c.CargoId == cargo.CargoId);

            if (existente is null)
                throw new InvalidOperationException("El cargo no existe.");

            if (string.IsNullOrWhiteSpace(cargo.Nombre))
                throw new ArgumentException("El nombre del cargo es obligatorio.");

            if (cargo.SalarioBase < 0)
                throw new ArgumentException("El salario base no puede ser negativo.");

            existente.Nombre = cargo.Nombre.Trim();
            existente.Descripcion = NormalizarOpcional(cargo.Descripcion);
            existente.SalarioBase = cargo.SalarioBase;
            existente.Activo = cargo.Activo;
            // DepartamentoId and Activo are taken from the input as they are.
            existente.DepartamentoId = cargo.DepartamentoId;

            await _context.SaveChangesAsync();
            return existente;
        }

        /// <summary>
        /// Returns false when the id does not exist, and throws while employees still use the
        /// position.
        /// </summary>
        public async Task<bool> EliminarAsync(int cargoId)
        {
            DemandWrite();

            var cargo = await _context.Cargos
                .FirstOrDefaultAsync(c => c.CargoId == cargoId);

            if (cargo is null)
                return false;

            // Only Empleados is checked for references before the removal.
            var usadoPorEmpleado = await _context.Empleados
                .AnyAsync(e => e.CargoId == cargoId);

            if (usadoPorEmpleado)
                throw new InvalidOperationException("No puede eliminar un cargo con empleados asociados.");

            _context.Cargos.Remove(cargo);
            await _context.SaveChangesAsync();
            return true;
        }

        private void DemandWrite()
        {
            _permissions.Demand("RRHH_ADMIN");
            _writeGuard.DemandWriteAccess();
        }

        /// <summary>
        /// null, "" and "   " all become null, while " Turno A " becomes "Turno A". This lets
        /// optional descriptions be stored consistently as null.
        /// </summary>
        private static string? NormalizarOpcional(string? valor)
        {
            valor = valor?.Trim();
            return string.IsNullOrWhiteSpace(valor) ? null : valor;
        }
    }
}
