/*
 * Reads and saves Tutor records together with their EstudianteTutor links to students. The listing
 * projects each tutor straight into a TutorDto and folds its student links into one display name
 * and two flags. Saving demands the admin permission and write access, upserts the tutor and saves
 * it. It then creates or updates one student link from the DTO's free-text student field in a
 * second save.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;
public class TutorService
{
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    private readonly PermissionService _permissions;
    public TutorService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions) { _context = context; _writeGuard = writeGuard; _permissions = permissions; }
    public async Task<List<TutorDto>> ObtenerTodosAsync()
    {
        return await _context.Tutores
            .AsNoTracking()
            .Include(t => t.EstudianteTutores)
                .ThenInclude(et => et.Estudiante)
            .OrderBy(t => t.Nombres)
            .ThenBy(t => t.Apellidos)
            .Select(t => new TutorDto
            {
                TutorId = t.TutorId,
                Nombres = t.Nombres,
                Apellidos = t.Apellidos,
                Cedula = t.Cedula ?? string.Empty,
                Telefono = t.Telefono ?? string.Empty,
                Correo = t.Correo ?? string.Empty,
                TipoTutor = t.TipoTutor,
                EstudianteVinculado = t.EstudianteTutores
                    .Select(et => et.Estudiante != null
                        ? et.Estudiante.Nombres + " " + et.Estudiante.Apellidos
                        : string.Empty)
                    .FirstOrDefault() ?? string.Empty,
                Direccion = t.Direccion ?? string.Empty,
                PuedeRetirar = t.EstudianteTutores.Any(et => et.PuedeRetirar),
                EsPrincipal = t.EstudianteTutores.Any(et => et.EsPrincipal),
                Estado = t.Activo ? "Activo" : "Inactivo"
            })
            .ToListAsync();
    }
    public async Task GuardarAsync(TutorDto dto)
    {
        DemandWrite();
        // A positive id updates by key; otherwise a non-empty Cedula finds an existing tutor to
        // update, and when neither finds one a new tutor is added.
        var tutor = dto.TutorId > 0
            ? await _context.Tutores.FirstOrDefaultAsync(t => t.TutorId == dto.TutorId)
            : await _context.Tutores.FirstOrDefaultAsync(t => t.Cedula == dto.Cedula && dto.Cedula != string.Empty);
        if (tutor is null)
        {
            tutor = new Tutor { FechaCreacion = DateTime.Now };
            await _context.Tutores.AddAsync(tutor);
        }
        tutor.Nombres = dto.Nombres;
        tutor.Apellidos = dto.Apellidos;
        tutor.Cedula = NullIfEmpty(dto.Cedula);
        tutor.Telefono = NullIfEmpty(dto.Telefono);
        tutor.Correo = NullIfEmpty(dto.Correo);
        tutor.Direccion = NullIfEmpty(dto.Direccion);
        tutor.TipoTutor = dto.TipoTutor;
        // Exact, case-sensitive match: "Activo" activates the tutor, while "activo" or any other
        // value deactivates it.
        tutor.Activo = dto.Estado == "Activo";
        // Saved before linking so the link step receives this tutor's stored TutorId; if linking
        // then finds no student, the tutor stays saved without a link.
        await _context.SaveChangesAsync();
        await VincularEstudianteAsync(tutor.TutorId, dto);
    }
    public async Task DesactivarAsync(int tutorId)
    {
        DemandWrite();
        var tutor = await _context.Tutores.FirstOrDefaultAsync(t => t.TutorId == tutorId);
        // An unknown id is ignored rather than reported; only the Activo flag changes, and student
        // links are kept.
        if (tutor is null) return;
        tutor.Activo = false;
        await _context.SaveChangesAsync();
    }
    /// <summary>
    /// Runs before any query or change in both public write methods.
    /// </summary>
    private void DemandWrite()
    {
        _permissions.Demand("TUTORES_ADMIN");
        _writeGuard.DemandWriteAccess();
    }

    private async Task VincularEstudianteAsync(int tutorId, TutorDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.EstudianteVinculado)) return;
        var filtro = dto.EstudianteVinculado.Trim();
        // Matches either the student code or the exact full name joined by one space, so extra
        // inner spaces or names in another order find nothing.
        var estudiante = await _context.Estudiantes
            .FirstOrDefaultAsync(e => e.CodigoEstudiante == filtro
                || e.Nombres + " " + e.Apellidos == filtro);
        if (estudiante is null) return;
        var relacion = await _context.EstudianteTutores
            .FirstOrDefaultAsync(et => et.EstudianteId == estudiante.EstudianteId
                && et.TutorId == tutorId);
        if (relacion is null)
        {
            relacion = new EstudianteTutor
            {
                EstudianteId = estudiante.EstudianteId,
                TutorId = tutorId
            };
            await _context.EstudianteTutores.AddAsync(relacion);
        }
        // Both flags are overwritten on new and existing links alike, so saving with them cleared
        // also clears them on an existing link.
        relacion.EsPrincipal = dto.EsPrincipal;
        relacion.PuedeRetirar = dto.PuedeRetirar;
        await _context.SaveChangesAsync();
    }

    private static string? NullIfEmpty(string value)
    {
        // Null, empty and whitespace all become null; other text is stored trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
