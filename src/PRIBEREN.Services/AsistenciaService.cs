/*
 * Reads and edits daily student attendance through an EF Core context. ObtenerAsync loads the
 * records for one date, or the 50 most recent records when that date has none. It maps them to row
 * DTOs and derives per-course summaries, tardiness, absence and justification lists, and two
 * report entries. Each public save method first runs DemandWrite, then looks up the student and
 * either writes the record directly or goes through GuardarAsistenciaAsync, which updates a
 * matching record or adds a new one. Extra details are packed into Observacion as "Key: value"
 * pairs separated by semicolons for LeerDetalle to read back, and codes such as "TAR-0042" carry
 * the record id that ExtraerId recovers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

public class AsistenciaService
{
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    private readonly PermissionService _permissions;

    public AsistenciaService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions)
    {
        _context = context;
        _writeGuard = writeGuard;
        _permissions = permissions;
    }

    /// <summary>
    /// Only the Date part of each value is compared, so the time of day in fecha is ignored. Rows
    /// are ordered by grade Orden, with 0 when there is no course or grade, and then by first name.
    /// </summary>
    public async Task<AsistenciaModuloDto> ObtenerAsync(DateTime fecha)
    {
        var registros = await _context.AsistenciaEstudiantes
            .AsNoTracking()
            .Include(a => a.Estudiante)
            .Include(a => a.Curso).ThenInclude(c => c.Grado)
            .Include(a => a.Curso).ThenInclude(c => c.Seccion)
            .Where(a => a.Fecha.Date == fecha.Date)
            .OrderBy(a => a.Curso != null && a.Curso.Grado != null ? a.Curso.Grado.Orden : 0)
            .ThenBy(a => a.Estudiante != null ? a.Estudiante.Nombres : string.Empty)
            .ToListAsync();

        // When the date has no records, the 50 latest records from any date are used instead. The
        // registry and summaries may then describe other days, while the reports are still stamped
        // with fecha.
        if (registros.Count == 0)
        {
            registros = await _context.AsistenciaEstudiantes
                .AsNoTracking()
                .Include(a => a.Estudiante)
                .Include(a => a.Curso).ThenInclude(c => c.Grado)
                .Include(a => a.Curso).ThenInclude(c => c.Seccion)
                .OrderByDescending(a => a.Fecha)
                .ThenBy(a => a.Estudiante != null ? a.Estudiante.Nombres : string.Empty)
                .Take(50)
                .ToListAsync();
        }

        // Estado is copied verbatim. The counts and filters below compare it by exact,
        // case-sensitive match against "Presente", "Ausente" and "Tardanza".
        var registro = registros
            .Select(a => new AsistenciaRegistroDto
            {
                Codigo = a.Estudiante?.CodigoEstudiante ?? string.Empty,
                Nombres = a.Estudiante?.Nombres ?? string.Empty,
                Apellidos = a.Estudiante?.Apellidos ?? string.Empty,
                Sexo = a.Estudiante?.Sexo ?? string.Empty,
                Curso = NombreCurso(a.Curso),
                Telefono = a.Estudiante?.Telefono ?? string.Empty,
                Estado = a.Estado,
                Correo = string.Empty,
                Observacion = a.Observacion ?? string.Empty
            })
            .ToList();

        // Rows are grouped by the course display text, so courses with the same grade and section
        // names fall into one group. The group state is "Atencion" if any row is absent, otherwise
        // "Tardanza" if any row is late, otherwise "Normal". For example, 3 Presente and 1
        // Tardanza gives "Tardanza".
        var resumen = registro
            .GroupBy(r => r.Curso)
            .Select(g => new AsistenciaCursoDto
            {
                Curso = g.Key,
                Total = g.Count(),
                Presentes = g.Count(x => x.Estado == "Presente"),
                Ausentes = g.Count(x => x.Estado == "Ausente"),
                Tardanzas = g.Count(x => x.Estado == "Tardanza"),
                Estado = g.Any(x => x.Estado == "Ausente")
                    ? "Atencion"
                    : g.Any(x => x.Estado == "Tardanza") ? "Tardanza" : "Normal"
            })
            .ToList();

        // The id is padded to four digits, so 42 becomes "TAR-0042". Arrival time and status are
        // read from the Observacion pairs and fall back to the given defaults when their key is
        // missing.
        var tardanzas = registros
            .Where(a => a.Estado == "Tardanza")
            .Select((a, index) => new AsistenciaTardanzaDto
            {
                Codigo = "TAR-" + a.AsistenciaEstudianteId.ToString("0000", CultureInfo.InvariantCulture),
                Estudiante = NombreEstudiante(a.Estudiante),
                Curso = NombreCurso(a.Curso),
                HoraLlegada = LeerDetalle(a.Observacion, "Hora", "08:15 AM"),
                Fecha = a.Fecha,
                Estado = LeerDetalle(a.Observacion, "Estado", "Sin Justificar")
            })
            .ToList();

        // The status is "Sin Justificar" only when the observation is blank or is exactly that
        // text after trimming. Any other text counts as "Justificada". A null observation shows
        // "Pendiente excusa" as the reason.
        var ausencias = registros
            .Where(a => a.Estado == "Ausente")
            .Select((a, index) => new AsistenciaAusenciaDto
            {
                Codigo = "AUS-" + a.AsistenciaEstudianteId.ToString("0000", CultureInfo.InvariantCulture),
                Estudiante = NombreEstudiante(a.Estudiante),
                Curso = NombreCurso(a.Curso),
                Fecha = a.Fecha,
                Estado = string.IsNullOrWhiteSpace(a.Observacion) || a.Observacion.Trim() == "Sin Justificar" ? "Sin Justificar" : "Justificada",
                Motivo = a.Observacion ?? "Pendiente excusa"
            })
            .ToList();

        // Each absence produces one justification that reuses its id. For example, "AUS-0042"
        // gives 42, which gives "JUS-0042".
        var justificaciones = ausencias
            .Select((a, index) => new AsistenciaJustificacionDto
            {
                Codigo = "JUS-" + ExtraerId(a.Codigo).ToString("0000", CultureInfo.InvariantCulture),
                Estudiante = a.Estudiante,
                Tipo = "Ausencia",
                Fecha = a.Fecha,
                Estado = a.Estado == "Justificada" ? "Aprobada" : "Pendiente",
                Detalle = a.Motivo
            })
            .ToList();

        // Returns active students' names as "Nombres Apellidos", trimmed, sorted by first name and
        // then surname.
        var estudiantesActivos = await _context.Estudiantes
            .AsNoTracking()
            .Where(e => e.Activo)
            .OrderBy(e => e.Nombres)
            .ThenBy(e => e.Apellidos)
            .Select(e => (e.Nombres + " " + e.Apellidos).Trim())
            .ToListAsync();

        // The label is the grade name, or the course's own name when it has no grade, followed by
        // the section name.
        var cursosActivos = await _context.Cursos
            .AsNoTracking()
            .Include(c => c.Grado)
            .Include(c => c.Seccion)
            .Where(c => c.Activo)
            .OrderBy(c => c.Grado != null ? c.Grado.Orden : 0)
            .ThenBy(c => c.Seccion != null ? c.Seccion.Nombre : string.Empty)
            .Select(c => ((c.Grado != null ? c.Grado.Nombre : c.Nombre) + " " + (c.Seccion != null ? c.Seccion.Nombre : string.Empty)).Trim())
            .ToListAsync();

        return new AsistenciaModuloDto
        {
            EstudiantesActivos = estudiantesActivos,
            CursosActivos = cursosActivos,
            RegistroDiario = registro,
            Cursos = resumen,
            Tardanzas = tardanzas,
            Ausencias = ausencias,
            Justificaciones = justificaciones,
            Reportes = BuildReports(fecha, registro.Count, resumen.Count)
        };
    }

    /// <summary>
    /// An id of 0 makes GuardarAsistenciaAsync match on student, course and date. The student is
    /// looked up by code first and then by full name.
    /// </summary>
    public async Task GuardarRegistroAsync(AsistenciaRegistroDto dto, DateTime fecha)
    {
        DemandWrite();

        var estudiante = await ObtenerEstudianteRequeridoAsync(dto.Codigo, (dto.Nombres + " " + dto.Apellidos).Trim());
        var curso = await ObtenerOCrearCursoAsync(dto.Curso);

        await GuardarAsistenciaAsync(0, estudiante, curso, fecha, dto.Estado, dto.Observacion);
    }

    /// <summary>
    /// The student is looked up by name only. The observation is written in the format LeerDetalle
    /// parses, for example "Hora: 08:30 AM; Estado: Justificada". A blank or unparsable code gives
    /// id 0, which falls back to matching on student, course and date.
    /// </summary>
    public async Task GuardarTardanzaAsync(AsistenciaTardanzaDto dto)
    {
        DemandWrite();

        var estudiante = await ObtenerEstudianteRequeridoAsync(string.Empty, dto.Estudiante);
        var curso = await ObtenerOCrearCursoAsync(dto.Curso);
        var observacion = $"Hora: {dto.HoraLlegada}; Estado: {dto.Estado}";
        await GuardarAsistenciaAsync(ExtraerId(dto.Codigo), estudiante, curso, dto.Fecha, "Tardanza", observacion);
    }

    public async Task GuardarAusenciaAsync(AsistenciaAusenciaDto dto)
    {
        DemandWrite();

        var estudiante = await ObtenerEstudianteRequeridoAsync(string.Empty, dto.Estudiante);
        var curso = await ObtenerOCrearCursoAsync(dto.Curso);
        // When Motivo is blank, Estado is stored instead, so saving "Sin Justificar" reads back as
        // that status in ObtenerAsync.
        var observacion = string.IsNullOrWhiteSpace(dto.Motivo) ? dto.Estado : dto.Motivo;
        await GuardarAsistenciaAsync(ExtraerId(dto.Codigo), estudiante, curso, dto.Fecha, "Ausente", observacion);
    }

    /// <summary>
    /// Picks the newest record for the student on that date in any course. If there is none, it
    /// adds one to "Curso General", marked "Tardanza" when Tipo is Tardanza (case-insensitive) and
    /// "Ausente" otherwise. Unlike GuardarAsistenciaAsync, Fecha is stored here with its time part.
    /// </summary>
    public async Task GuardarJustificacionAsync(AsistenciaJustificacionDto dto)
    {
        DemandWrite();

        var estudiante = await ObtenerEstudianteRequeridoAsync(string.Empty, dto.Estudiante);
        var asistencia = await _context.AsistenciaEstudiantes
            .Where(a => a.EstudianteId == estudiante.EstudianteId && a.Fecha.Date == dto.Fecha.Date)
            .OrderByDescending(a => a.AsistenciaEstudianteId)
            .FirstOrDefaultAsync();

        if (asistencia == null)
        {
            var curso = await ObtenerOCrearCursoAsync("Curso General");
            asistencia = new AsistenciaEstudiante
            {
                EstudianteId = estudiante.EstudianteId,
                CursoId = curso.CursoId,
                Fecha = dto.Fecha,
                Estado = dto.Tipo.Equals("Tardanza", StringComparison.OrdinalIgnoreCase) ? "Tardanza" : "Ausente"
            };
            _context.AsistenciaEstudiantes.Add(asistencia);
        }

        // The whole observation is replaced, dropping any earlier hour or reason. Because the new
        // text is non-blank and not "Sin Justificar", ObtenerAsync reads the absence as
        // "Justificada" whatever dto.Estado says.
        asistencia.Observacion = $"Justificacion: {dto.Tipo}; Estado: {dto.Estado}; Detalle: {dto.Detalle}";
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Students who already have a record that day in another course are skipped. Students with a
    /// "Curso General" record that day have it overwritten to Presente with an empty observation.
    /// Each student is saved with a separate SaveChangesAsync call.
    /// </summary>
    public async Task MarcarTodosPresentesAsync(DateTime fecha)
    {
        DemandWrite();

        var estudiantes = await _context.Estudiantes.Where(e => e.Activo).ToListAsync();
        var curso = await ObtenerOCrearCursoAsync("Curso General");

        var conRegistroEnOtroCurso = await _context.AsistenciaEstudiantes
            .Where(a => a.CursoId != curso.CursoId && a.Fecha.Date == fecha.Date)
            .Select(a => a.EstudianteId)
            .ToListAsync();

        foreach (var estudiante in estudiantes)
        {
            if (conRegistroEnOtroCurso.Contains(estudiante.EstudianteId))
            {
                continue;
            }

            await GuardarAsistenciaAsync(0, estudiante, curso, fecha, "Presente", string.Empty);
        }
    }

    /// <summary>
    /// With a positive id, the record is looked up by id alone, and when it is not found a new
    /// record is added. With any other id, the match is on student, course and date. All fields are
    /// overwritten, including student and course. Fecha is cut to the date, and FechaRegistro takes
    /// local time.
    /// </summary>
    private async Task GuardarAsistenciaAsync(int asistenciaId, Estudiante estudiante, Curso curso, DateTime fecha, string estado, string observacion)
    {
        var asistencia = asistenciaId > 0
            ? await _context.AsistenciaEstudiantes.FirstOrDefaultAsync(a => a.AsistenciaEstudianteId == asistenciaId)
            : await _context.AsistenciaEstudiantes.FirstOrDefaultAsync(a =>
                a.EstudianteId == estudiante.EstudianteId &&
                a.CursoId == curso.CursoId &&
                a.Fecha.Date == fecha.Date);

        if (asistencia == null)
        {
            asistencia = new AsistenciaEstudiante();
            _context.AsistenciaEstudiantes.Add(asistencia);
        }

        asistencia.EstudianteId = estudiante.EstudianteId;
        asistencia.CursoId = curso.CursoId;
        asistencia.Fecha = fecha.Date;
        asistencia.Estado = estado;
        asistencia.Observacion = observacion;
        asistencia.FechaRegistro = DateTime.Now;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Every public save method calls this first, so both the ASISTENCIA_ADMIN permission and write
    /// access are demanded before any lookup or creation takes place.
    /// </summary>
    private void DemandWrite()
    {
        _permissions.Demand("ASISTENCIA_ADMIN");
        _writeGuard.DemandWriteAccess();
    }

    /// <summary>
    /// Both arguments must be non-null because they are trimmed. An exact code match wins.
    /// Otherwise the name text is compared with either the code or "Nombres Apellidos". Two
    /// matches, say two students named "Ana Perez", throw and ask for the code, and no match throws
    /// as well. Take(2) is enough to detect the ambiguity.
    /// </summary>
    private async Task<Estudiante> ObtenerEstudianteRequeridoAsync(string codigo, string nombreCompleto)
    {
        var filtroCodigo = codigo.Trim();
        var filtroNombre = nombreCompleto.Trim();
        var estudiante = !string.IsNullOrWhiteSpace(filtroCodigo)
            ? await _context.Estudiantes.FirstOrDefaultAsync(e => e.CodigoEstudiante == filtroCodigo)
            : null;

        if (estudiante == null)
        {
            var coincidencias = await _context.Estudiantes.Where(e => e.CodigoEstudiante == filtroNombre || e.Nombres + " " + e.Apellidos == filtroNombre).Take(2).ToListAsync();
            if (coincidencias.Count > 1)
            {
                throw new InvalidOperationException("Existen varios estudiantes con ese nombre. Indique el código del estudiante.");
            }

            estudiante = coincidencias.FirstOrDefault();
        }

        return estudiante ?? throw new InvalidOperationException("El estudiante indicado no existe. Regístrelo antes de gestionar su asistencia.");
    }

    /// <summary>
    /// Resolves, in order, the active period, the grade, the section and then the course keyed on
    /// all three. Each creation saves at once, so its generated id is ready for the next step.
    /// Course names produced by NombreCurso split back into the same grade and section here.
    /// </summary>
    private async Task<Curso> ObtenerOCrearCursoAsync(string cursoTexto)
    {
        var (gradoNombre, seccionNombre) = SepararCurso(cursoTexto);
        var periodo = await ObtenerOCrearPeriodoAsync();
        var grado = await ObtenerOCrearGradoAsync(gradoNombre);
        var seccion = await ObtenerOCrearSeccionAsync(grado, seccionNombre);

        var curso = await _context.Cursos.FirstOrDefaultAsync(c =>
            c.PeriodoEscolarId == periodo.PeriodoEscolarId &&
            c.GradoId == grado.GradoId &&
            c.SeccionId == seccion.SeccionId);
        if (curso != null)
        {
            return curso;
        }

        curso = new Curso
        {
            PeriodoEscolarId = periodo.PeriodoEscolarId,
            GradoId = grado.GradoId,
            SeccionId = seccion.SeccionId,
            Nombre = string.Join(" ", new[] { grado.Nombre, seccion.Nombre }.Where(x => !string.IsNullOrWhiteSpace(x))),
            Activo = true
        };
        _context.Cursos.Add(curso);
        await _context.SaveChangesAsync();
        return curso;
    }

    /// <summary>
    /// Uses the first active, unclosed period. Otherwise it creates one named "Y-(Y+1)" from
    /// today's year Y, running from August 1 of Y to June 30 of Y+1.
    /// </summary>
    private async Task<PeriodoEscolar> ObtenerOCrearPeriodoAsync()
    {
        var periodo = await _context.PeriodosEscolares.FirstOrDefaultAsync(p => p.Activo && !p.Cerrado);
        if (periodo != null)
        {
            return periodo;
        }

        periodo = new PeriodoEscolar
        {
            Nombre = DateTime.Today.Year + "-" + (DateTime.Today.Year + 1),
            FechaInicio = new DateTime(DateTime.Today.Year, 8, 1),
            FechaFin = new DateTime(DateTime.Today.Year + 1, 6, 30),
            Activo = true
        };
        _context.PeriodosEscolares.Add(periodo);
        await _context.SaveChangesAsync();
        return periodo;
    }

    /// <summary>
    /// Grades are matched by name alone, across all levels. A new grade joins the "General" level,
    /// which is created if missing, and Orden is the current count plus 1, so it sorts after the
    /// existing grades.
    /// </summary>
    private async Task<Grado> ObtenerOCrearGradoAsync(string nombre)
    {
        var grado = await _context.Grados.FirstOrDefaultAsync(g => g.Nombre == nombre);
        if (grado != null)
        {
            return grado;
        }

        var nivel = await _context.NivelesAcademicos.FirstOrDefaultAsync(n => n.Nombre == "General");
        if (nivel == null)
        {
            nivel = new NivelAcademico { Nombre = "General", Orden = await _context.NivelesAcademicos.CountAsync() + 1, Activo = true };
            _context.NivelesAcademicos.Add(nivel);
            await _context.SaveChangesAsync();
        }

        grado = new Grado
        {
            NivelAcademicoId = nivel.NivelAcademicoId,
            Nombre = nombre,
            Orden = await _context.Grados.CountAsync() + 1,
            Activo = true
        };
        _context.Grados.Add(grado);
        await _context.SaveChangesAsync();
        return grado;
    }

    /// <summary>
    /// Sections are matched within the grade. A new section gets a capacity of 30.
    /// </summary>
    private async Task<Seccion> ObtenerOCrearSeccionAsync(Grado grado, string nombre)
    {
        var seccion = await _context.Secciones.FirstOrDefaultAsync(s => s.GradoId == grado.GradoId && s.Nombre == nombre);
        if (seccion != null)
        {
            return seccion;
        }

        seccion = new Seccion { GradoId = grado.GradoId, Nombre = nombre, Capacidad = 30, Activo = true };
        _context.Secciones.Add(seccion);
        await _context.SaveChangesAsync();
        return seccion;
    }

    /// <summary>
    /// A final token of one or two characters is taken as the section. "Primero B" gives
    /// ("Primero", "B"), "Quinto Grado" gives ("Quinto Grado", "A"), "3" gives ("3", "A"), and
    /// blank text gives ("Curso General", "A").
    /// </summary>
    private static (string Grado, string Seccion) SepararCurso(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return ("Curso General", "A");
        }

        var partes = texto.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length > 1 && partes[^1].Length <= 2)
        {
            return (string.Join(" ", partes.Take(partes.Length - 1)), partes[^1]);
        }

        return (texto.Trim(), "A");
    }

    /// <summary>
    /// Each semicolon-separated part is split only at its first colon, so values may contain
    /// colons. For example, "Hora: 08:15 AM" gives "08:15 AM". Keys are compared
    /// case-insensitively, and the first match wins.
    /// </summary>
    private static string LeerDetalle(string observacion, string clave, string valorDefecto)
    {
        if (string.IsNullOrWhiteSpace(observacion))
        {
            return valorDefecto;
        }

        foreach (var parte in observacion.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var valores = parte.Split(':', 2);
            if (valores.Length == 2 && valores[0].Trim().Equals(clave, StringComparison.OrdinalIgnoreCase))
            {
                return valores[1].Trim();
            }
        }

        return valorDefecto;
    }

    /// <summary>
    /// Parses the last dash-separated segment as the id. "TAR-0042" gives 42, while "abc", "-" or
    /// blank text give 0, which callers treat as "match by student, course and date".
    /// </summary>
    private static int ExtraerId(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return 0;
        }

        return int.TryParse(codigo.Split('-', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty, out var id)
            ? id
            : 0;
    }

    /// <summary>
    /// Always returns two entries. Each is "Disponible" when its count is above zero and "Sin
    /// datos" otherwise.
    /// </summary>
    private static List<AsistenciaReporteDto> BuildReports(DateTime fecha, int registros, int cursos) =>
        new()
        {
            new AsistenciaReporteDto { Codigo = "ASI-001", Nombre = "Asistencia estudiantil", Tipo = "Diario", Fecha = fecha.Date, Estado = registros > 0 ? "Disponible" : "Sin datos" },
            new AsistenciaReporteDto { Codigo = "ASI-002", Nombre = "Resumen por curso", Tipo = "Curso", Fecha = fecha.Date, Estado = cursos > 0 ? "Disponible" : "Sin datos" }
        };

    /// <summary>
    /// Joins the grade and section names and skips blank ones. Grade and Seccion must be loaded
    /// with the course, or their names are left out.
    /// </summary>
    private static string NombreCurso(Curso? curso) =>
        curso == null
            ? string.Empty
            : string.Join(" ", new[] { curso.Grado?.Nombre, curso.Seccion?.Nombre }.Where(x => !string.IsNullOrWhiteSpace(x))!);

    /// <summary>
    /// Trimming keeps a missing surname or first name from leaving a stray space.
    /// </summary>
    private static string NombreEstudiante(Estudiante? estudiante) =>
        estudiante == null ? string.Empty : (estudiante.Nombres + " " + estudiante.Apellidos).Trim();
}
