/*
 * Builds and edits the academic-management screen data. Reads come from course-subject links,
 * evaluations and catalog tables, and are projected into DTOs. Schedule and teaching-load details
 * are kept as "Key: Value; Key: Value" text in CursoMateria.Descripcion. Plans, competencies,
 * indicators and grading scales are kept as JSON in ConfiguracionSistema rows whose key is a
 * prefix plus a code. Every public write first runs DemandWrite, then uses get-or-create helpers
 * that save referenced rows at once, saves the entity, queues an audit row and saves again. The
 * course-subject and evaluation writes run inside a serializable transaction so those nested saves
 * roll back together.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// Only the write methods call DemandWrite; ObtenerAsync runs its queries with no permission check.
/// </summary>
public class GestionAcademicaService
{
    /// <summary>
    /// All lookups and saves in one call share this context. Rows created by the helpers are
    /// therefore tracked, and later queries in the same call see them.
    /// </summary>
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Supplies the UsuarioId stamped on every audit row.
    /// </summary>
    private readonly CurrentUserSession _session;

    public GestionAcademicaService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions, CurrentUserSession session)
    {
        _context = context;
        _writeGuard = writeGuard;
        _permissions = permissions;
        _session = session;
    }

    /// <summary>
    /// Runs separate queries and projects the results in memory. Horarios, asignaciones and cargas
    /// all come from the same cursoMaterias list, so one CursoMateria yields one row in each with
    /// the same numeric suffix. For example, id 7 gives HOR-007, ASG-007 and CAR-007.
    /// </summary>
    public async Task<GestionAcademicaDto> ObtenerAsync()
    {
        // The order here (grade Orden, then subject name) sets the index used for default Dia,
        // Hora, Aula and Horas. Changing the order changes the defaults shown for rows with no
        // stored metadata.
        var cursoMaterias = await _context.CursoMaterias
            .AsNoTracking()
            .Include(cm => cm.Curso).ThenInclude(c => c.Grado)
            .Include(cm => cm.Curso).ThenInclude(c => c.Seccion)
            .Include(cm => cm.Curso!.PeriodoEscolar)
            .Include(cm => cm.Materia)
            .Include(cm => cm.Docente)
            .OrderBy(cm => cm.Curso != null && cm.Curso.Grado != null ? cm.Curso.Grado.Orden : 0)
            .ThenBy(cm => cm.Materia != null ? cm.Materia.Nombre : string.Empty)
            .ToListAsync();

        var evaluacionesEntidad = await _context.Evaluaciones
            .AsNoTracking()
            .Include(e => e.CursoMateria).ThenInclude(cm => cm.Materia)
            .Include(e => e.CursoMateria).ThenInclude(cm => cm.Docente)
            .Include(e => e.TipoEvaluacion)
            .OrderBy(e => e.Fecha)
            .ToListAsync();

        var planes = await ObtenerConfiguracionesAsync<GestionPlanificacionDto>("GESTION_PLAN_");
        var competenciasGuardadas = await ObtenerConfiguracionesAsync<GestionCompetenciaDto>("GESTION_COMPETENCIA_");
        var indicadoresGuardados = await ObtenerConfiguracionesAsync<GestionIndicadorDto>("GESTION_INDICADOR_");

        // Stored metadata wins over the index defaults. For example, the third row (index 2) with
        // no metadata gets Dia "Miercoles", Hora "10:00 - 11:00" and Aula "A-103".
        var horarios = cursoMaterias.Select((cm, index) => new GestionHorarioDto
        {
            Codigo = $"HOR-{cm.CursoMateriaId:000}",
            Grado = NombreCurso(cm),
            Materia = cm.Materia?.Nombre ?? string.Empty,
            Docente = NombreDocente(cm),
            Dia = LeerMeta(cm, "Dia", DiaPorIndice(index)),
            Hora = LeerMeta(cm, "Hora", HoraPorIndice(index)),
            Aula = LeerMeta(cm, "Aula", $"A-{101 + index:000}"),
            Estado = cm.Activo ? "Activo" : "Inactivo"
        }).ToList();

        var asignaciones = cursoMaterias.Select((cm, index) => new GestionAsignacionDto
        {
            Codigo = $"ASG-{cm.CursoMateriaId:000}",
            Docente = NombreDocente(cm),
            Materia = cm.Materia?.Nombre ?? string.Empty,
            Grado = NombreCurso(cm),
            AnoEscolar = cm.Curso?.PeriodoEscolar?.Nombre ?? string.Empty,
            Estado = cm.Activo ? "Activa" : "Inactiva"
        }).ToList();

        var cargas = cursoMaterias.Select((cm, index) => new GestionCargaDto
        {
            Codigo = $"CAR-{cm.CursoMateriaId:000}",
            Docente = NombreDocente(cm),
            Materia = cm.Materia?.Nombre ?? string.Empty,
            HorasSemanales = int.TryParse(LeerMeta(cm, "Horas", string.Empty), out var horas) ? horas : 4 + index,
            Periodo = cm.Curso?.PeriodoEscolar?.Nombre ?? string.Empty,
            Estado = cm.Activo ? "Activa" : "Inactiva"
        }).ToList();

        // Only the exact text "Estado: Inactiva" reads as inactive. Any other stored status is
        // ignored and replaced by a date test: an evaluation saved as "Borrador" but dated
        // yesterday reads as "Publicada".
        var evaluaciones = evaluacionesEntidad.Select(e => new GestionEvaluacionDto
        {
            Codigo = $"EVA-{e.EvaluacionId:000}",
            Titulo = e.Titulo,
            Materia = e.CursoMateria?.Materia?.Nombre ?? string.Empty,
            Fecha = e.Fecha,
            Valor = e.PuntajeMaximo,
            Estado = e.Descripcion == "Estado: Inactiva" ? "Inactiva" : e.Fecha.Date <= DateTime.Today ? "Publicada" : "Borrador"
        }).ToList();

        // Generated competencies are numbered by position and alternate Fundamental and
        // Especifica. They are used only when nothing is stored, so a single stored competency
        // replaces every generated one.
        var competenciasGeneradas = cursoMaterias.Select((cm, index) => new GestionCompetenciaDto
        {
            Codigo = $"COM-{index + 1:000}",
            Nombre = $"Competencia de {cm.Materia?.Nombre ?? "Materia"}",
            Tipo = index % 2 == 0 ? "Fundamental" : "Especifica",
            Area = cm.Materia?.Nombre ?? string.Empty,
            Estado = "Activa"
        }).ToList();
        var competencias = competenciasGuardadas.Count > 0 ? competenciasGuardadas : competenciasGeneradas;

        // Built from whichever competency list was chosen. With stored competencies but no stored
        // indicators, the generated indicators carry the stored competency names.
        var indicadoresGenerados = competencias.Select((c, index) => new GestionIndicadorDto
        {
            Codigo = $"IND-{index + 1:000}",
            Competencia = c.Nombre,
            Descripcion = "Indicador generado desde la configuración académica de PRIBEREN_DB.",
            NivelLogro = index % 2 == 0 ? "Logrado" : "En Proceso",
            Estado = "Activo"
        }).ToList();
        var indicadores = indicadoresGuardados.Count > 0 ? indicadoresGuardados : indicadoresGenerados;

        // Joins and trims names in the same format as NombreDocente and ObtenerOCrearDocenteAsync.
        // A value picked from this list therefore matches the existing teacher when it is saved
        // back.
        var docentesActivos = await _context.Docentes
            .AsNoTracking()
            .Where(d => d.Activo)
            .OrderBy(d => d.Nombres)
            .ThenBy(d => d.Apellidos)
            .Select(d => (d.Nombres + " " + d.Apellidos).Trim())
            .ToListAsync();

        var materiasActivas = await _context.Materias
            .AsNoTracking()
            .Where(m => m.Activo)
            .OrderBy(m => m.Nombre)
            .Select(m => m.Nombre)
            .ToListAsync();

        // The label is "Grade Section", or the course Nombre when it has no grade.
        // SepararGradoSeccion splits this label back apart when it is saved.
        var cursosActivos = await _context.Cursos
            .AsNoTracking()
            .Include(c => c.Grado)
            .Include(c => c.Seccion)
            .Where(c => c.Activo)
            .OrderBy(c => c.Grado != null ? c.Grado.Orden : 0)
            .ThenBy(c => c.Seccion != null ? c.Seccion.Nombre : string.Empty)
            .Select(c => ((c.Grado != null ? c.Grado.Nombre : c.Nombre) + " " + (c.Seccion != null ? c.Seccion.Nombre : string.Empty)).Trim())
            .ToListAsync();

        // Newest period first.
        var periodosEscolares = await _context.PeriodosEscolares
            .AsNoTracking()
            .OrderByDescending(p => p.FechaInicio)
            .Select(p => p.Nombre)
            .ToListAsync();

        return new GestionAcademicaDto
        {
            DocentesActivos = docentesActivos,
            MateriasActivas = materiasActivas,
            CursosActivos = cursosActivos,
            PeriodosEscolares = periodosEscolares,
            Horarios = horarios,
            Asignaciones = asignaciones,
            Cargas = cargas,
            Planes = planes,
            Competencias = competencias,
            Indicadores = indicadores,
            Evaluaciones = evaluaciones,
            Escalas = await ObtenerEscalasAsync()
        };
    }

    /// <summary>
    /// The serializable transaction also covers the saves made by the get-or-create helpers, so
    /// subjects, courses or teachers created here are undone on failure. No period text is passed,
    /// so a non-empty Grado resolves its course within the period named "Período General".
    /// </summary>
    public async Task GuardarHorarioAsync(GestionHorarioDto dto)
    {
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var cursoMateria = await ObtenerOCrearCursoMateriaAsync(dto.Codigo, dto.Grado, dto.Materia, dto.Docente, string.Empty);
            cursoMateria.Activo = dto.Estado.Equals("Activo", StringComparison.OrdinalIgnoreCase);
            // Merges Dia, Hora and Aula into the existing metadata, and keeps other keys such as
            // Horas written by GuardarCargaAsync. On the first save it starts from the subject's
            // description. Materia is always set by ObtenerOCrearCursoMateriaAsync, so the
            // null-forgiving access holds.
            cursoMateria.Descripcion = MezclarMeta(cursoMateria.Descripcion ?? cursoMateria.Materia!.Descripcion, new Dictionary<string, string>
            {
                ["Dia"] = dto.Dia,
                ["Hora"] = dto.Hora,
                ["Aula"] = dto.Aula
            });
            // The first save assigns CursoMateriaId to a new row, so the audit entry records the
            // real id. The second save persists the audit row before the commit.
            await _context.SaveChangesAsync();
            RegistrarAuditoria("Guardar horario", "CursoMaterias", cursoMateria.CursoMateriaId.ToString(CultureInfo.InvariantCulture), dto);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task GuardarAsignacionAsync(GestionAsignacionDto dto)
    {
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // AnoEscolar is passed as the period text, so a non-empty value resolves or creates
            // the course in that period.
            var cursoMateria = await ObtenerOCrearCursoMateriaAsync(dto.Codigo, dto.Grado, dto.Materia, dto.Docente, dto.AnoEscolar);
            cursoMateria.Activo = dto.Estado.Equals("Activa", StringComparison.OrdinalIgnoreCase)
                || dto.Estado.Equals("Activo", StringComparison.OrdinalIgnoreCase);
            await _context.SaveChangesAsync();
            RegistrarAuditoria("Guardar asignacion docente", "CursoMaterias", cursoMateria.CursoMateriaId.ToString(CultureInfo.InvariantCulture), dto);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task GuardarCargaAsync(GestionCargaDto dto)
    {
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // For an existing code, both grade and period are passed empty, so the course is not
            // resolved and the current one is kept. For a new code, a non-empty Periodo resolves
            // the course "Grado General A" in that period. If both are empty, it falls to "Período
            // General".
            var cursoMateria = await ObtenerOCrearCursoMateriaAsync(dto.Codigo, string.Empty, dto.Materia, dto.Docente, ExtraerId(dto.Codigo) > 0 ? string.Empty : dto.Periodo);
            cursoMateria.Activo = dto.Estado.Equals("Activa", StringComparison.OrdinalIgnoreCase)
                || dto.Estado.Equals("Activo", StringComparison.OrdinalIgnoreCase);
            cursoMateria.Descripcion = MezclarMeta(cursoMateria.Descripcion ?? cursoMateria.Materia!.Descripcion, new Dictionary<string, string>
            {
                ["Horas"] = Math.Max(1, dto.HorasSemanales).ToString(CultureInfo.InvariantCulture)
            });
            await _context.SaveChangesAsync();
            RegistrarAuditoria("Guardar carga academica", "CursoMaterias", cursoMateria.CursoMateriaId.ToString(CultureInfo.InvariantCulture), dto);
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
    /// Plans, competencies and indicators are stored only as JSON configuration. They run with no
    /// transaction, and GuardarConfiguracionAsync does its own save and audit.
    /// </summary>
    public Task GuardarPlanAsync(GestionPlanificacionDto dto)
    {
        DemandWrite();
        return GuardarConfiguracionAsync("GESTION_PLAN_", dto.Codigo, dto);
    }

    public Task GuardarCompetenciaAsync(GestionCompetenciaDto dto)
    {
        DemandWrite();
        return GuardarConfiguracionAsync("GESTION_COMPETENCIA_", dto.Codigo, dto);
    }

    public Task GuardarIndicadorAsync(GestionIndicadorDto dto)
    {
        DemandWrite();
        return GuardarConfiguracionAsync("GESTION_INDICADOR_", dto.Codigo, dto);
    }

    public async Task GuardarEvaluacionAsync(GestionEvaluacionDto dto)
    {
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // Only the subject is given, so the search picks the first CursoMateria of that
            // subject. If none exists, a new one is created in "Grado General A" of "Período
            // General". A blank subject becomes "Materia General" and always gets a new link.
            var cursoMateria = await ObtenerOCrearCursoMateriaAsync(string.Empty, string.Empty, dto.Materia, string.Empty, string.Empty);
            // Every saved evaluation is given the "General" type; the 100 is used only when that
            // type is created.
            var tipo = await ObtenerTipoEvaluacionAsync("General", 100);
            var id = ExtraerId(dto.Codigo);
            var evaluacion = id > 0
                ? await _context.Evaluaciones.Include(e => e.CursoMateria).FirstOrDefaultAsync(e => e.EvaluacionId == id)
                : null;

            if (evaluacion == null)
            {
                evaluacion = new Evaluacion();
                _context.Evaluaciones.Add(evaluacion);
            }

            // An existing evaluation keeps its course link unless the subject changed. A new
            // evaluation has no loaded link, so it is always attached.
            if (evaluacion.CursoMateria == null || evaluacion.CursoMateria.MateriaId != cursoMateria.MateriaId)
            {
                evaluacion.CursoMateriaId = cursoMateria.CursoMateriaId;
            }
            evaluacion.TipoEvaluacionId = tipo.TipoEvaluacionId;
            evaluacion.Titulo = dto.Titulo.Trim();
            evaluacion.Fecha = dto.Fecha;
            evaluacion.PuntajeMaximo = dto.Valor;
            // The status lives in Descripcion as "Estado: X". ObtenerAsync recognises only
            // "Estado: Inactiva" from this text.
            evaluacion.Descripcion = "Estado: " + dto.Estado;

            await _context.SaveChangesAsync();
            RegistrarAuditoria("Guardar evaluacion", "Evaluaciones", evaluacion.EvaluacionId.ToString(CultureInfo.InvariantCulture), dto);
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
    /// A scale is a TipoEvaluacion row plus a JSON copy. It is looked up by the id in its code, or
    /// by its literal name when the code has no id. Only Hasta reaches Porcentaje; Desde and
    /// Resultado survive only in the JSON.
    /// </summary>
    public async Task GuardarEscalaAsync(GestionEscalaDto dto)
    {
        DemandWrite();
        var id = ExtraerId(dto.Codigo);
        var escala = id > 0
            ? await _context.TiposEvaluacion.FirstOrDefaultAsync(t => t.TipoEvaluacionId == id)
            : await _context.TiposEvaluacion.FirstOrDefaultAsync(t => t.Nombre == dto.Literal);

        if (escala == null)
        {
            escala = new TipoEvaluacion();
            _context.TiposEvaluacion.Add(escala);
        }

        escala.Nombre = dto.Literal.Trim();
        escala.Porcentaje = dto.Hasta;
        escala.Activo = dto.Estado.Equals("Activa", StringComparison.OrdinalIgnoreCase)
            || dto.Estado.Equals("Activo", StringComparison.OrdinalIgnoreCase);

        await _context.SaveChangesAsync();
        // A new scale takes its code from the generated id, so id 5 becomes "ESC-005". The code is
        // written back into the dto so the JSON key, body and audit all carry it, and the stored
        // key becomes "GESTION_ESCALA_ESC-005".
        dto.Codigo = string.IsNullOrWhiteSpace(dto.Codigo) ? $"ESC-{escala.TipoEvaluacionId:000}" : dto.Codigo;
        // Passing false only tracks the configuration row. The save on the next line persists it,
        // and the audit row is saved separately after it.
        await GuardarConfiguracionAsync(
            "GESTION_ESCALA_",
            dto.Codigo,
            dto,
            false);

        await _context.SaveChangesAsync();
        RegistrarAuditoria("Guardar escala", "TiposEvaluacion", escala.TipoEvaluacionId.ToString(CultureInfo.InvariantCulture), dto);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Any prefix works, because ExtraerId reads only the digits after the last dash: "ASG-007" and
    /// "HOR-007" both target id 7. Throws when no row has that id.
    /// </summary>
    public async Task DesactivarCursoMateriaAsync(string codigo)
    {
        DemandWrite();
        var id = ExtraerId(codigo);
        var cursoMateria = await _context.CursoMaterias.FirstOrDefaultAsync(cm => cm.CursoMateriaId == id);
        if (cursoMateria == null)
        {
            throw new InvalidOperationException("Debe seleccionar una asignación válida.");
        }

        cursoMateria.Activo = false;
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Desactivar curso materia", "CursoMaterias", cursoMateria.CursoMateriaId.ToString(CultureInfo.InvariantCulture), new { Codigo = codigo, cursoMateria.CursoMateriaId, cursoMateria.Activo });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// The inactive text differs by type: "Inactivo" for plans and indicators, "Inactiva" for
    /// competencies and scales.
    /// </summary>
    public Task DesactivarPlanAsync(string codigo)
    {
        DemandWrite();
        return CambiarEstadoConfiguracionAsync("GESTION_PLAN_", codigo, "Inactivo");
    }

    public Task DesactivarCompetenciaAsync(string codigo)
    {
        DemandWrite();
        return CambiarEstadoConfiguracionAsync("GESTION_COMPETENCIA_", codigo, "Inactiva");
    }

    public Task DesactivarIndicadorAsync(string codigo)
    {
        DemandWrite();
        return CambiarEstadoConfiguracionAsync("GESTION_INDICADOR_", codigo, "Inactivo");
    }

    /// <summary>
    /// Deactivation is soft. It overwrites Descripcion with the marker that ObtenerAsync checks,
    /// which discards any other description text.
    /// </summary>
    public async Task DesactivarEvaluacionAsync(string codigo)
    {
        DemandWrite();
        var id = ExtraerId(codigo);
        var evaluacion = await _context.Evaluaciones.FirstOrDefaultAsync(e => e.EvaluacionId == id);
        if (evaluacion == null)
        {
            throw new InvalidOperationException("Debe seleccionar una evaluación válida.");
        }

        evaluacion.Descripcion = "Estado: Inactiva";
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Desactivar evaluacion", "Evaluaciones", evaluacion.EvaluacionId.ToString(CultureInfo.InvariantCulture), new { Codigo = codigo, evaluacion.EvaluacionId, Estado = "Inactiva" });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// The same code serves as the id source and as the configuration key suffix, so "ESC-005"
    /// targets TipoEvaluacion 5 and key "GESTION_ESCALA_ESC-005". When no type row exists, the
    /// configuration update still runs and throws if the key is missing. The save inside
    /// CambiarEstadoConfiguracionAsync also persists the Activo change.
    /// </summary>
    public async Task DesactivarEscalaAsync(string codigo)
    {
        DemandWrite();
        var id = ExtraerId(codigo);
        var escala = await _context.TiposEvaluacion.FirstOrDefaultAsync(t => t.TipoEvaluacionId == id);
        if (escala != null)
        {
            escala.Activo = false;
        }
        if (escala == null || await _context.ConfiguracionSistema.AnyAsync(c => c.Clave == "GESTION_ESCALA_" + codigo))
        {
            await CambiarEstadoConfiguracionAsync("GESTION_ESCALA_", codigo, "Inactiva");
        }
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Desactivar escala", "TiposEvaluacion", codigo, new { Codigo = codigo, Estado = "Inactiva" });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Runs before any read or change in each public write. The permission check comes before the
    /// write-access guard.
    /// </summary>
    private void DemandWrite()
    {
        _permissions.Demand("ACADEMICO_GESTION_ADMIN");
        _writeGuard.DemandWriteAccess();
    }

    /// <summary>
    /// Only adds the audit row to the context; the caller must save afterwards. The new value is
    /// the JSON of the given object, stamped with local time and the machine name.
    /// </summary>
    private void RegistrarAuditoria(string accion, string tabla, string registroId, object valorNuevo)
    {
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.UsuarioId,
            Modulo = "Gestion Academica",
            Accion = accion,
            TablaAfectada = tabla,
            RegistroId = registroId,
            ValorNuevo = JsonSerializer.Serialize(valorNuevo),
            Equipo = Environment.MachineName,
            Fecha = DateTime.Now
        });
    }

    /// <summary>
    /// Joins only the non-blank parts: grade "5to" with section "B" gives "5to B", and a missing
    /// section gives "5to".
    /// </summary>
    private static string NombreCurso(CursoMateria cursoMateria)
    {
        var grado = cursoMateria.Curso?.Grado?.Nombre ?? string.Empty;
        var seccion = cursoMateria.Curso?.Seccion?.Nombre ?? string.Empty;
        return string.Join(" ", new[] { grado, seccion }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    private static string NombreDocente(CursoMateria cursoMateria)
    {
        var docente = cursoMateria.Docente;
        return docente == null ? string.Empty : (docente.Nombres + " " + docente.Apellidos).Trim();
    }

    /// <summary>
    /// Resolves the link in this order: by the id in the code, then by subject plus any given
    /// course and teacher, then by creating a new one. The subject, course and teacher lookups run
    /// first and may save new rows even when an existing link is found. A course and teacher that
    /// are not supplied are left unchanged, while the subject is always replaced. A new link is
    /// returned unsaved, so the caller saves it.
    /// </summary>
    private async Task<CursoMateria> ObtenerOCrearCursoMateriaAsync(string codigo, string gradoTexto, string materiaTexto, string docenteTexto, string periodoTexto)
    {
        var id = ExtraerId(codigo);
        var materia = await ObtenerOCrearMateriaAsync(materiaTexto);
        var curso = !string.IsNullOrWhiteSpace(gradoTexto) || !string.IsNullOrWhiteSpace(periodoTexto)
            ? await ObtenerOCrearCursoAsync(gradoTexto, periodoTexto)
            : null;
        var requiereDocente = !string.IsNullOrWhiteSpace(docenteTexto);
        var docente = requiereDocente ? await ObtenerOCrearDocenteAsync(docenteTexto) : null;

        var cursoMateria = id > 0
            ? await _context.CursoMaterias.Include(cm => cm.Curso).Include(cm => cm.Materia).Include(cm => cm.Docente).FirstOrDefaultAsync(cm => cm.CursoMateriaId == id)
            : null;

        // The fallback search is skipped for a blank subject, so a blank subject with no matching
        // id always creates a new link.
        if (cursoMateria == null && !string.IsNullOrWhiteSpace(materiaTexto))
        {
            var query = _context.CursoMaterias
                .Include(cm => cm.Curso)
                .Include(cm => cm.Materia)
                .Include(cm => cm.Docente)
                .Where(cm => cm.MateriaId == materia.MateriaId);
            if (curso != null)
            {
                query = query.Where(cm => cm.CursoId == curso.CursoId);
            }
            if (docente != null)
            {
                query = query.Where(cm => cm.DocenteId == docente.DocenteId);
            }
            cursoMateria = await query.FirstOrDefaultAsync();
        }

        if (cursoMateria == null)
        {
            cursoMateria = new CursoMateria();
            _context.CursoMaterias.Add(cursoMateria);
            // A new link needs a course. With no grade or period text, this resolves "Grado
            // General A" in "Período General".
            curso ??= await ObtenerOCrearCursoAsync(gradoTexto, periodoTexto);
        }

        if (curso != null)
        {
            cursoMateria.CursoId = curso.CursoId;
            cursoMateria.Curso = curso;
        }
        cursoMateria.MateriaId = materia.MateriaId;
        cursoMateria.Materia = materia;
        if (docente != null)
        {
            cursoMateria.DocenteId = docente.DocenteId;
            cursoMateria.Docente = docente;
        }

        return cursoMateria;
    }

    /// <summary>
    /// Matches the exact trimmed name, and a blank name means "Materia General". A new subject is
    /// saved at once so its MateriaId can be used.
    /// </summary>
    private async Task<Materia> ObtenerOCrearMateriaAsync(string nombre)
    {
        var materiaNombre = string.IsNullOrWhiteSpace(nombre) ? "Materia General" : nombre.Trim();
        var materia = await _context.Materias.FirstOrDefaultAsync(m => m.Nombre == materiaNombre);
        if (materia != null)
        {
            return materia;
        }

        materia = new Materia { Codigo = await ObtenerSiguienteCodigoMateriaAsync(), Nombre = materiaNombre, Activo = true };
        _context.Materias.Add(materia);
        await _context.SaveChangesAsync();
        return materia;
    }

    /// <summary>
    /// Reads every existing subject code and asks EntityCodeGenerator for the next "MAT-" code with
    /// width 4.
    /// </summary>
    private async Task<string> ObtenerSiguienteCodigoMateriaAsync()
    {
        var codigos = await _context.Materias
            .AsNoTracking()
            .Select(m => m.Codigo)
            .ToListAsync();
        return EntityCodeGenerator.NextSequentialCode("MAT-", codigos, 4);
    }

    /// <summary>
    /// Matches the trimmed full name against the trimmed "Nombres Apellidos". For a new teacher,
    /// the first word becomes Nombres and the remaining words become Apellidos, so a three-word
    /// name puts the last two words in Apellidos.
    /// </summary>
    private async Task<Docente> ObtenerOCrearDocenteAsync(string nombreCompleto)
    {
        var nombre = nombreCompleto.Trim();
        var docente = await _context.Docentes.FirstOrDefaultAsync(d => (d.Nombres + " " + d.Apellidos).Trim() == nombre);
        if (docente != null)
        {
            return docente;
        }

        var partes = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var codigo = await ObtenerSiguienteCodigoDocenteAsync();
        docente = new Docente
        {
            CodigoDocente = codigo,
            Codigo = codigo,
            Nombres = partes.Length > 0 ? partes[0] : nombre,
            Apellidos = partes.Length > 1 ? string.Join(" ", partes.Skip(1)) : string.Empty,
            Estado = "Activo",
            Activo = true
        };
        _context.Docentes.Add(docente);
        await _context.SaveChangesAsync();
        return docente;
    }

    /// <summary>
    /// Uses Codigo for teachers whose CodigoDocente is empty, so both code fields count when
    /// picking the next "DOC-" code.
    /// </summary>
    private async Task<string> ObtenerSiguienteCodigoDocenteAsync()
    {
        var codigos = await _context.Docentes
            .AsNoTracking()
            .Select(d => d.CodigoDocente != string.Empty ? d.CodigoDocente : d.Codigo)
            .ToListAsync();
        return EntityCodeGenerator.NextSequentialCode("DOC-", codigos, 4);
    }

    /// <summary>
    /// A course is identified by its period, grade and section together. Grade must come before
    /// section because sections are looked up within a grade.
    /// </summary>
    private async Task<Curso> ObtenerOCrearCursoAsync(string gradoTexto, string periodoTexto)
    {
        var periodo = await ObtenerOCrearPeriodoAsync(periodoTexto);
        var (gradoNombre, seccionNombre) = SepararGradoSeccion(gradoTexto);
        var grado = await ObtenerOCrearGradoAsync(gradoNombre);
        var seccion = await ObtenerOCrearSeccionAsync(grado, seccionNombre);

        var curso = await _context.Cursos.FirstOrDefaultAsync(c => c.PeriodoEscolarId == periodo.PeriodoEscolarId && c.GradoId == grado.GradoId && c.SeccionId == seccion.SeccionId);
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
    /// A new period runs from 1 August of its start year to 30 June of the next year. The start
    /// year comes from InscripcionService.ObtenerAnioInicio, with the current year passed as the
    /// fallback.
    /// </summary>
    private async Task<PeriodoEscolar> ObtenerOCrearPeriodoAsync(string nombre)
    {
        var periodoNombre = string.IsNullOrWhiteSpace(nombre) ? "Período General" : nombre.Trim();
        var periodo = await _context.PeriodosEscolares.FirstOrDefaultAsync(p => p.Nombre == periodoNombre);
        if (periodo != null)
        {
            return periodo;
        }

        var anioInicio = InscripcionService.ObtenerAnioInicio(periodoNombre, DateTime.Today.Year);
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
    /// A new grade goes under the "General" level with Orden equal to the count plus 1. With 6
    /// grades it gets 7, so it sorts after the existing ones in ObtenerAsync.
    /// </summary>
    private async Task<Grado> ObtenerOCrearGradoAsync(string nombre)
    {
        var gradoNombre = string.IsNullOrWhiteSpace(nombre) ? "Grado General" : nombre.Trim();
        var grado = await _context.Grados.FirstOrDefaultAsync(g => g.Nombre == gradoNombre);
        if (grado != null)
        {
            return grado;
        }

        var nivel = await ObtenerOCrearNivelAsync("General");
        grado = new Grado
        {
            NivelAcademicoId = nivel.NivelAcademicoId,
            Nombre = gradoNombre,
            Orden = await _context.Grados.CountAsync() + 1,
            Activo = true
        };
        _context.Grados.Add(grado);
        await _context.SaveChangesAsync();
        return grado;
    }

    private async Task<NivelAcademico> ObtenerOCrearNivelAsync(string nombre)
    {
        var nivel = await _context.NivelesAcademicos.FirstOrDefaultAsync(n => n.Nombre == nombre);
        if (nivel != null)
        {
            return nivel;
        }

        nivel = new NivelAcademico
        {
            Nombre = nombre,
            Orden = await _context.NivelesAcademicos.CountAsync() + 1,
            Activo = true
        };
        _context.NivelesAcademicos.Add(nivel);
        await _context.SaveChangesAsync();
        return nivel;
    }

    /// <summary>
    /// Sections are scoped to their grade, so "A" in two grades is two rows. A new section defaults
    /// to name "A" and capacity 30.
    /// </summary>
    private async Task<Seccion> ObtenerOCrearSeccionAsync(Grado grado, string nombre)
    {
        var seccionNombre = string.IsNullOrWhiteSpace(nombre) ? "A" : nombre.Trim();
        var seccion = await _context.Secciones.FirstOrDefaultAsync(s => s.GradoId == grado.GradoId && s.Nombre == seccionNombre);
        if (seccion != null)
        {
            return seccion;
        }

        seccion = new Seccion
        {
            GradoId = grado.GradoId,
            Nombre = seccionNombre,
            Capacidad = 30,
            Activo = true
        };
        _context.Secciones.Add(seccion);
        await _context.SaveChangesAsync();
        return seccion;
    }

    /// <summary>
    /// Looks up by exact name; the percentage is used only when the type is created.
    /// </summary>
    private async Task<TipoEvaluacion> ObtenerTipoEvaluacionAsync(string nombre, decimal porcentaje)
    {
        var tipo = await _context.TiposEvaluacion.FirstOrDefaultAsync(t => t.Nombre == nombre);
        if (tipo != null)
        {
            return tipo;
        }

        tipo = new TipoEvaluacion { Nombre = nombre, Porcentaje = porcentaje, Activo = true };
        _context.TiposEvaluacion.Add(tipo);
        await _context.SaveChangesAsync();
        return tipo;
    }

    /// <summary>
    /// Uses stored JSON scales first, then TipoEvaluacion rows, then the four built-in bands. In
    /// the mapped rows, Porcentaje 65 reads "Reprobado" and 70 reads "Aprobado". Once any scale is
    /// stored, types created by evaluations no longer appear here.
    /// </summary>
    private async Task<List<GestionEscalaDto>> ObtenerEscalasAsync()
    {
        var configuradas = await ObtenerConfiguracionesAsync<GestionEscalaDto>("GESTION_ESCALA_");
        if (configuradas.Count > 0)
        {
            return configuradas;
        }

        var tipos = await _context.TiposEvaluacion.AsNoTracking().OrderBy(t => t.Nombre).ToListAsync();
        if (tipos.Count == 0)
        {
            return CrearEscalas();
        }

        return tipos.Select(t => new GestionEscalaDto
        {
            Codigo = $"ESC-{t.TipoEvaluacionId:000}",
            Literal = t.Nombre,
            Desde = 0,
            Hasta = t.Porcentaje,
            Resultado = t.Porcentaje >= 70 ? "Aprobado" : "Reprobado",
            Estado = t.Activo ? "Activa" : "Inactiva"
        }).ToList();
    }

    /// <summary>
    /// Orders by key, so generated codes such as 001 and 002 come out in sequence. Blank values are
    /// skipped. Malformed JSON makes JsonSerializer throw, which fails the whole read.
    /// </summary>
    private async Task<List<T>> ObtenerConfiguracionesAsync<T>(string prefijo)
    {
        var configuraciones = await _context.ConfiguracionSistema
            .AsNoTracking()
            .Where(c => c.Clave.StartsWith(prefijo))
            .OrderBy(c => c.Clave)
            .ToListAsync();

        var resultado = new List<T>();
        foreach (var configuracion in configuraciones)
        {
            if (string.IsNullOrWhiteSpace(configuracion.Valor))
            {
                continue;
            }

            var dto = JsonSerializer.Deserialize<T>(configuracion.Valor);
            if (dto != null)
            {
                resultado.Add(dto);
            }
        }

        return resultado;
    }

    /// <summary>
    /// A blank code becomes the count of keys with this prefix plus 1, so with 4 plans it becomes
    /// "004" under key "GESTION_PLAN_004". A given code is trimmed and used as-is, so "PLN-002"
    /// becomes "GESTION_PLAN_PLN-002". An existing key has its value replaced.
    /// </summary>
    private async Task GuardarConfiguracionAsync<T>(string prefijo, string codigo, T dto, bool guardarCambios = true)
    {
        var codigoFinal = string.IsNullOrWhiteSpace(codigo)
            ? (await _context.ConfiguracionSistema.CountAsync(c => c.Clave.StartsWith(prefijo)) + 1).ToString("000", CultureInfo.InvariantCulture)
            : codigo.Trim();

        // Each configuration row needs an InstitucionId; the first institution found is used.
        var institucion = await ObtenerOCrearInstitucionAsync();
        var clave = prefijo + codigoFinal;
        var configuracion = await _context.ConfiguracionSistema.FirstOrDefaultAsync(c => c.Clave == clave);
        if (configuracion == null)
        {
            configuracion = new ConfiguracionSistema
            {
                InstitucionId = institucion.InstitucionId,
                Clave = clave,
                FechaCreacion = DateTime.Now
            };
            _context.ConfiguracionSistema.Add(configuracion);
        }

        var nodo = JsonSerializer.SerializeToNode(dto);
        // Writes the generated code into the JSON only when the caller gave none. This lets a
        // later read return it.
        if (string.IsNullOrWhiteSpace(codigo) && nodo is JsonObject objeto)
        {
            objeto["Codigo"] = codigoFinal;
        }
        configuracion.Valor = nodo?.ToJsonString() ?? JsonSerializer.Serialize(dto);
        configuracion.Descripcion = "Gestión Académica";
        if (guardarCambios)
        {
            await _context.SaveChangesAsync();
            RegistrarAuditoria("Guardar configuracion academica", "ConfiguracionSistema", clave, dto!);
            await _context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Changes only Estado by turning the JSON into a name-to-value map and back. Throws when the
    /// key is missing or its value is blank.
    /// </summary>
    private async Task CambiarEstadoConfiguracionAsync(string prefijo, string codigo, string estado)
    {
        var configuracion = await _context.ConfiguracionSistema.FirstOrDefaultAsync(c => c.Clave == prefijo + codigo);
        if (configuracion == null || string.IsNullOrWhiteSpace(configuracion.Valor))
        {
            throw new InvalidOperationException("Debe seleccionar un registro válido.");
        }

        // ValorJson keeps strings, integers, decimals and booleans typed. Objects, arrays and null
        // are kept as their raw JSON text, which is written back as a string.
        using var document = JsonDocument.Parse(configuracion.Valor);
        var propiedades = document.RootElement.EnumerateObject()
            .ToDictionary(p => p.Name, p => ValorJson(p.Value));
        propiedades["Estado"] = estado;
        configuracion.Valor = JsonSerializer.Serialize(propiedades);
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Cambiar estado configuracion academica", "ConfiguracionSistema", configuracion.Clave, new { Codigo = codigo, Estado = estado });
        await _context.SaveChangesAsync();
    }

    private async Task<Institucion> ObtenerOCrearInstitucionAsync()
    {
        var institucion = await _context.Instituciones.FirstOrDefaultAsync();
        if (institucion != null)
        {
            return institucion;
        }

        institucion = new Institucion { Nombre = "PRIBEREN", Activo = true };
        _context.Instituciones.Add(institucion);
        await _context.SaveChangesAsync();
        return institucion;
    }

    /// <summary>
    /// The last word counts as a section only if it has at most 2 characters. "Primero B" gives
    /// ("Primero", "B"), while "Primero" and "Primero Basico" both keep the whole text with section
    /// "A".
    /// </summary>
    private static (string Grado, string Seccion) SepararGradoSeccion(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return ("Grado General", "A");
        }

        var partes = texto.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length < 2)
        {
            return (texto.Trim(), "A");
        }

        var seccion = partes[^1];
        return seccion.Length <= 2
            ? (string.Join(" ", partes.Take(partes.Length - 1)), seccion)
            : (texto.Trim(), "A");
    }

    /// <summary>
    /// Integers are tried before decimals, so 4 stays an int and 4.5 becomes a decimal.
    /// </summary>
    private static object ValorJson(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number when value.TryGetInt32(out var numero) => numero,
            JsonValueKind.Number when value.TryGetDecimal(out var decimalValor) => decimalValor,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => value.GetRawText()
        };
    }

    /// <summary>
    /// Keys are matched case-insensitively, and the first match wins. Only the first colon splits a
    /// segment, so "Hora: 08:00 - 09:00" yields "08:00 - 09:00". The subject's description is used
    /// only when the link's own Descripcion is null, not when it is empty.
    /// </summary>
    private static string LeerMeta(CursoMateria cursoMateria, string clave, string valorDefecto)
    {
        var descripcion = cursoMateria.Descripcion ?? cursoMateria.Materia?.Descripcion;
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            return valorDefecto;
        }
        foreach (var parte in descripcion.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var valor = parte.Split(':', 2);
            if (valor.Length == 2 && valor[0].Trim().Equals(clave, StringComparison.OrdinalIgnoreCase))
            {
                return valor[1].Trim();
            }
        }
        return valorDefecto;
    }

    /// <summary>
    /// Later duplicate keys and the new values overwrite earlier ones. Segments without a colon are
    /// dropped, and the result is rebuilt as "Dia: Lunes; Hora: ...".
    /// </summary>
    private static string MezclarMeta(string? descripcion, Dictionary<string, string> valores)
    {
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(descripcion))
        {
            foreach (var parte in descripcion.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var valor = parte.Split(':', 2);
                if (valor.Length == 2)
                {
                    resultado[valor[0].Trim()] = valor[1].Trim();
                }
            }
        }
        foreach (var (clave, valor) in valores)
        {
            resultado[clave] = valor;
        }
        return string.Join("; ", resultado.Select(x => $"{x.Key}: {x.Value}"));
    }

    /// <summary>
    /// Parses the last dash-separated segment, so "HOR-012" gives 12, "7" gives 7, and blank or
    /// non-numeric input gives 0, which callers treat as new.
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
    /// Cycles through five weekdays, so index 5 returns "Lunes" again.
    /// </summary>
    private static string DiaPorIndice(int index)
    {
        string[] dias = ["Lunes", "Martes", "Miercoles", "Jueves", "Viernes"];
        return dias[index % dias.Length];
    }

    /// <summary>
    /// One hour per index starting at 8, so index 0 gives "08:00 - 09:00" and index 3 gives "11:00
    /// - 12:00".
    /// </summary>
    private static string HoraPorIndice(int index)
    {
        var inicio = 8 + index;
        return $"{inicio:00}:00 - {inicio + 1:00}:00";
    }

    /// <summary>
    /// Four fixed bands covering 0 to 100, returned only when neither stored scales nor evaluation
    /// types exist.
    /// </summary>
    private static List<GestionEscalaDto> CrearEscalas()
    {
        return
        [
            new() { Codigo = "ESC-001", Literal = "A", Desde = 90, Hasta = 100, Resultado = "Aprobado", Estado = "Activa" },
            new() { Codigo = "ESC-002", Literal = "B", Desde = 80, Hasta = 89, Resultado = "Aprobado", Estado = "Activa" },
            new() { Codigo = "ESC-003", Literal = "C", Desde = 70, Hasta = 79, Resultado = "Aprobado", Estado = "Activa" },
            new() { Codigo = "ESC-004", Literal = "F", Desde = 0, Hasta = 69, Resultado = "Reprobado", Estado = "Activa" }
        ];
    }
}
