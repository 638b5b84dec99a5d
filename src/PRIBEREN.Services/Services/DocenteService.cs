/*
 * Lists, numbers, saves and deactivates teachers, and hands them to callers as DocenteDto objects
 * instead of entities. Each teacher carries its code in two columns, CodigoDocente and Codigo, and
 * reads take CodigoDocente unless it is empty, falling back to Codigo. GuardarAsync either updates
 * the row with the given id or creates a new one. For a new row it keeps the caller's code only
 * when the generator accepts it and no row uses it; otherwise it asks ObtenerSiguienteCodigoAsync
 * for the next "DOC-" code. Writes are gated by DemandWrite with "DOCENTES_ADMIN", and
 * deactivation changes the status rather than deleting the row.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Security;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Services
{
    public class DocenteService
    {
        private readonly PriberenDbContext _context;
        private readonly WriteAccessGuard _writeGuard;
        private readonly PermissionService _permissions;

        public DocenteService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions)
        {
            _context = context;
            _writeGuard = writeGuard;
            _permissions = permissions;
        }

        /// <summary>
        /// Nullable text columns become empty strings in the DTO, and Especialidad is exposed as
        /// Materia. Results are ordered by first names, then last names.
        /// </summary>
        public async Task<List<DocenteDto>> ObtenerTodosAsync()
            => await _context.Docentes.AsNoTracking().OrderBy(d => d.Nombres).ThenBy(d => d.Apellidos).Select(d => new DocenteDto
            {
                DocenteId = d.DocenteId, Codigo = d.CodigoDocente != string.Empty ? d.CodigoDocente : d.Codigo, Nombres = d.Nombres, Apellidos = d.Apellidos,
                Cedula = d.Cedula ?? string.Empty, Telefono = d.Telefono ?? string.Empty, Correo = d.Correo ?? string.Empty, Materia = d.Especialidad,
                Direccion = d.Direccion ?? string.Empty, TituloAcademico = d.TituloAcademico ?? string.Empty, Estado = d.Estado
            }).ToListAsync();

        public async Task<string> ObtenerSiguienteCodigoAsync()
        {
            // Gathers the effective code of every teacher, active or not, so the codes of
            // deactivated teachers are still passed to the generator.
            var codigos = await _context.Docentes.AsNoTracking().Select(d => d.CodigoDocente != string.Empty ? d.CodigoDocente : d.Codigo).ToListAsync();
            return EntityCodeGenerator.NextSequentialCode("DOC-", codigos, 4);
        }

        public async Task GuardarAsync(DocenteDto dto)
        {
            DemandWrite();
            // Serializable isolation keeps the reads that decide the code and the insert inside
            // one transaction, isolated from concurrent inserts until commit.
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var codigoValido = EntityCodeGenerator.IsSequentialCode("DOC-", dto.Codigo);
                // An id of zero or less, or an id with no matching row, both lead to a new teacher
                // being created.
                var docente = dto.DocenteId > 0
                    ? await _context.Docentes.FirstOrDefaultAsync(d => d.DocenteId == dto.DocenteId)
                    : null;
                if (docente == null)
                {
                    // The requested code is checked against both code columns and used only when
                    // it is well formed and free; otherwise a fresh code is generated. An invalid
                    // code skips this query entirely.
                    var codigoOcupado = codigoValido && await _context.Docentes.AnyAsync(d => d.CodigoDocente == dto.Codigo || d.Codigo == dto.Codigo);
                    var codigo = codigoValido && !codigoOcupado ? dto.Codigo.Trim() : await ObtenerSiguienteCodigoAsync();
                    docente = new Docente { CodigoDocente = codigo, Codigo = codigo, FechaIngreso = DateTime.Today, FechaCreacion = DateTime.Now, Activo = true };
                    await _context.Docentes.AddAsync(docente);
                }
                // Existing rows keep their code whatever the DTO says. These two lines only fill a
                // blank CodigoDocente with a new code, and a blank Codigo with CodigoDocente.
                if (string.IsNullOrWhiteSpace(docente.CodigoDocente)) docente.CodigoDocente = await ObtenerSiguienteCodigoAsync();
                docente.Codigo = string.IsNullOrWhiteSpace(docente.Codigo) ? docente.CodigoDocente : docente.Codigo;
                docente.Nombres = dto.Nombres; docente.Apellidos = dto.Apellidos; docente.Cedula = NullIfEmpty(dto.Cedula);
                docente.Telefono = NullIfEmpty(dto.Telefono); docente.Correo = NullIfEmpty(dto.Correo); docente.Direccion = NullIfEmpty(dto.Direccion);
                docente.TituloAcademico = NullIfEmpty(dto.TituloAcademico); docente.Especialidad = dto.Materia; docente.Estado = dto.Estado;
                // Activo mirrors Estado and is true only for the exact text "Activo". Any other
                // status, such as "Inactivo", clears it.
                docente.Activo = dto.Estado == "Activo";
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch { await transaction.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Sets Estado to "Inactivo" and Activo to false together so the two fields agree. An
        /// unknown id does nothing and saves nothing.
        /// </summary>
        public async Task DesactivarAsync(int docenteId)
        {
            DemandWrite();
            var docente = await _context.Docentes.FirstOrDefaultAsync(d => d.DocenteId == docenteId);
            if (docente == null) return;
            docente.Estado = "Inactivo"; docente.Activo = false;
            await _context.SaveChangesAsync();
        }

        private void DemandWrite()
        {
            _permissions.Demand("DOCENTES_ADMIN");
            _writeGuard.DemandWriteAccess();
        }

        /// <summary>
        /// Blank input becomes null and anything else is trimmed, so "  555  " is stored as "555".
        /// </summary>
        private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Its string defaults are empty, which NullIfEmpty turns into null when saving.
    /// </summary>
    public class DocenteDto
    {
        public int DocenteId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombres { get; set; } = string.Empty;
        public string Apellidos { get; set; } = string.Empty;
        public string Cedula { get; set; } = string.Empty;
        public string Telefono { get; set; } = string.Empty;
        public string Correo { get; set; } = string.Empty;
        public string Materia { get; set; } = string.Empty;
        public string Direccion { get; set; } = string.Empty;
        public string TituloAcademico { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Activo", so a DTO saved without setting Estado produces an active teacher.
        /// </summary>
        public string Estado { get; set; } = "Activo";
    }
}
