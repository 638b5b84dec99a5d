/*
 * Serves the grades module: it loads students, courses, subjects, grade records, evaluations and
 * the competence, indicator and scale catalogs into one DTO, and saves or deletes each of them.
 * Grade records and evaluations go through Entity Framework inside ExecuteEfWithAuditAsync, which
 * opens a serializable transaction, runs the change, adds an audit row and commits. Along that
 * path, missing subjects, courses, periods, levels, grades, sections and evaluation types are
 * created on the fly. Competences, indicators and scales are written with parameterized SQL
 * through ExecuteWithAuditAsync on the context's own connection, with the audit insert in the same
 * transaction. Reads need the module permission, and writes also pass the write-access guard
 * first.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

public class CalificacionService
{
    /// <summary>
    /// One context serves both the LINQ queries and the raw ADO.NET commands, which borrow its
    /// connection through GetDbConnection.
    /// </summary>
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    /// <summary>
    /// Supplies the permission check and the UsuarioId written into every audit row.
    /// </summary>
    private readonly CurrentUserSession _session;

    public CalificacionService(PriberenDbContext context, WriteAccessGuard writeGuard, CurrentUserSession session)
    {
        _context = context;
        _writeGuard = writeGuard;
        _session = session;
    }

    /// <summary>
    /// Only the module permission is demanded here, not write access, so read-only sessions can
    /// still load the screen. The queries run one after another on the same context, because a
    /// DbContext does not allow concurrent operations.
    /// </summary>
    public async Task<CalificacionesModuloDto> ObtenerAsync()
    {
        DemandPermission();

        // Grade records come with their student and with the evaluation's subject and course, so
        // MapCalificacion can fill in names without lazy loading. They are ordered by first names
        // only.
        var calificaciones = await _context.Calificaciones
            .AsNoTracking()
            .Include(c => c.Estudiante)
            .Include(c => c.Evaluacion).ThenInclude(e => e.CursoMateria).ThenInclude(cm => cm.Materia)
            .Include(c => c.Evaluacion).ThenInclude(e => e.CursoMateria).ThenInclude(cm => cm.Curso)
            .OrderBy(c => c.Estudiante.Nombres)
            .ToListAsync();

        var evaluaciones = await _context.Evaluaciones
            .AsNoTracking()
            .Include(e => e.TipoEvaluacion)
            .Include(e => e.CursoMateria).ThenInclude(cm => cm.Materia)
            .OrderByDescending(e => e.Fecha)
            .ToListAsync();

        var estudiantes = await _context.Estudiantes
            .AsNoTracking()
            .Where(e => e.Activo)
            .OrderBy(e => e.Nombres)
            .ThenBy(e => e.Apellidos)
            .ToListAsync();

        // Each student becomes "CODE - Nombres Apellidos", or just the name when the code is
        // blank. ObtenerEstudianteRequeridoAsync later parses this same format back into a code.
        var estudiantesActivos = estudiantes
            .Select(FormatearEstudiante)
            .ToList();

        var materiasActivas = await _context.Materias
            .AsNoTracking()
            .Where(m => m.Activo)
            .OrderBy(m => m.Nombre)
            .Select(m => m.Nombre)
            .ToListAsync();

        // Courses without a grade sort as order 0. The display text is the grade name, or the
        // course name when there is no grade, plus the section name, trimmed. For example, grade
        // "3ro" and section "A" give "3ro A". ObtenerOCrearCursoAsync matches against this same
        // expression.
        var cursosActivos = await _context.Cursos
            .AsNoTracking()
            .Include(c => c.Grado)
            .Include(c => c.Seccion)
            .Where(c => c.Activo)
            .OrderBy(c => c.Grado != null ? c.Grado.Orden : 0)
            .ThenBy(c => c.Seccion != null ? c.Seccion.Nombre : string.Empty)
            .Select(c => ((c.Grado != null ? c.Grado.Nombre : c.Nombre) + " " + (c.Seccion != null ? c.Seccion.Nombre : string.Empty)).Trim())
            .ToListAsync();

        // The three catalog lists are read with raw SQL on the shared connection, one after
        // another, after the EF queries have finished.
        return new CalificacionesModuloDto
        {
            EstudiantesActivos = estudiantesActivos,
            CursosActivos = cursosActivos,
            MateriasActivas = materiasActivas,
            Registros = calificaciones.Select(MapCalificacion).ToList(),
            Evaluaciones = evaluaciones.Select(MapEvaluacion).ToList(),
            Competencias = await ObtenerCompetenciasAsync(),
            Indicadores = await ObtenerIndicadoresAsync(),
            Escalas = await ObtenerEscalasAsync()
        };
    }

    /// <summary>
    /// Saves one student's grade for a course and subject. When CalificacionId is 0 it acts as an
    /// upsert: an existing row for the same student and the course-subject's shared evaluation is
    /// updated rather than duplicated.
    /// </summary>
    public async Task GuardarCalificacionAsync(CalificacionRegistroDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // Text fields are checked against maximum lengths of 250 and 150, and each of the three
        // scores goes through ValidateScore, all before any database work or access check.
        CalificacionesCatalogValidator.ValidateRequired(dto.Estudiante, nameof(dto.Estudiante), 250);
        CalificacionesCatalogValidator.ValidateRequired(dto.Curso, nameof(dto.Curso), 150);
        CalificacionesCatalogValidator.ValidateRequired(dto.Materia, nameof(dto.Materia), 150);
        CalificacionesCatalogValidator.ValidateScore(dto.Tareas, nameof(dto.Tareas));
        CalificacionesCatalogValidator.ValidateScore(dto.Practicas, nameof(dto.Practicas));
        CalificacionesCatalogValidator.ValidateScore(dto.Examen, nameof(dto.Examen));

        await ExecuteEfWithAuditAsync(async () =>
        {
            // Resolution order matters: the student must already exist, while the evaluation and
            // its course-subject, subject and course may be created and saved inside this same
            // transaction.
            var estudiante = await ObtenerEstudianteRequeridoAsync(dto.Estudiante);
            var evaluacion = await ObtenerOCrearEvaluacionAsync(dto.Materia, dto.Curso);
            var calificacion = dto.CalificacionId > 0
                ? await _context.Calificaciones.FirstOrDefaultAsync(c => c.CalificacionId == dto.CalificacionId)
                : await _context.Calificaciones.FirstOrDefaultAsync(c => c.EstudianteId == estudiante.EstudianteId && c.EvaluacionId == evaluacion.EvaluacionId);

            // An explicit id that no longer matches a row is an error, instead of silently
            // creating a new record.
            if (dto.CalificacionId > 0 && calificacion is null)
                throw new InvalidOperationException("La calificación seleccionada ya no existe.");

            if (calificacion is null)
            {
                calificacion = new Calificacion();
                _context.Calificaciones.Add(calificacion);
            }

            calificacion.EstudianteId = estudiante.EstudianteId;
            calificacion.EvaluacionId = evaluacion.EvaluacionId;
            // The grade is the plain mean of the three scores, rounded to two decimals with
            // decimal's default to-even midpoint rule. For example, 80, 90 and 75 give 245 / 3 =
            // 81.666… and store 81.67.
            calificacion.Nota = Math.Round((dto.Tareas + dto.Practicas + dto.Examen) / 3, 2);
            // The inputs are packed as "Curso=…;Tareas=…;Practicas=…;Examen=…" with invariant
            // formatting, so the decimal point is always '.'. MapCalificacion splits this text
            // back with ParseObservacion.
            calificacion.Observacion = $"Curso={dto.Curso.Trim()};Tareas={dto.Tareas.ToString(CultureInfo.InvariantCulture)};" +
                $"Practicas={dto.Practicas.ToString(CultureInfo.InvariantCulture)};Examen={dto.Examen.ToString(CultureInfo.InvariantCulture)}";
            // Local machine time is used here, and it is overwritten on every update.
            calificacion.FechaRegistro = DateTime.Now;
            await _context.SaveChangesAsync();
        }, "Calificaciones", dto.CalificacionId > 0 ? "Actualizar calificación" : "Crear calificación", dto.Estudiante.Trim());
    }

    /// <summary>
    /// The id is checked before the access check and transaction. A missing row throws inside the
    /// transaction, so it rolls back and no audit row is written.
    /// </summary>
    public async Task EliminarCalificacionAsync(int calificacionId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(calificacionId);
        await ExecuteEfWithAuditAsync(async () =>
        {
            var calificacion = await _context.Calificaciones.FirstOrDefaultAsync(c => c.CalificacionId == calificacionId)
                ?? throw new InvalidOperationException("La calificación seleccionada ya no existe.");
            _context.Calificaciones.Remove(calificacion);
            await _context.SaveChangesAsync();
        }, "Calificaciones", "Eliminar calificación", calificacionId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Stores an evaluation under the subject alone: ObtenerOCrearCursoMateriaAsync is called
    /// without a course, so it falls back to the "Curso General" course. With no id, a matching
    /// title on that course-subject is updated instead of being inserted twice.
    /// </summary>
    public async Task GuardarEvaluacionAsync(CalificacionEvaluacionDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        CalificacionesCatalogValidator.ValidateRequired(dto.Titulo, nameof(dto.Titulo), 200);
        CalificacionesCatalogValidator.ValidateRequired(dto.Materia, nameof(dto.Materia), 150);
        CalificacionesCatalogValidator.ValidateEvaluationValue(dto.Valor);

        // Only these two literal values are accepted. They are stored in the Descripcion column,
        // as the assignment further down shows.
        if (dto.Estado is not ("Borrador" or "Publicada"))
            throw new ArgumentException("La propiedad Estado debe ser Borrador o Publicada.", nameof(dto));

        await ExecuteEfWithAuditAsync(async () =>
        {
            var cursoMateria = await ObtenerOCrearCursoMateriaAsync(dto.Materia);
            // The type is always "Examen" here, while the automatic grade-record evaluation uses
            // "Promedio".
            var tipo = await ObtenerOCrearTipoEvaluacionAsync("Examen");

            var evaluacion = dto.EvaluacionId > 0
                ? await _context.Evaluaciones.FirstOrDefaultAsync(e => e.EvaluacionId == dto.EvaluacionId)
                : await _context.Evaluaciones.FirstOrDefaultAsync(e => e.Titulo == dto.Titulo.Trim() && e.CursoMateriaId == cursoMateria.CursoMateriaId);

            if (dto.EvaluacionId > 0 && evaluacion is null)
                throw new InvalidOperationException("La evaluación seleccionada ya no existe.");

            if (evaluacion is null)
            {
                evaluacion = new Evaluacion();
                _context.Evaluaciones.Add(evaluacion);
            }

            evaluacion.CursoMateriaId = cursoMateria.CursoMateriaId;
            evaluacion.TipoEvaluacionId = tipo.TipoEvaluacionId;
            evaluacion.Titulo = dto.Titulo.Trim();
            evaluacion.PuntajeMaximo = dto.Valor;
            // Only the date part is kept, so the time of day from the DTO is discarded.
            evaluacion.Fecha = dto.Fecha.Date;
            evaluacion.Descripcion = dto.Estado;
            await _context.SaveChangesAsync();
        }, "Evaluaciones", dto.EvaluacionId > 0 ? "Actualizar evaluación" : "Crear evaluación", dto.Titulo.Trim());
    }

    /// <summary>
    /// Deletes an evaluation together with its grades. The grades are loaded through Include and
    /// removed explicitly, so both removals go out in one SaveChangesAsync inside the audited
    /// transaction.
    /// </summary>
    public async Task EliminarEvaluacionAsync(int evaluacionId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(evaluacionId);
        await ExecuteEfWithAuditAsync(async () =>
        {
            var evaluacion = await _context.Evaluaciones
                .Include(e => e.Calificaciones)
                .FirstOrDefaultAsync(e => e.EvaluacionId == evaluacionId)
                ?? throw new InvalidOperationException("La evaluación seleccionada ya no existe.");

            _context.Calificaciones.RemoveRange(evaluacion.Calificaciones);
            _context.Evaluaciones.Remove(evaluacion);
            await _context.SaveChangesAsync();
        }, "Evaluaciones", "Eliminar evaluación", evaluacionId.ToString(CultureInfo.InvariantCulture));
    }

    public async Task GuardarCompetenciaAsync(CalificacionCompetenciaDto dto)
    {
        CalificacionesCatalogValidator.ValidateCompetencia(dto);
        var sql = dto.CompetenciaId > 0
            ? """
              UPDATE dbo.Calificaciones_Competencias
              SET Nombre = @Nombre, Tipo = @Tipo, Area = @Area, Estado = @Estado
              WHERE CompetenciaId = @Id;
              IF @@ROWCOUNT = 0 THROW 51000, 'La competencia seleccionada ya no existe.', 1;
              """
            : """
              INSERT INTO dbo.Calificaciones_Competencias (Nombre, Tipo, Area, Estado)
              VALUES (@Nombre, @Tipo, @Area, @Estado);
              """;
        await ExecuteWithAuditAsync(sql, new()
        {
            ["@Id"] = dto.CompetenciaId,
            ["@Nombre"] = dto.Nombre.Trim(),
            ["@Tipo"] = dto.Tipo.Trim(),
            ["@Area"] = dto.Area.Trim(),
            ["@Estado"] = dto.Estado.Trim()
        }, "Calificaciones_Competencias", dto.CompetenciaId > 0 ? "Actualizar competencia" : "Crear competencia", dto.Nombre.Trim());
    }

    public async Task EliminarCompetenciaAsync(int competenciaId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(competenciaId);
        // Refuses deletion while indicators still reference the competence. Each THROW becomes an
        // exception from ExecuteNonQueryAsync, which rolls back the transaction before the audit
        // insert runs.
        await ExecuteWithAuditAsync("""
            IF EXISTS (SELECT 1 FROM dbo.Calificaciones_Indicadores WHERE CompetenciaId = @Id)
                THROW 51000, 'No se puede eliminar la competencia porque posee indicadores asociados.', 1;
            DELETE FROM dbo.Calificaciones_Competencias WHERE CompetenciaId = @Id;
            IF @@ROWCOUNT = 0 THROW 51000, 'La competencia seleccionada ya no existe.', 1;
            """, new() { ["@Id"] = competenciaId }, "Calificaciones_Competencias", "Eliminar competencia", competenciaId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Same update-or-insert pattern as competences. CompetenciaId is written as given, and this
    /// method does not look it up first.
    /// </summary>
    public async Task GuardarIndicadorAsync(CalificacionIndicadorDto dto)
    {
        CalificacionesCatalogValidator.ValidateIndicador(dto);
        var sql = dto.IndicadorId > 0
            ? """
              UPDATE dbo.Calificaciones_Indicadores
              SET CompetenciaId = @CompetenciaId, Descripcion = @Descripcion, Nivel = @Nivel
              WHERE IndicadorId = @Id;
              IF @@ROWCOUNT = 0 THROW 51000, 'El indicador seleccionado ya no existe.', 1;
              """
            : """
              INSERT INTO dbo.Calificaciones_Indicadores (CompetenciaId, Descripcion, Nivel)
              VALUES (@CompetenciaId, @Descripcion, @Nivel);
              """;
        await ExecuteWithAuditAsync(sql, new()
        {
            ["@Id"] = dto.IndicadorId,
            ["@CompetenciaId"] = dto.CompetenciaId,
            ["@Descripcion"] = dto.Descripcion.Trim(),
            ["@Nivel"] = dto.Nivel.Trim()
        }, "Calificaciones_Indicadores", dto.IndicadorId > 0 ? "Actualizar indicador" : "Crear indicador", dto.Descripcion.Trim());
    }

    public async Task EliminarIndicadorAsync(int indicadorId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(indicadorId);
        await ExecuteWithAuditAsync("DELETE FROM dbo.Calificaciones_Indicadores WHERE IndicadorId = @Id; IF @@ROWCOUNT = 0 THROW 51000, 'El indicador seleccionado ya no existe.', 1;",
            new() { ["@Id"] = indicadorId }, "Calificaciones_Indicadores", "Eliminar indicador", indicadorId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Before the write, an active scale is rejected if its closed range [Desde, Hasta] touches any
    /// other active scale. For example, an existing 70–79 and a new 79–89 overlap, because 70 &lt;=
    /// 89 and 79 &gt;= 79. Inactive scales skip the check.
    /// </summary>
    public async Task GuardarEscalaAsync(CalificacionEscalaDto dto)
    {
        CalificacionesCatalogValidator.ValidateEscala(dto);
        // UPDLOCK with HOLDLOCK, under the serializable transaction, keeps the range read by the
        // overlap check locked until commit, so another save cannot slip in a conflicting row in
        // between. The row itself is excluded through EscalaId <> @Id. On insert, @Id carries the
        // non-positive DTO id.
        const string overlap = """
            IF @Estado = N'Activa' AND EXISTS
            (
                SELECT 1
                FROM dbo.Calificaciones_Escalas WITH (UPDLOCK, HOLDLOCK)
                WHERE EscalaId <> @Id
                  AND Estado = N'Activa'
                  AND Desde <= @Hasta
                  AND Hasta >= @Desde
            )
                THROW 51000, 'El rango se superpone con otra escala activa.', 1;
            """;
        // The overlap check is prepended to both statements, so it runs in the same batch and
        // transaction as the write it guards.
        var sql = dto.EscalaId > 0
            ? overlap + """
              UPDATE dbo.Calificaciones_Escalas
              SET Literal = @Literal, Desde = @Desde, Hasta = @Hasta, Resultado = @Resultado, Estado = @Estado
              WHERE EscalaId = @Id;
              IF @@ROWCOUNT = 0 THROW 51000, 'La escala seleccionada ya no existe.', 1;
              """
            : overlap + """
              INSERT INTO dbo.Calificaciones_Escalas (Literal, Desde, Hasta, Resultado, Estado)
              VALUES (@Literal, @Desde, @Hasta, @Resultado, @Estado);
              """;
        await ExecuteWithAuditAsync(sql, new()
        {
            ["@Id"] = dto.EscalaId,
            ["@Literal"] = dto.Literal.Trim(),
            ["@Desde"] = dto.Desde,
            ["@Hasta"] = dto.Hasta,
            ["@Resultado"] = dto.Resultado.Trim(),
            ["@Estado"] = dto.Estado.Trim()
        }, "Calificaciones_Escalas", dto.EscalaId > 0 ? "Actualizar escala" : "Crear escala", dto.Literal.Trim());
    }

    public async Task EliminarEscalaAsync(int escalaId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(escalaId);
        await ExecuteWithAuditAsync("DELETE FROM dbo.Calificaciones_Escalas WHERE EscalaId = @Id; IF @@ROWCOUNT = 0 THROW 51000, 'La escala seleccionada ya no existe.', 1;",
            new() { ["@Id"] = escalaId }, "Calificaciones_Escalas", "Eliminar escala", escalaId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Codigo is never set by the insert statements in this class; it is read back as stored.
    /// GetString is used for every text column.
    /// </summary>
    private async Task<List<CalificacionCompetenciaDto>> ObtenerCompetenciasAsync()
    {
        var result = new List<CalificacionCompetenciaDto>();
        await ReadAsync("""
            SELECT CompetenciaId, Codigo, Nombre, Tipo, Area, Estado
            FROM dbo.Calificaciones_Competencias
            ORDER BY Nombre, CompetenciaId;
            """, null, reader => result.Add(new CalificacionCompetenciaDto
            {
                CompetenciaId = reader.GetInt32(0),
                Codigo = reader.GetString(1),
                Nombre = reader.GetString(2),
                Tipo = reader.GetString(3),
                Area = reader.GetString(4),
                Estado = reader.GetString(5)
            }));
        return result;
    }

    private async Task<List<CalificacionIndicadorDto>> ObtenerIndicadoresAsync()
    {
        var result = new List<CalificacionIndicadorDto>();
        // The inner join keeps only indicators whose competence row exists, and it adds that
        // competence's code and name to each indicator.
        await ReadAsync("""
            SELECT i.IndicadorId, i.Codigo, i.CompetenciaId, c.Codigo, c.Nombre, i.Descripcion, i.Nivel
            FROM dbo.Calificaciones_Indicadores i
            INNER JOIN dbo.Calificaciones_Competencias c ON c.CompetenciaId = i.CompetenciaId
            ORDER BY c.Nombre, i.IndicadorId;
            """, null, reader => result.Add(new CalificacionIndicadorDto
            {
                IndicadorId = reader.GetInt32(0),
                Codigo = reader.GetString(1),
                CompetenciaId = reader.GetInt32(2),
                CompetenciaCodigo = reader.GetString(3),
                Competencia = reader.GetString(4),
                Descripcion = reader.GetString(5),
                Nivel = reader.GetString(6)
            }));
        return result;
    }

    private async Task<List<CalificacionEscalaDto>> ObtenerEscalasAsync()
    {
        var result = new List<CalificacionEscalaDto>();
        // Ordered by lower bound, then upper bound, then id, so scales list in ascending score
        // order.
        await ReadAsync("""
            SELECT EscalaId, Codigo, Literal, Desde, Hasta, Resultado, Estado
            FROM dbo.Calificaciones_Escalas
            ORDER BY Desde, Hasta, EscalaId;
            """, null, reader => result.Add(new CalificacionEscalaDto
            {
                EscalaId = reader.GetInt32(0),
                Codigo = reader.GetString(1),
                Literal = reader.GetString(2),
                Desde = reader.GetDecimal(3),
                Hasta = reader.GetDecimal(4),
                Resultado = reader.GetString(5),
                Estado = reader.GetString(6)
            }));
        return result;
    }

    /// <summary>
    /// Resolves the student typed or picked in the grade form. A leading code such as "EST-0012 -
    /// Nombres Apellidos" is matched exactly by CodigoEstudiante. Without a recognizable code, the
    /// trimmed full name must match exactly one student. Inactive students are not filtered out
    /// here.
    /// </summary>
    private async Task<Estudiante> ObtenerEstudianteRequeridoAsync(string nombreCompleto)
    {
        nombreCompleto = (nombreCompleto ?? string.Empty).Trim();
        var codigo = ExtraerCodigoEstudiante(nombreCompleto);

        if (!string.IsNullOrWhiteSpace(codigo))
        {
            return await _context.Estudiantes
                .FirstOrDefaultAsync(e => e.CodigoEstudiante == codigo)
                ?? throw new InvalidOperationException("El codigo del estudiante indicado no existe. Registre o verifique el estudiante antes de asignar calificaciones.");
        }

        // Take(2) is enough to tell "exactly one" from "ambiguous" without loading every namesake.
        var coincidencias = await _context.Estudiantes
            .Where(e => (e.Nombres + " " + e.Apellidos).Trim() == nombreCompleto)
            .Take(2)
            .ToListAsync();

        if (coincidencias.Count == 1)
            return coincidencias[0];

        if (coincidencias.Count > 1)
            throw new InvalidOperationException("Existe mas de un estudiante con ese nombre. Seleccione o escriba el codigo del estudiante para evitar registrar calificaciones al alumno incorrecto.");

        throw new InvalidOperationException("El estudiante indicado no existe. Registrelo antes de asignar calificaciones.");
    }

    /// <summary>
    /// Every grade record for a course and subject hangs off one shared evaluation titled "Registro
    /// de Calificaciones", with type "Promedio" and a maximum of 100. It is created on first use
    /// and saved at once, so its id is available to the caller.
    /// </summary>
    private async Task<Evaluacion> ObtenerOCrearEvaluacionAsync(string materia, string curso)
    {
        var cursoMateria = await ObtenerOCrearCursoMateriaAsync(materia, curso);
        var tipo = await ObtenerOCrearTipoEvaluacionAsync("Promedio");
        var evaluacion = await _context.Evaluaciones
            .FirstOrDefaultAsync(e => e.CursoMateriaId == cursoMateria.CursoMateriaId && e.Titulo == "Registro de Calificaciones");

        if (evaluacion is not null)
            return evaluacion;

        evaluacion = new Evaluacion
        {
            CursoMateriaId = cursoMateria.CursoMateriaId,
            TipoEvaluacionId = tipo.TipoEvaluacionId,
            Titulo = "Registro de Calificaciones",
            PuntajeMaximo = 100,
            Fecha = DateTime.Today,
            Descripcion = "Publicada"
        };
        _context.Evaluaciones.Add(evaluacion);
        await _context.SaveChangesAsync();
        return evaluacion;
    }

    /// <summary>
    /// The course is optional. A null or blank name resolves to "Curso General" inside
    /// ObtenerOCrearCursoAsync. Each helper saves immediately, so the ids used here are real keys,
    /// all within the caller's transaction.
    /// </summary>
    private async Task<CursoMateria> ObtenerOCrearCursoMateriaAsync(string materiaNombre, string? cursoNombre = null)
    {
        var materia = await ObtenerOCrearMateriaAsync(materiaNombre);
        var curso = await ObtenerOCrearCursoAsync(cursoNombre);
        var cursoMateria = await _context.CursoMaterias
            .FirstOrDefaultAsync(cm => cm.CursoId == curso.CursoId && cm.MateriaId == materia.MateriaId);

        if (cursoMateria is not null)
            return cursoMateria;

        cursoMateria = new CursoMateria { CursoId = curso.CursoId, MateriaId = materia.MateriaId, Activo = true };
        _context.CursoMaterias.Add(cursoMateria);
        await _context.SaveChangesAsync();
        return cursoMateria;
    }

    /// <summary>
    /// An active course matches either by its stored name or by the same "grade section" display
    /// text built in ObtenerAsync. A value chosen from the CursosActivos list therefore resolves to
    /// the existing course instead of creating a new one.
    /// </summary>
    private async Task<Curso> ObtenerOCrearCursoAsync(string? nombre)
    {
        var normalized = string.IsNullOrWhiteSpace(nombre) ? "Curso General" : nombre.Trim();
        var curso = await _context.Cursos.FirstOrDefaultAsync(c => c.Activo && (c.Nombre == normalized
            || ((c.Grado != null ? c.Grado.Nombre : c.Nombre) + " " + (c.Seccion != null ? c.Seccion.Nombre : string.Empty)).Trim() == normalized));
        if (curso is not null)
            return curso;

        // A new course needs the open period, the "General" level, a grade named after the course
        // and that grade's section "A", each created if absent.
        var periodo = await ObtenerOCrearPeriodoAsync();
        var nivel = await ObtenerOCrearNivelAsync();
        var grado = await ObtenerOCrearGradoAsync(nivel, normalized);
        var seccion = await ObtenerOCrearSeccionAsync(grado);
        curso = new Curso
        {
            PeriodoEscolarId = periodo.PeriodoEscolarId,
            GradoId = grado.GradoId,
            SeccionId = seccion.SeccionId,
            Nombre = normalized,
            Activo = true
        };
        _context.Cursos.Add(curso);
        await _context.SaveChangesAsync();
        return curso;
    }

    private async Task<PeriodoEscolar> ObtenerOCrearPeriodoAsync()
    {
        // Any period that is active and not closed is taken. With several, which one is returned
        // is up to the database.
        var periodo = await _context.PeriodosEscolares.FirstOrDefaultAsync(p => p.Activo && !p.Cerrado);
        if (periodo is not null)
            return periodo;

        // For the current year Y, the period is named "Y-(Y+1)" and runs from 1 August of Y to 30
        // June of Y+1.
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

    private async Task<NivelAcademico> ObtenerOCrearNivelAsync()
    {
        var nivel = await _context.NivelesAcademicos.FirstOrDefaultAsync(n => n.Nombre == "General");
        if (nivel is not null)
            return nivel;

        // The next order is one above the highest existing order, or 1 when the table is empty,
        // because the nullable max yields null and becomes 0.
        var nextOrder = (await _context.NivelesAcademicos.MaxAsync(n => (int?)n.Orden) ?? 0) + 1;
        nivel = new NivelAcademico { Nombre = "General", Orden = nextOrder, Activo = true };
        _context.NivelesAcademicos.Add(nivel);
        await _context.SaveChangesAsync();
        return nivel;
    }

    private async Task<Grado> ObtenerOCrearGradoAsync(NivelAcademico nivel, string cursoNombre)
    {
        // The grade name is the course name cut to its first 100 characters, and the lookup uses
        // the cut name so it finds grades created earlier the same way.
        var gradeName = cursoNombre.Length > 100 ? cursoNombre[..100] : cursoNombre;
        var grado = await _context.Grados.FirstOrDefaultAsync(g => g.NivelAcademicoId == nivel.NivelAcademicoId && g.Nombre == gradeName);
        if (grado is not null)
            return grado;

        // The order is taken from the maximum across all grades, not only those of this level.
        var nextOrder = (await _context.Grados.MaxAsync(g => (int?)g.Orden) ?? 0) + 1;
        grado = new Grado { NivelAcademicoId = nivel.NivelAcademicoId, Nombre = gradeName, Orden = nextOrder, Activo = true };
        _context.Grados.Add(grado);
        await _context.SaveChangesAsync();
        return grado;
    }

    private async Task<Seccion> ObtenerOCrearSeccionAsync(Grado grado)
    {
        var seccion = await _context.Secciones.FirstOrDefaultAsync(s => s.GradoId == grado.GradoId && s.Nombre == "A");
        if (seccion is not null)
            return seccion;

        // A missing section is always created as "A" with capacity 30.
        seccion = new Seccion { GradoId = grado.GradoId, Nombre = "A", Capacidad = 30, Activo = true };
        _context.Secciones.Add(seccion);
        await _context.SaveChangesAsync();
        return seccion;
    }

    /// <summary>
    /// A blank name falls back to "Materia General". The lookup is by exact trimmed name, and it
    /// includes inactive subjects.
    /// </summary>
    private async Task<Materia> ObtenerOCrearMateriaAsync(string nombre)
    {
        nombre = string.IsNullOrWhiteSpace(nombre) ? "Materia General" : nombre.Trim();
        var materia = await _context.Materias.FirstOrDefaultAsync(m => m.Nombre == nombre);
        if (materia is not null)
            return materia;

        materia = new Materia { Codigo = await ObtenerSiguienteCodigoMateriaAsync(), Nombre = nombre, Descripcion = "Materia creada desde Calificaciones", Activo = true };
        _context.Materias.Add(materia);
        await _context.SaveChangesAsync();
        return materia;
    }

    private async Task<string> ObtenerSiguienteCodigoMateriaAsync()
    {
        // Every existing code is loaded untracked and handed to the shared generator with prefix
        // "MAT-" and width 4.
        var codigos = await _context.Materias.AsNoTracking().Select(m => m.Codigo).ToListAsync();
        return EntityCodeGenerator.NextSequentialCode("MAT-", codigos, 4);
    }

    private async Task<TipoEvaluacion> ObtenerOCrearTipoEvaluacionAsync(string nombre)
    {
        var tipo = await _context.TiposEvaluacion.FirstOrDefaultAsync(t => t.Nombre == nombre);
        if (tipo is not null)
            return tipo;

        // New types are created at 100 percent and active.
        tipo = new TipoEvaluacion { Nombre = nombre, Porcentaje = 100, Activo = true };
        _context.TiposEvaluacion.Add(tipo);
        await _context.SaveChangesAsync();
        return tipo;
    }

    private void DemandPermission()
    {
        if (!_session.HasPermission("CALIFICACIONES_ADMIN"))
            throw new UnauthorizedAccessException("No tiene permiso para administrar Calificaciones.");
    }

    /// <summary>
    /// The write guard runs before the permission check, so its exception takes precedence when
    /// both would fail.
    /// </summary>
    private void DemandAccess()
    {
        _writeGuard.DemandWriteAccess();
        DemandPermission();
    }

    /// <summary>
    /// Helpers called inside the action save several times. The serializable transaction ties those
    /// saves, the final audit row and the commit together, and any exception rolls everything back
    /// and is rethrown unchanged.
    /// </summary>
    private async Task ExecuteEfWithAuditAsync(Func<Task> action, string table, string auditAction, string detail)
    {
        DemandAccess();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            await action();
            _context.AuditoriaSistema.Add(CreateAudit(table, auditAction, detail));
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
    /// Opens the context's connection only when it is closed, and closes it afterwards only in that
    /// case, so a connection EF already holds open is left as found. Both the statement and the
    /// audit insert are bound to the same transaction; without that assignment, commands on a
    /// connection with an open transaction would fail.
    /// </summary>
    private async Task ExecuteWithAuditAsync(string sql, Dictionary<string, object?>? parameters, string table, string auditAction, string detail)
    {
        DemandAccess();
        var connection = _context.Database.GetDbConnection();
        var close = connection.State != ConnectionState.Open;
        if (close)
            await connection.OpenAsync();

        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            AddParameters(command, parameters);
            await command.ExecuteNonQueryAsync();

            await using var audit = connection.CreateCommand();
            audit.Transaction = transaction;
            // Unlike CreateAudit, the timestamp here comes from the database server through
            // SYSDATETIME, and the module name is a SQL literal.
            audit.CommandText = """
                INSERT INTO dbo.AuditoriaSistema
                    (UsuarioId, Modulo, Accion, TablaAfectada, ValorNuevo, Equipo, Fecha)
                VALUES (@UsuarioId, 'Calificaciones', @Accion, @Tabla, @Detalle, @Equipo, SYSDATETIME());
                """;
            AddParameters(audit, new()
            {
                ["@UsuarioId"] = _session.UsuarioId,
                ["@Accion"] = auditAction,
                ["@Tabla"] = table,
                ["@Detalle"] = detail,
                ["@Equipo"] = Environment.MachineName
            });
            await audit.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
        finally
        {
            if (close)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Builds the EF audit entity used by ExecuteEfWithAuditAsync. The timestamp is local machine
    /// time, and the machine name identifies the workstation.
    /// </summary>
    private AuditoriaSistema CreateAudit(string table, string action, string detail) => new()
    {
        UsuarioId = _session.UsuarioId,
        Modulo = "Calificaciones",
        Accion = action,
        TablaAfectada = table,
        ValorNuevo = detail,
        Equipo = Environment.MachineName,
        Fecha = DateTime.Now
    };

    /// <summary>
    /// Runs a query outside any transaction on the shared connection and calls map once per row
    /// while the reader is positioned on it. The reader is disposed before the connection is
    /// closed, because the using declaration ends at the try block.
    /// </summary>
    private async Task ReadAsync(string sql, Dictionary<string, object?>? parameters, Action<DbDataReader> map)
    {
        var connection = _context.Database.GetDbConnection();
        var close = connection.State != ConnectionState.Open;
        if (close)
            await connection.OpenAsync();

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            AddParameters(command, parameters);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                map(reader);
        }
        finally
        {
            if (close)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// A null dictionary adds no parameters. Null values become DBNull.Value, because ADO.NET needs
    /// that to send SQL NULL.
    /// </summary>
    private static void AddParameters(DbCommand command, Dictionary<string, object?>? parameters)
    {
        if (parameters is null)
            return;

        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Recovers the three scores from Observacion. A missing or unparsable score falls back to the
    /// stored mean, so rows without that text show Nota in all three columns. A grade passes at
    /// Nota 70 or higher.
    /// </summary>
    private static CalificacionRegistroDto MapCalificacion(Calificacion calificacion)
    {
        var meta = ParseObservacion(calificacion.Observacion);
        var tareas = ParseDecimal(meta.GetValueOrDefault("Tareas"), calificacion.Nota);
        var practicas = ParseDecimal(meta.GetValueOrDefault("Practicas"), calificacion.Nota);
        var examen = ParseDecimal(meta.GetValueOrDefault("Examen"), calificacion.Nota);
        return new CalificacionRegistroDto
        {
            CalificacionId = calificacion.CalificacionId,
            Codigo = calificacion.Estudiante?.CodigoEstudiante ?? $"CAL-{calificacion.CalificacionId:0000}",
            Estudiante = calificacion.Estudiante is null ? string.Empty : FormatearEstudiante(calificacion.Estudiante),
            Curso = meta.GetValueOrDefault("Curso") ?? calificacion.Evaluacion?.CursoMateria?.Curso?.Nombre ?? string.Empty,
            Materia = calificacion.Evaluacion?.CursoMateria?.Materia?.Nombre ?? string.Empty,
            Tareas = tareas,
            Practicas = practicas,
            Examen = examen,
            Promedio = calificacion.Nota,
            Estado = calificacion.Nota >= 70 ? "Aprobado" : "Reprobado"
        };
    }

    private static CalificacionEvaluacionDto MapEvaluacion(Evaluacion evaluacion) => new()
    {
        EvaluacionId = evaluacion.EvaluacionId,
        Codigo = $"EVA-{evaluacion.EvaluacionId:0000}",
        Titulo = evaluacion.Titulo,
        Materia = evaluacion.CursoMateria?.Materia?.Nombre ?? string.Empty,
        Valor = evaluacion.PuntajeMaximo,
        Fecha = evaluacion.Fecha,
        Estado = string.IsNullOrWhiteSpace(evaluacion.Descripcion) ? "Publicada" : evaluacion.Descripcion
    };

    /// <summary>
    /// Splits "k=v;k=v" pairs. Split with a count of 2 keeps any later '=' inside the value, pieces
    /// without '=' are dropped, and keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, string> ParseObservacion(string? observacion) => (observacion ?? string.Empty)
        .Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2))
        .Where(p => p.Length == 2)
        .ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);

    private static string FormatearEstudiante(Estudiante estudiante)
        => FormatearEstudiante(estudiante.CodigoEstudiante, estudiante.Nombres, estudiante.Apellidos);

    private static string FormatearEstudiante(string? codigo, string? nombres, string? apellidos)
    {
        var nombreCompleto = ((nombres ?? string.Empty) + " " + (apellidos ?? string.Empty)).Trim();
        return string.IsNullOrWhiteSpace(codigo) ? nombreCompleto : $"{codigo} - {nombreCompleto}";
    }

    /// <summary>
    /// Returns the text before the first " - " (or the whole text when there is none, or when it
    /// starts with it), but only if that text begins with "EST-" or "AUD-EST-" in any case.
    /// Otherwise it returns empty, which sends the caller to the name search.
    /// </summary>
    private static string ExtraerCodigoEstudiante(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return string.Empty;

        var trimmed = valor.Trim();
        var separator = trimmed.IndexOf(" - ", StringComparison.Ordinal);
        var candidate = separator > 0 ? trimmed[..separator].Trim() : trimmed;
        return candidate.StartsWith("EST-", StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith("AUD-EST-", StringComparison.OrdinalIgnoreCase)
                ? candidate
                : string.Empty;
    }

    /// <summary>
    /// Invariant culture is tried first because Observacion is written that way. The current
    /// culture is tried next, and the fallback is used when the value is null or neither parse
    /// succeeds.
    /// </summary>
    private static decimal ParseDecimal(string? value, decimal fallback)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant)
            ? invariant
            : decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var current)
                ? current
                : fallback;
    }
}
