/*
 * Exposes employee data operations over the EF Core context: filtered and ordered reads with
 * department and position loaded, uniqueness checks, next-code generation, counts, and the active
 * department and position catalogs. Every write (create, update, status change, delete) first
 * passes DemandWrite, which requires the "RRHH_ADMIN" permission and write access, before touching
 * the database. Create and update trim and normalize text fields and derive the Estado text from
 * Activo, so both stay consistent. Only CrearAsync wraps its checks and insert in a serializable
 * transaction. The other writes load a tracked entity and save it directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services
{
    /// <summary>
    /// Servicio de gestión de empleados.
    /// </summary>
    public class EmpleadoService
    {
        /// <summary>
        /// Shared per-service context; reads marked AsNoTracking return detached entities, while
        /// the ById and ByCode lookups return entities the context tracks.
        /// </summary>
        private readonly PriberenDbContext _context;
        private readonly WriteAccessGuard _writeGuard;
        private readonly PermissionService _permissions;

        /// <summary>
        /// All three dependencies are kept as given and used by every write through DemandWrite.
        /// </summary>
        public EmpleadoService(
            PriberenDbContext context,
            WriteAccessGuard writeGuard,
            PermissionService permissions)
        {
            _context = context;
            _writeGuard = writeGuard;
            _permissions = permissions;
        }

        #region Lectura

        public async Task<List<Empleado>> ObtenerTodosAsync()
        {
            return await _context.Empleados
                .AsNoTracking()
                .Include(e => e.Departamento)
                .Include(e => e.Cargo)
                .OrderBy(e => e.Nombres)
                .ThenBy(e => e.Apellidos)
                .ToListAsync();
        }

        public async Task<List<Empleado>> ObtenerActivosAsync()
        {
            return await _context.Empleados
                .AsNoTracking()
                .Include(e => e.Departamento)
                .Include(e => e.Cargo)
                .Where(e => e.Activo)
                .OrderBy(e => e.Nombres)
                .ThenBy(e => e.Apellidos)
                .ToListAsync();
        }

        /// <summary>
        /// The result is tracked by the context, so changes made to it are persisted by a later
        /// SaveChangesAsync on the same context.
        /// </summary>
        public async Task<Empleado?> ObtenerPorIdAsync(int empleadoId)
        {
            return await _context.Empleados
                .Include(e => e.Departamento)
                .Include(e => e.Cargo)
                .FirstOrDefaultAsync(e => e.EmpleadoId == empleadoId);
        }

        /// <summary>
        /// A blank or whitespace-only code yields null without querying; otherwise the code is
        /// trimmed before an exact match.
        /// </summary>
        public async Task<Empleado?> ObtenerPorCodigoAsync(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
                return null;

            codigo = codigo.Trim();

            return await _context.Empleados
                .Include(e => e.Departamento)
                .Include(e => e.Cargo)
                .FirstOrDefaultAsync(e => e.CodigoEmpleado == codigo);
        }

        /// <summary>
        /// A blank filter falls back to the full ordered list; otherwise it does a substring match
        /// across code, names, optional contact fields and the related department and position
        /// names.
        /// </summary>
        public async Task<List<Empleado>> BuscarAsync(string? filtro)
        {
            if (string.IsNullOrWhiteSpace(filtro))
                return await ObtenerTodosAsync();

            // Escapar comodines de LIKE en SQL para evitar ambigüedad y búsquedas inesperadas.
            string patron = "%" + EscaparPatronLike(filtro.Trim()) + "%";

            // Optional columns and navigations are checked for null before LIKE, so rows missing
            // them can still match on other fields.
            return await _context.Empleados
                .AsNoTracking()
                .Include(e => e.Departamento)
                .Include(e => e.Cargo)
                .Where(e =>
                    EF.Functions.Like(e.CodigoEmpleado, patron, "\\") ||
                    EF.Functions.Like(e.Nombres, patron, "\\") ||
                    EF.Functions.Like(e.Apellidos, patron, "\\") ||
                    (e.Cedula != null && EF.Functions.Like(e.Cedula, patron, "\\")) ||
                    (e.Telefono != null && EF.Functions.Like(e.Telefono, patron, "\\")) ||
                    (e.Correo != null && EF.Functions.Like(e.Correo, patron, "\\")) ||
                    (e.Departamento != null && EF.Functions.Like(e.Departamento.Nombre, patron, "\\")) ||
                    (e.Cargo != null && EF.Functions.Like(e.Cargo.Nombre, patron, "\\")))
                .OrderBy(e => e.Nombres)
                .ThenBy(e => e.Apellidos)
                .ToListAsync();
        }

        /// <summary>
        /// Escapa los metacaracteres de LIKE (`\`, `%`, `_`, `[`) usando `\` como escape character.
        /// </summary>
        private static string EscaparPatronLike(string value)
            => value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal)
            .Replace("[", "\\[", StringComparison.Ordinal);

        /// <summary>
        /// Answers whether another employee already uses the trimmed code; empleadoIdExcluir lets
        /// an update ignore its own row, and the default 0 excludes no row unless one has id 0. A
        /// blank code returns false.
        /// </summary>
        public async Task<bool> ExisteCodigoAsync(string codigo, int empleadoIdExcluir = 0)
        {
            if (string.IsNullOrWhiteSpace(codigo))
                return false;

            codigo = codigo.Trim();

            return await _context.Empleados.AnyAsync(e =>
                e.CodigoEmpleado == codigo &&
                e.EmpleadoId != empleadoIdExcluir);
        }

        /// <summary>
        /// Same rule as ExisteCodigoAsync but on Cedula; a blank cedula is never reported as taken.
        /// </summary>
        public async Task<bool> ExisteCedulaAsync(string cedula, int empleadoIdExcluir = 0)
        {
            if (string.IsNullOrWhiteSpace(cedula))
                return false;

            cedula = cedula.Trim();

            return await _context.Empleados.AnyAsync(e =>
                e.Cedula == cedula &&
                e.EmpleadoId != empleadoIdExcluir);
        }

        /// <summary>
        /// Loads every existing code into memory and hands the full list to EntityCodeGenerator
        /// with prefix "EMP-" and width 4 to compute the next one.
        /// </summary>
        public async Task<string> ObtenerSiguienteCodigoAsync()
        {
            var codigos = await _context.Empleados
                .AsNoTracking()
                .Select(e => e.CodigoEmpleado)
                .ToListAsync();

            return EntityCodeGenerator.NextSequentialCode("EMP-", codigos, 4);
        }

        #endregion

        #region Escritura

        /// <summary>
        /// Creates the employee, assigning a generated code when the supplied one is not in the
        /// "EMP-" sequential form, then validates, checks duplicates, normalizes and inserts.
        /// </summary>
        public async Task<Empleado> CrearAsync(Empleado empleado)
        {
            DemandWrite();

            // Code generation, both duplicate checks and the insert share one serializable
            // transaction, so they commit or roll back together.
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);

            try
            {
                if (!EntityCodeGenerator.IsSequentialCode("EMP-", empleado.CodigoEmpleado))
                    empleado.CodigoEmpleado = await ObtenerSiguienteCodigoAsync();

                ValidarEmpleado(empleado);

                // A duplicate code or cedula throws InvalidOperationException, which the catch
                // turns into a rollback before rethrowing.
                if (await ExisteCodigoAsync(empleado.Codigo))
                    throw new InvalidOperationException("Ya existe un empleado con este código.");

                if (!string.IsNullOrWhiteSpace(empleado.Cedula) &&
                    await ExisteCedulaAsync(empleado.Cedula))
                    throw new InvalidOperationException("Ya existe un empleado con esta cédula.");

                empleado.CodigoEmpleado = empleado.Codigo.Trim();
                empleado.Nombres = empleado.Nombres.Trim();
                empleado.Apellidos = empleado.Apellidos.Trim();
                // Optional fields become null when blank, e.g. "  " becomes null and " 809 "
                // becomes "809".
                empleado.Cedula = NormalizarOpcional(empleado.Cedula);
                empleado.Telefono = NormalizarOpcional(empleado.Telefono);
                empleado.Correo = NormalizarOpcional(empleado.Correo);
                // Estado is always recomputed from Activo, so a caller-supplied Estado is
                // overwritten.
                empleado.Estado = empleado.Activo ? "Activo" : "Inactivo";

                // Only a missing entry date is filled, using local time; a supplied date is kept.
                if (empleado.FechaIngreso == null)
                    empleado.FechaIngreso = DateTime.Now;

                await _context.Empleados.AddAsync(empleado);
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                return empleado;
            }
            catch
            {
                // Any failure, including validation or a save error, rolls back and rethrows the
                // original exception.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Validates the incoming data, loads the tracked row and copies the editable fields onto
        /// it; no explicit transaction is used here.
        /// </summary>
        public async Task<Empleado> ActualizarAsync(Empleado empleado)
        {
            DemandWrite();
            ValidarEmpleado(empleado);

            Empleado? existente = await _context.Empleados
                .FirstOrDefaultAsync(e => e.EmpleadoId == empleado.EmpleadoId);

            // A missing employee throws here, unlike CambiarEstadoAsync and EliminarAsync, which
            // return false.
            if (existente == null)
                throw new InvalidOperationException("El empleado no existe.");

            if (await ExisteCodigoAsync(empleado.Codigo, empleado.EmpleadoId))
                throw new InvalidOperationException("Ya existe otro empleado con este código.");

            if (!string.IsNullOrWhiteSpace(empleado.Cedula) &&
                await ExisteCedulaAsync(empleado.Cedula, empleado.EmpleadoId))
                throw new InvalidOperationException("Ya existe otro empleado con esta cédula.");

            existente.CodigoEmpleado = empleado.Codigo.Trim();
            existente.Nombres = empleado.Nombres.Trim();
            existente.Apellidos = empleado.Apellidos.Trim();
            existente.Cedula = NormalizarOpcional(empleado.Cedula);
            existente.Telefono = NormalizarOpcional(empleado.Telefono);
            existente.Correo = NormalizarOpcional(empleado.Correo);
            // Copied as given, so a null date stays null; only creation substitutes the current
            // time.
            existente.FechaIngreso = empleado.FechaIngreso;
            existente.SalarioBase = empleado.SalarioBase;
            existente.Activo = empleado.Activo;
            existente.Estado = empleado.Activo ? "Activo" : "Inactivo";
            existente.DepartamentoId = empleado.DepartamentoId;
            existente.CargoId = empleado.CargoId;

            await _context.SaveChangesAsync();
            return existente;
        }

        /// <summary>
        /// Returns false when the id is not found; otherwise updates Activo and the matching Estado
        /// text together.
        /// </summary>
        public async Task<bool> CambiarEstadoAsync(int empleadoId, bool activo)
        {
            DemandWrite();

            Empleado? empleado = await _context.Empleados
                .FirstOrDefaultAsync(e => e.EmpleadoId == empleadoId);

            if (empleado == null)
                return false;

            empleado.Activo = activo;
            empleado.Estado = activo ? "Activo" : "Inactivo";

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Returns false for an unknown id; otherwise removes the row and saves immediately.
        /// </summary>
        public async Task<bool> EliminarAsync(int empleadoId)
        {
            DemandWrite();

            Empleado? empleado = await _context.Empleados
                .FirstOrDefaultAsync(e => e.EmpleadoId == empleadoId);

            if (empleado == null)
                return false;

            _context.Empleados.Remove(empleado);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Runs first in every write, so a failed permission or write-access check throws before
        /// any data is read or changed.
        /// </summary>
        private void DemandWrite()
        {
            _permissions.Demand("RRHH_ADMIN");
            _writeGuard.DemandWriteAccess();
        }

        #endregion

        #region Estadísticas

        public async Task<int> ContarEmpleadosAsync()
            => await _context.Empleados.CountAsync();

        public async Task<int> ContarActivosAsync()
            => await _context.Empleados.CountAsync(e => e.Activo);

        /// <summary>
        /// Only active employees count toward the salary total.
        /// </summary>
        public async Task<decimal> ObtenerTotalSalariosAsync()
            => await _context.Empleados
                .Where(e => e.Activo)
                .SumAsync(e => e.SalarioBase);

        #endregion

        #region Catálogos

        /// <summary>
        /// Only active departments are returned, sorted by name, as the choices for an employee.
        /// </summary>
        public async Task<List<Departamento>> ObtenerDepartamentosAsync()
        {
            return await _context.Departamentos
                .AsNoTracking()
                .Where(d => d.Activo)
                .OrderBy(d => d.Nombre)
                .ToListAsync();
        }

        public async Task<List<Cargo>> ObtenerCargosAsync()
        {
            return await _context.Cargos
                .AsNoTracking()
                .Where(c => c.Activo)
                .OrderBy(c => c.Nombre)
                .ToListAsync();
        }

        #endregion

        #region Validaciones

        /// <summary>
        /// Rejects a null employee, a blank Codigo, Nombres or Apellidos, a department or position
        /// id that is zero or negative, and a negative base salary. Because it runs before the
        /// trims in create and update, those Trim calls never see null names.
        /// </summary>
        private static void ValidarEmpleado(Empleado empleado)
        {
            ArgumentNullException.ThrowIfNull(empleado);

            if (string.IsNullOrWhiteSpace(empleado.Codigo))
                throw new ArgumentException("El código del empleado es obligatorio.");

            if (string.IsNullOrWhiteSpace(empleado.Nombres))
                throw new ArgumentException("Los nombres del empleado son obligatorios.");

            if (string.IsNullOrWhiteSpace(empleado.Apellidos))
                throw new ArgumentException("Los apellidos del empleado son obligatorios.");

            if (empleado.DepartamentoId is <= 0)
                throw new ArgumentException("Debe seleccionar un departamento válido.");

            if (empleado.CargoId is <= 0)
                throw new ArgumentException("Debe seleccionar un cargo válido.");

            if (empleado.SalarioBase < 0)
                throw new ArgumentException("El salario base no puede ser negativo.");
        }

        /// <summary>
        /// Trims first and then maps an empty result to null, so blank and missing inputs are
        /// stored the same way.
        /// </summary>
        private static string? NormalizarOpcional(string? valor)
        {
            valor = valor?.Trim();
            return string.IsNullOrWhiteSpace(valor) ? null : valor;
        }

        #endregion
    }
}
