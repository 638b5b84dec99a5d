/*
 * Reads and writes student records through the EF Core context. The read methods project students
 * and student-tutor links into display DTOs without change tracking. ObtenerSiguienteCodigoAsync
 * proposes the next EST- code from the codes already stored. GuardarAsync and DesactivarAsync
 * first call DemandWrite, which checks the ESTUDIANTES_ADMIN permission and write access, and only
 * then load and change the tracked entity. GuardarAsync runs inside a serializable transaction, so
 * its code check and insert see a consistent table.
 */
using System.Globalization;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services
{
    /// <summary>
    /// Acceso y escritura del expediente del estudiante. Las escrituras exigen el
    /// permiso ESTUDIANTES_ADMIN y acceso de escritura.
    /// </summary>
    public class EstudianteService
    {
        private readonly PriberenDbContext _context;
        private readonly WriteAccessGuard _writeGuard;
        private readonly PermissionService _permissions;

        public EstudianteService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions)
        {
            _context = context;
            _writeGuard = writeGuard;
            _permissions = permissions;
        }

        /// <summary>
        /// Proyección única de la tabla estudiantes con su código, curso más reciente
        /// y tutor principal.
        /// </summary>
        public async Task<List<EstudianteDto>> ObtenerTodosAsync()
        {
            // Curso comes from the newest enrollment by FechaInscripcion, as the grade and section
            // names joined by a space. Tutor prefers a link marked EsPrincipal. A student with no
            // enrollment or no tutor gets an empty string in that field.
            return await _context.Estudiantes
                .AsNoTracking()
                .Include(e => e.EstudianteTutores)
                    .ThenInclude(et => et.Tutor)
                .Include(e => e.Inscripciones)
                    .ThenInclude(i => i.Grado)
                .Include(e => e.Inscripciones)
                    .ThenInclude(i => i.Seccion)
                .OrderBy(e => e.Nombres)
                .ThenBy(e => e.Apellidos)
                .Select(e => new EstudianteDto
                {
                    EstudianteId = e.EstudianteId,
                    Codigo = e.CodigoEstudiante,
                    Nombres = e.Nombres,
                    Apellidos = e.Apellidos,
                    Sexo = e.Sexo ?? string.Empty,
                    Curso = e.Inscripciones
                        .OrderByDescending(i => i.FechaInscripcion)
                        .Select(i => (i.Grado != null ? i.Grado.Nombre : string.Empty) + " " + (i.Seccion != null ? i.Seccion.Nombre : string.Empty))
                        .FirstOrDefault() ?? string.Empty,
                    Tutor = e.EstudianteTutores
                        .OrderByDescending(et => et.EsPrincipal)
                        .Select(et => et.Tutor != null ? et.Tutor.Nombres + " " + et.Tutor.Apellidos : string.Empty)
                        .FirstOrDefault() ?? string.Empty,
                    Telefono = e.Telefono ?? string.Empty,
                    Direccion = e.Direccion ?? string.Empty,
                    Estado = e.Estado
                })
                .ToListAsync();
        }

        public async Task<List<TutorEstudianteDto>> ObtenerTutoresAsync()
        {
            // The TUT- code is built from TutorId padded to four digits, not from a stored code. A
            // tutor linked to several students therefore appears once per link, with the same code
            // each time.
            return await _context.EstudianteTutores
                .AsNoTracking()
                .Include(et => et.Estudiante)
                .Include(et => et.Tutor)
                .OrderBy(et => et.Estudiante.Nombres)
                .Select(et => new TutorEstudianteDto
                {
                    Codigo = "TUT-" + et.TutorId.ToString("0000", CultureInfo.InvariantCulture),
                    Estudiante = et.Estudiante != null ? et.Estudiante.Nombres + " " + et.Estudiante.Apellidos : string.Empty,
                    Tutor = et.Tutor != null ? et.Tutor.Nombres + " " + et.Tutor.Apellidos : string.Empty,
                    Telefono = et.Tutor != null ? et.Tutor.Telefono ?? string.Empty : string.Empty,
                    Estado = et.Tutor != null && et.Tutor.Activo ? "Activo" : "Inactivo"
                })
                .ToListAsync();
        }

        /// <summary>
        /// Próximo código sugerido para un alta nueva, calculado de forma
        /// determinista desde los códigos ya presentes (EST-0001, EST-0002...).
        /// </summary>
        public async Task<string> ObtenerSiguienteCodigoAsync()
        {
            // Loads the codes of all students, active or retired, so numbers that retired students
            // hold stay reserved.
            var codigos = await _context.Estudiantes
                .AsNoTracking()
                .Select(e => e.CodigoEstudiante)
                .ToListAsync();

            return EntityCodeGenerator.NextSequentialCode("EST-", codigos);
        }

        public async Task GuardarAsync(EstudianteDto dto)
        {
            DemandWrite();
            // Serializable isolation keeps the availability check and the insert below consistent
            // against concurrent saves. Any exception rolls the transaction back and is rethrown.
            await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            try
            {
                var codigoValido = EntityCodeGenerator.IsSequentialCode("EST-", dto.Codigo);
                // An id of zero or less, or an id that is not found, is handled as a new student.
                Estudiante? estudiante = dto.EstudianteId > 0
                    ? await _context.Estudiantes.FirstOrDefaultAsync(e => e.EstudianteId == dto.EstudianteId)
                    : null;

                if (estudiante is null)
                {
                    // For a new student, the requested code is kept only when it has the EST-
                    // format and no row uses it yet. Otherwise the student gets the lowest free
                    // number; for example, an already taken EST-0002 is replaced by the next
                    // unused code.
                    var codigoSolicitado = codigoValido ? dto.Codigo.Trim() : string.Empty;
                    var codigoOcupado = codigoValido && await _context.Estudiantes.AnyAsync(e => e.CodigoEstudiante == codigoSolicitado);
                    var nuevoCodigo = codigoValido && !codigoOcupado ? codigoSolicitado : await ObtenerSiguienteCodigoAsync();

                    estudiante = new Estudiante
                    {
                        CodigoEstudiante = nuevoCodigo,
                        FechaIngreso = DateTime.Today,
                        FechaCreacion = DateTime.Now,
                        Activo = true
                    };

                    await _context.Estudiantes.AddAsync(estudiante);
                }

                // Si por alguna razón llegó vacío, garantiza código único antes de persistir.
                if (string.IsNullOrWhiteSpace(estudiante.CodigoEstudiante))
                {
                    estudiante.CodigoEstudiante = await ObtenerSiguienteCodigoAsync();
                }

                // Si no hay matrícula, se usa el código del estudiante.
                estudiante.Matricula = string.IsNullOrWhiteSpace(estudiante.Matricula) ? estudiante.CodigoEstudiante : estudiante.Matricula;
                // These fields are copied for both new and existing students. For an existing row,
                // the code in the DTO is ignored and the stored code stays.
                estudiante.Nombres = dto.Nombres;
                estudiante.Apellidos = dto.Apellidos;
                estudiante.Sexo = dto.Sexo;
                estudiante.Telefono = dto.Telefono;
                estudiante.Direccion = dto.Direccion;
                estudiante.Estado = dto.Estado;
                // Activo is derived from Estado: only the exact value Retirado deactivates, so any
                // other value, even an empty one, marks the student active.
                estudiante.Activo = dto.Estado != "Retirado";

                // Saving comes before the commit; if either step throws, the catch block undoes
                // the transaction.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        public async Task DesactivarAsync(int estudianteId)
        {
            DemandWrite();
            var estudiante = await _context.Estudiantes.FirstOrDefaultAsync(e => e.EstudianteId == estudianteId);
            // An unknown id returns without doing anything. The row is never deleted, only set to
            // Retirado and inactive, the same pair GuardarAsync derives from that state.
            if (estudiante is null) return;
            estudiante.Estado = "Retirado";
            estudiante.Activo = false;
            await _context.SaveChangesAsync();
        }

        private void DemandWrite()
        {
            // Both checks run before the calling methods touch the database.
            _permissions.Demand("ESTUDIANTES_ADMIN");
            _writeGuard.DemandWriteAccess();
        }
    }
}
