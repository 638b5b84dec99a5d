/*
 * Reads and writes enrollments and enrollment requests through the shared EF Core context, and
 * flattens entities into DTOs that carry display codes and names. Each write first passes
 * DemandWrite. It then resolves student, period, grade and section from free-text DTO fields. A
 * missing period, grade or section is created and saved on the spot, while an unknown or ambiguous
 * student throws. The save methods save the entity, add an audit row with its id and a JSON copy
 * of the input, then save again. The catalog method returns the name lists that those lookups
 * resolve.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

public class InscripcionService
{
    /// <summary>
    /// Every lookup, insert and audit row goes through this one context, so each SaveChangesAsync
    /// commits whatever earlier steps left pending on it.
    /// </summary>
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    private readonly PermissionService _permissions;
    private readonly CurrentUserSession _session;

    public InscripcionService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions, CurrentUserSession session)
    {
        _context = context;
        _writeGuard = writeGuard;
        _permissions = permissions;
        _session = session;
    }

    /// <summary>
    /// Newest request date comes first, and ties go to the higher id. The code pads the id to at
    /// least four digits: id 7 gives SOL-0007 and id 12345 gives SOL-12345. A missing student or
    /// period shows as an empty string.
    /// </summary>
    public async Task<List<SolicitudInscripcionDto>> ObtenerSolicitudesAsync()
    {
        return await _context.SolicitudesInscripcion.AsNoTracking().Include(s => s.Estudiante).Include(s => s.PeriodoEscolar)
            .OrderByDescending(s => s.FechaSolicitud).ThenByDescending(s => s.SolicitudInscripcionId)
            .Select(s => new SolicitudInscripcionDto
            {
                SolicitudInscripcionId = s.SolicitudInscripcionId,
                Codigo = "SOL-" + s.SolicitudInscripcionId.ToString("0000", CultureInfo.InvariantCulture),
                Estudiante = s.Estudiante != null ? s.Estudiante.Nombres + " " + s.Estudiante.Apellidos : string.Empty,
                Tipo = s.TipoSolicitud,
                Periodo = s.PeriodoEscolar != null ? s.PeriodoEscolar.Nombre : string.Empty,
                Fecha = s.FechaSolicitud,
                Estado = s.Estado
            }).ToListAsync();
    }

    /// <summary>
    /// Sorted only by enrollment date, so this code leaves the order of same-day enrollments unset.
    /// Numbers follow the same padding as requests, e.g. id 42 gives INS-0042.
    /// </summary>
    public async Task<List<InscripcionDto>> ObtenerTodasAsync()
    {
        return await _context.Inscripciones.AsNoTracking().Include(i => i.Estudiante).Include(i => i.PeriodoEscolar).Include(i => i.Grado).Include(i => i.Seccion)
            .OrderByDescending(i => i.FechaInscripcion)
            .Select(i => new InscripcionDto
            {
                InscripcionId = i.InscripcionId,
                Numero = "INS-" + i.InscripcionId.ToString("0000", CultureInfo.InvariantCulture),
                Estudiante = i.Estudiante != null ? i.Estudiante.Nombres + " " + i.Estudiante.Apellidos : string.Empty,
                TipoInscripcion = i.TipoInscripcion,
                Periodo = i.PeriodoEscolar != null ? i.PeriodoEscolar.Nombre : string.Empty,
                Grado = i.Grado != null ? i.Grado.Nombre : string.Empty,
                Seccion = i.Seccion != null ? i.Seccion.Nombre : string.Empty,
                Fecha = i.FechaInscripcion,
                Estado = i.Estado
            }).ToListAsync();
    }

    public async Task<InscripcionCatalogosDto> ObtenerCatalogosAsync()
    {
        // Full names are trimmed, so a student with empty surnames is listed as just the given
        // names.
        var estudiantes = await _context.Estudiantes.AsNoTracking().Where(e => e.Activo).OrderBy(e => e.Nombres).ThenBy(e => e.Apellidos).Select(e => (e.Nombres + " " + e.Apellidos).Trim()).ToListAsync();
        var periodos = await _context.PeriodosEscolares.AsNoTracking().OrderByDescending(p => p.FechaInicio).Select(p => p.Nombre).ToListAsync();
        var grados = await _context.Grados.AsNoTracking().Where(g => g.Activo).OrderBy(g => g.Orden).ThenBy(g => g.Nombre).Select(g => g.Nombre).ToListAsync();
        // Distinct collapses equal section names across grades, so "A" under three grades is
        // listed once.
        var secciones = await _context.Secciones.AsNoTracking().Where(s => s.Activo).OrderBy(s => s.Nombre).Select(s => s.Nombre).Distinct().ToListAsync();

        return new InscripcionCatalogosDto
        {
            EstudiantesActivos = estudiantes,
            PeriodosEscolares = periodos,
            GradosActivos = grados,
            SeccionesActivas = secciones
        };
    }

    public async Task GuardarAsync(InscripcionDto dto)
    {
        DemandWrite();

        // Lookups run before the enrollment is fetched, so new period, grade or section rows may
        // already be saved if a later step throws.
        var estudiante = await BuscarEstudianteAsync(dto.Estudiante);
        var periodo = await BuscarPeriodoAsync(dto.Periodo);
        var grado = await BuscarGradoAsync(dto.Grado);
        // Sections are matched inside the resolved grade, so the grade must be resolved first.
        var seccion = await BuscarSeccionAsync(grado.GradoId, dto.Seccion);

        // An id of zero or less means a new record. A positive id with no matching row also ends
        // up creating a new record instead of failing.
        var inscripcion = dto.InscripcionId > 0
            ? await _context.Inscripciones.FirstOrDefaultAsync(i => i.InscripcionId == dto.InscripcionId)
            : null;

        if (inscripcion == null)
        {
            // Only new enrollments get today's date and Pagada set to true. Existing ones keep
            // their original date.
            inscripcion = new Inscripcion { FechaInscripcion = DateTime.Today, Pagada = true };
            await _context.Inscripciones.AddAsync(inscripcion);
        }

        inscripcion.EstudianteId = estudiante.EstudianteId;
        inscripcion.PeriodoEscolarId = periodo.PeriodoEscolarId;
        inscripcion.GradoId = grado.GradoId;
        inscripcion.SeccionId = seccion.SeccionId;
        inscripcion.TipoInscripcion = dto.TipoInscripcion;
        inscripcion.Estado = dto.Estado;
        inscripcion.Observacion = "Registro gestionado desde PRIBEREN Enterprise";

        // This first save gives the new enrollment its id, which the audit row then stores. The
        // second save writes the audit row.
        await _context.SaveChangesAsync();
        // The action label depends only on the incoming id, so a positive id that matched nothing
        // is logged as an update even though a row was created.
        RegistrarAuditoria(dto.InscripcionId > 0 ? "Actualizar inscripción" : "Crear inscripción", "Inscripciones", inscripcion.InscripcionId.ToString(CultureInfo.InvariantCulture), dto);
        await _context.SaveChangesAsync();
    }

    public async Task GuardarSolicitudAsync(SolicitudInscripcionDto dto)
    {
        DemandWrite();

        var estudiante = await BuscarEstudianteAsync(dto.Estudiante);
        var periodo = await BuscarPeriodoAsync(dto.Periodo);

        var solicitud = dto.SolicitudInscripcionId > 0
            ? await _context.SolicitudesInscripcion.FirstOrDefaultAsync(s => s.SolicitudInscripcionId == dto.SolicitudInscripcionId)
            : null;

        if (solicitud == null)
        {
            solicitud = new SolicitudInscripcion { FechaCreacion = DateTime.Now };
            await _context.SolicitudesInscripcion.AddAsync(solicitud);
        }
        else
        {
            solicitud.FechaActualizacion = DateTime.Now;
        }

        solicitud.EstudianteId = estudiante.EstudianteId;
        solicitud.PeriodoEscolarId = periodo.PeriodoEscolarId;
        // Only the date part of the submitted value is kept.
        solicitud.FechaSolicitud = dto.Fecha.Date;
        // Blank type and status fall back to "Nuevo Ingreso" and "Pendiente". Other values are
        // stored trimmed.
        solicitud.TipoSolicitud = string.IsNullOrWhiteSpace(dto.Tipo) ? "Nuevo Ingreso" : dto.Tipo.Trim();
        solicitud.Estado = string.IsNullOrWhiteSpace(dto.Estado) ? "Pendiente" : dto.Estado.Trim();
        solicitud.Observacion = "Solicitud gestionada desde PRIBEREN Enterprise";

        await _context.SaveChangesAsync();
        RegistrarAuditoria(dto.SolicitudInscripcionId > 0 ? "Actualizar solicitud de inscripción" : "Crear solicitud de inscripción", "SolicitudesInscripcion", solicitud.SolicitudInscripcionId.ToString(CultureInfo.InvariantCulture), dto);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Cancelling sets the status and keeps the row. An id that matches nothing returns quietly,
    /// with no save and no audit entry.
    /// </summary>
    public async Task AnularAsync(int inscripcionId)
    {
        DemandWrite();

        var inscripcion = await _context.Inscripciones.FirstOrDefaultAsync(i => i.InscripcionId == inscripcionId);
        if (inscripcion == null)
        {
            return;
        }

        inscripcion.Estado = "Anulada";
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Anular inscripción", "Inscripciones", inscripcion.InscripcionId.ToString(CultureInfo.InvariantCulture), new { inscripcion.InscripcionId, inscripcion.Estado });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Only queues the audit row. Each caller must call SaveChangesAsync afterwards or the row is
    /// never written. The payload uses default System.Text.Json serialization.
    /// </summary>
    private void RegistrarAuditoria(string accion, string tabla, string registroId, object valorNuevo)
    {
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.UsuarioId,
            Modulo = "Inscripciones",
            Accion = accion,
            TablaAfectada = tabla,
            RegistroId = registroId,
            ValorNuevo = JsonSerializer.Serialize(valorNuevo),
            Equipo = Environment.MachineName,
            Fecha = DateTime.Now
        });
    }

    /// <summary>
    /// Both checks run before any lookup, so a refused caller cannot trigger the creation of
    /// periods, grades or sections.
    /// </summary>
    private void DemandWrite()
    {
        _permissions.Demand("INSCRIPCIONES_ADMIN");
        _writeGuard.DemandWriteAccess();
    }

    /// <summary>
    /// Matches on student code or on the exact "Nombres Apellidos" text. Two rows are enough to
    /// detect ambiguity: two students named "Ana Pérez" throw, and the message asks for the code
    /// instead.
    /// </summary>
    private async Task<Estudiante> BuscarEstudianteAsync(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            throw new ArgumentException("Debe seleccionar un estudiante registrado.");
        }

        var filtro = valor.Trim();
        var coincidencias = await _context.Estudiantes.Where(e => e.CodigoEstudiante == filtro || (e.Nombres + " " + e.Apellidos) == filtro).Take(2).ToListAsync();
        if (coincidencias.Count > 1)
            throw new InvalidOperationException("Existen varios estudiantes con ese nombre. Indique el código del estudiante.");
        return coincidencias.FirstOrDefault()
               ?? throw new InvalidOperationException("El estudiante indicado no existe. Regístrelo en Estudiantes antes de inscribirlo.");
    }

    private async Task<PeriodoEscolar> BuscarPeriodoAsync(string nombre)
    {
        // The default school year turns over in July. In March of year Y it is (Y-1)-Y, and in
        // September of year Y it is Y-(Y+1).
        var anioActual = DateTime.Today.Month >= 7 ? DateTime.Today.Year : DateTime.Today.Year - 1;
        var periodoNombre = string.IsNullOrWhiteSpace(nombre) ? $"{anioActual}-{anioActual + 1}" : nombre.Trim();
        var periodo = await _context.PeriodosEscolares.FirstOrDefaultAsync(p => p.Nombre == periodoNombre);
        if (periodo != null) return periodo;

        // An unknown period name creates a period running from August 1 of its start year to June
        // 30 of the next year.
        var anioInicio = ObtenerAnioInicio(periodoNombre, anioActual);
        periodo = new PeriodoEscolar
        {
            Nombre = periodoNombre,
            FechaInicio = new DateTime(anioInicio, 8, 1),
            FechaFin = new DateTime(anioInicio + 1, 6, 30),
            Activo = true
        };
        _context.PeriodosEscolares.Add(periodo);
        await _context.SaveChangesAsync();
        return periodo;
    }

    /// <summary>
    /// Reads the leading four characters as the start year. NumberStyles.None rejects signs and
    /// spaces, so "2023-2024" gives 2023, while "Año 2024" or "23-24" give the fallback. The 2–9998
    /// range keeps anio + 1 a valid DateTime year.
    /// </summary>
    internal static int ObtenerAnioInicio(string periodoNombre, int anioPorDefecto)
    {
        return periodoNombre.Length >= 4
               && int.TryParse(periodoNombre[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var anio)
               && anio > 1 && anio < 9999
            ? anio
            : anioPorDefecto;
    }

    private async Task<Grado> BuscarGradoAsync(string nombre)
    {
        // A blank grade becomes "Grado General". Missing grades are attached to a "General" level,
        // which is created first if absent.
        var gradoNombre = string.IsNullOrWhiteSpace(nombre) ? "Grado General" : nombre.Trim();
        var grado = await _context.Grados.FirstOrDefaultAsync(g => g.Nombre == gradoNombre);
        if (grado != null) return grado;

        var nivel = await _context.NivelesAcademicos.FirstOrDefaultAsync(n => n.Nombre == "General");
        if (nivel == null)
        {
            // Orden is the current row count plus one, which places the new level after the
            // existing rows only when the existing orders are dense.
            nivel = new NivelAcademico { Nombre = "General", Orden = await _context.NivelesAcademicos.CountAsync() + 1, Activo = true };
            _context.NivelesAcademicos.Add(nivel);
            await _context.SaveChangesAsync();
        }

        // The same count-plus-one rule applies here, e.g. with 12 grades the new one gets Orden
        // 13.
        grado = new Grado { NivelAcademicoId = nivel.NivelAcademicoId, Nombre = gradoNombre, Orden = await _context.Grados.CountAsync() + 1, Activo = true };
        _context.Grados.Add(grado);
        await _context.SaveChangesAsync();
        return grado;
    }

    private async Task<Seccion> BuscarSeccionAsync(int gradoId, string nombre)
    {
        // A blank section defaults to "A". New sections are created only under the given grade,
        // with capacity 30.
        var seccionNombre = string.IsNullOrWhiteSpace(nombre) ? "A" : nombre.Trim();
        var seccion = await _context.Secciones.FirstOrDefaultAsync(s => s.GradoId == gradoId && s.Nombre == seccionNombre);
        if (seccion != null) return seccion;

        seccion = new Seccion { GradoId = gradoId, Nombre = seccionNombre, Capacidad = 30, Activo = true };
        _context.Secciones.Add(seccion);
        await _context.SaveChangesAsync();
        return seccion;
    }
}

/// <summary>
/// On save, only the id, student, type, period, grade, section and status are read. Numero and
/// Fecha are filled only when listing.
/// </summary>
public class InscripcionDto
{
    public int InscripcionId { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string TipoInscripcion { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    public string Grado { get; set; } = string.Empty;
    public string Seccion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// New DTOs default to status "Activa", which GuardarAsync stores as given.
    /// </summary>
    public string Estado { get; set; } = "Activa";
}

public class SolicitudInscripcionDto
{
    public int SolicitudInscripcionId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to today, which GuardarSolicitudAsync stores as the request date when the caller
    /// leaves it unchanged.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Today;
    public string Estado { get; set; } = "Pendiente";
}

/// <summary>
/// Each list holds display names in the same text form the save methods resolve, so a selected
/// entry can be sent back as a DTO field.
/// </summary>
public class InscripcionCatalogosDto
{
    public List<string> EstudiantesActivos { get; set; } = new();
    public List<string> PeriodosEscolares { get; set; } = new();
    public List<string> GradosActivos { get; set; } = new();
    public List<string> SeccionesActivas { get; set; } = new();
}
