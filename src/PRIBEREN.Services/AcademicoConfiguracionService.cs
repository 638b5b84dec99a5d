/*
 * Reads and edits the school's academic setup (periods, levels, grades, sections and subjects)
 * through the EF Core context. ObtenerAsync loads the five tables without tracking and maps them
 * to DTOs whose codes, such as "ESC-0007", the write methods turn back into numeric ids through
 * ExtraerId. Each write method first calls DemandWrite, then saves the entity, queues an audit row
 * built from the saved values and saves a second time. A subject's level and weekly hours have no
 * columns of their own: GuardarMateriaAsync packs them into Descripcion, and ObtenerAsync parses
 * them back out with the two Extraer helpers.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Text.Json;

namespace PRIBEREN.Services;

/// <summary>
/// Consulta la configuración académica real desde PRIBEREN_DB.
/// Fuente: PeriodosEscolares, NivelesAcademicos, Grados, Secciones y Materias.
/// </summary>
public class AcademicoConfiguracionService
{
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    /// <summary>
    /// Used only by DemandWrite to require the ACADEMICO_CONFIG_ADMIN permission.
    /// </summary>
    private readonly PermissionService _permissions;
    /// <summary>
    /// Supplies the UsuarioId written on every audit row.
    /// </summary>
    private readonly CurrentUserSession _session;

    public AcademicoConfiguracionService(
        PriberenDbContext context,
        WriteAccessGuard writeGuard,
        PermissionService permissions,
        CurrentUserSession session)
    {
        _context = context;
        _writeGuard = writeGuard;
        _permissions = permissions;
        _session = session;
    }

    /// <summary>
    /// Runs five separate queries, one per table. Only sections are filtered to active ones. Grades
    /// load all their sections through Include, so a grade's capacity also counts inactive
    /// sections.
    /// </summary>
    public async Task<AcademicoConfiguracionDto> ObtenerAsync()
    {
        var periodosEntidad = await _context.PeriodosEscolares
            .AsNoTracking()
            .OrderByDescending(p => p.FechaInicio)
            .ToListAsync();

        var nivelesEntidad = await _context.NivelesAcademicos
            .AsNoTracking()
            .OrderBy(n => n.Orden)
            .ToListAsync();

        var gradosEntidad = await _context.Grados
            .AsNoTracking()
            .Include(g => g.NivelAcademico)
            .Include(g => g.Secciones)
            .OrderBy(g => g.Orden)
            .ToListAsync();

        var seccionesEntidad = await _context.Secciones
            .AsNoTracking()
            .Include(s => s.Grado)
            .Where(s => s.Activo)
            .OrderBy(s => s.Grado.Orden)
            .ThenBy(s => s.Nombre)
            .ToListAsync();

        var materiasEntidad = await _context.Materias
            .AsNoTracking()
            .OrderBy(m => m.Nombre)
            .ToListAsync();

        // Cerrado is checked before Activo, so a closed period shows as "Cerrado" even if Activo
        // is still set. A period with neither flag set shows as "Proximo". Id 7 becomes
        // "ESC-0007".
        var periodos = periodosEntidad
            .Select(p => new AcademicoPeriodoDto
            {
                Codigo = "ESC-" + p.PeriodoEscolarId.ToString("0000", CultureInfo.InvariantCulture),
                Nombre = p.Nombre,
                Tipo = p.Tipo,
                FechaInicio = p.FechaInicio,
                FechaFin = p.FechaFin,
                Estado = p.Cerrado ? "Cerrado" : p.Activo ? "Activo" : "Proximo"
            })
            .ToList();

        var niveles = nivelesEntidad
            .Select(n => new AcademicoNivelDto
            {
                Codigo = "NIV-" + n.NivelAcademicoId.ToString("0000", CultureInfo.InvariantCulture),
                Nombre = n.Nombre,
                Descripcion = n.Descripcion,
                Estado = n.Activo ? "Activo" : "Inactivo"
            })
            .ToList();

        // Capacidad is the sum over every included section. A grade with sections of 30 and 25
        // shows 55, and a grade with none shows 0.
        var grados = gradosEntidad
            .Select(g => new AcademicoGradoDto
            {
                Codigo = "GRA-" + g.GradoId.ToString("0000", CultureInfo.InvariantCulture),
                Nivel = g.NivelAcademico?.Nombre ?? string.Empty,
                Nombre = g.Nombre,
                Capacidad = g.Secciones.Sum(s => s.Capacidad),
                Estado = g.Activo ? "Activo" : "Inactivo"
            })
            .ToList();

        // When Aula is null it falls back to "A-" plus the id padded to three digits, so section 5
        // shows "A-005".
        var secciones = seccionesEntidad
            .Select(s => new AcademicoSeccionDto
            {
                Codigo = "SEC-" + s.SeccionId.ToString("0000", CultureInfo.InvariantCulture),
                Grado = s.Grado?.Nombre ?? string.Empty,
                GradoCodigo = "GRA-" + s.GradoId.ToString("0000", CultureInfo.InvariantCulture),
                Nombre = s.Nombre,
                Aula = s.Aula ?? "A-" + s.SeccionId.ToString("000", CultureInfo.InvariantCulture),
                Capacidad = s.Capacidad
            })
            .ToList();

        // This is the name of the first level by Orden, or empty when there are no levels. It is
        // the default level for subjects whose description names none.
        var nivelPrincipal = niveles.Select(n => n.Nombre).FirstOrDefault() ?? string.Empty;
        var materias = materiasEntidad
            .Select(m => new AcademicoMateriaDto
            {
                Codigo = m.Codigo,
                Nombre = m.Nombre,
                Nivel = ExtraerNivelMateria(m.Descripcion, nivelPrincipal),
                HorasSemanales = ExtraerHorasSemanales(m.Descripcion),
                Estado = m.Activo ? "Activo" : "Inactivo"
            })
            .ToList();

        return new AcademicoConfiguracionDto
        {
            Periodos = periodos,
            Niveles = niveles,
            Grados = grados,
            Secciones = secciones,
            Materias = materias
        };
    }

    /// <summary>
    /// "Nivel: Primaria; Horas semanales: 4" gives "Primaria". The marker is matched ignoring case,
    /// and the value runs to the next ';' or to the end. A blank description, a missing marker or a
    /// blank value falls back to valorPredeterminado.
    /// </summary>
    private static string ExtraerNivelMateria(string? descripcion, string valorPredeterminado)
    {
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            return valorPredeterminado;
        }

        var marcador = "Nivel:";
        var posicionInicio = descripcion.IndexOf(marcador, StringComparison.OrdinalIgnoreCase);

        if (posicionInicio < 0)
        {
            return valorPredeterminado;
        }

        posicionInicio += marcador.Length;

        var posicionFin = descripcion.IndexOf(';', posicionInicio);

        var nivel = posicionFin >= 0
            ? descripcion[posicionInicio..posicionFin]
            : descripcion[posicionInicio..];

        return string.IsNullOrWhiteSpace(nivel) ? valorPredeterminado : nivel.Trim();
    }

    /// <summary>
    /// "Nivel: Primaria; Horas semanales: 4" gives 4. The text after the marker is trimmed and cut
    /// at the next ';'. A missing marker or text that is not an integer gives 0, and a negative
    /// number is raised to 0.
    /// </summary>
    private static int ExtraerHorasSemanales(string? descripcion)
    {
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            return 0;
        }

        var marcador = "Horas semanales:";
        var posicionInicio = descripcion.IndexOf(marcador, StringComparison.OrdinalIgnoreCase);

        if (posicionInicio < 0)
        {
            return 0;
        }

        posicionInicio += marcador.Length;

        var texto = descripcion[posicionInicio..].Trim();
        var separador = texto.IndexOf(';');

        if (separador >= 0)
        {
            texto = texto[..separador].Trim();
        }

        return int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var horas)
            ? Math.Max(0, horas)
            : 0;
    }

    /// <summary>
    /// Upserts a period. A code with a numeric last part selects by id; otherwise the lookup is by
    /// exact, untrimmed name. When nothing matches, a new period is added.
    /// </summary>
    public async Task GuardarPeriodoEscolarAsync(string codigo, string nombre, DateTime fechaInicio, DateTime fechaFin, string estado, string? tipo = null)
    {
        DemandWrite();

        var id = ExtraerId(codigo);
        var periodo = id > 0
            ? await _context.PeriodosEscolares.FirstOrDefaultAsync(p => p.PeriodoEscolarId == id)
            : await _context.PeriodosEscolares.FirstOrDefaultAsync(p => p.Nombre == nombre);

        if (periodo is null)
        {
            periodo = new PeriodoEscolar();
            _context.PeriodosEscolares.Add(periodo);
        }

        periodo.Nombre = nombre.Trim();
        // A null tipo keeps the type the period already has.
        periodo.Tipo = tipo ?? periodo.Tipo;
        periodo.FechaInicio = fechaInicio;
        periodo.FechaFin = fechaFin;
        // Both "Activo" and "Abierto" set Activo, and only "Cerrado" sets Cerrado. Any other
        // status, such as "Proximo", clears both flags, which ObtenerAsync reports as "Proximo".
        periodo.Activo = estado.Equals("Activo", StringComparison.OrdinalIgnoreCase)
            || estado.Equals("Abierto", StringComparison.OrdinalIgnoreCase);
        periodo.Cerrado = estado.Equals("Cerrado", StringComparison.OrdinalIgnoreCase);

        // This first save gives a new period its generated PeriodoEscolarId before the audit row
        // records it. The second save then writes that audit row.
        await _context.SaveChangesAsync();
        RegistrarAuditoria(id > 0 ? "Actualizar periodo escolar" : "Crear periodo escolar", "PeriodosEscolares",
            periodo.PeriodoEscolarId.ToString(CultureInfo.InvariantCulture),
            new
            {
                periodo.PeriodoEscolarId,
                periodo.Nombre,
                periodo.Tipo,
                periodo.FechaInicio,
                periodo.FechaFin,
                periodo.Activo,
                periodo.Cerrado
            });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Upserts a level by id from the code, or else by exact name.
    /// </summary>
    public async Task GuardarNivelAsync(string codigo, string nombre, string descripcion, string estado)
    {
        DemandWrite();

        var id = ExtraerId(codigo);
        var nivel = id > 0
            ? await _context.NivelesAcademicos.FirstOrDefaultAsync(n => n.NivelAcademicoId == id)
            : await _context.NivelesAcademicos.FirstOrDefaultAsync(n => n.Nombre == nombre);

        if (nivel is null)
        {
            // A new level goes last: with 3 levels already stored, it gets Orden 4.
            var orden = await _context.NivelesAcademicos.CountAsync() + 1;
            nivel = new NivelAcademico { Orden = orden };
            _context.NivelesAcademicos.Add(nivel);
        }

        nivel.Nombre = nombre.Trim();
        nivel.Descripcion = descripcion.Trim();
        nivel.Activo = estado.Equals("Activo", StringComparison.OrdinalIgnoreCase);

        await _context.SaveChangesAsync();
        RegistrarAuditoria(id > 0 ? "Actualizar nivel academico" : "Crear nivel academico", "NivelesAcademicos",
            nivel.NivelAcademicoId.ToString(CultureInfo.InvariantCulture),
            new
            {
                nivel.NivelAcademicoId,
                nivel.Nombre,
                nivel.Descripcion,
                nivel.Orden,
                nivel.Activo
            });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// The level must already exist by exact name, or ObtenerNivelAsync throws before anything is
    /// looked up or changed. Without an id, a grade is matched by level and name together.
    /// </summary>
    public async Task GuardarGradoAsync(string codigo, string nivelNombre, string nombre, int capacidad, string estado)
    {
        DemandWrite();

        var nivel = await ObtenerNivelAsync(nivelNombre);
        var id = ExtraerId(codigo);
        var grado = id > 0
            ? await _context.Grados.FirstOrDefaultAsync(g => g.GradoId == id)
            : await _context.Grados.FirstOrDefaultAsync(g => g.NivelAcademicoId == nivel.NivelAcademicoId && g.Nombre == nombre);

        if (grado is null)
        {
            // Orden counts only the grades of the same level, so the third grade of a level gets 3
            // whatever other levels hold.
            var orden = await _context.Grados.CountAsync(g => g.NivelAcademicoId == nivel.NivelAcademicoId) + 1;
            grado = new Grado { Orden = orden };
            _context.Grados.Add(grado);
        }

        // Saving an existing grade with a different nivelNombre moves it to that level but keeps
        // its old Orden.
        grado.NivelAcademicoId = nivel.NivelAcademicoId;
        grado.Nombre = nombre.Trim();
        grado.Activo = estado.Equals("Activo", StringComparison.OrdinalIgnoreCase);
        // The grade must be saved here so that a new grade has a GradoId for the section check and
        // the default section.
        await _context.SaveChangesAsync();

        var seccionCreada = false;
        // capacidad is not stored on the grade. It is used only for a default section "A", created
        // when the grade has no sections at all, active or inactive. A capacity of 0 becomes 1.
        var tieneSecciones = await _context.Secciones.AnyAsync(s => s.GradoId == grado.GradoId);

        if (!tieneSecciones)
        {
            _context.Secciones.Add(new Seccion
            {
                GradoId = grado.GradoId,
                Nombre = "A",
                Capacidad = Math.Max(1, capacidad),
                Activo = true
            });
            await _context.SaveChangesAsync();
            seccionCreada = true;
        }

        RegistrarAuditoria(id > 0 ? "Actualizar grado" : "Crear grado", "Grados",
            grado.GradoId.ToString(CultureInfo.InvariantCulture),
            new
            {
                grado.GradoId,
                grado.NivelAcademicoId,
                NivelNombre = nivel.Nombre,
                grado.Nombre,
                grado.Orden,
                grado.Activo,
                Capacidad = capacidad,
                SeccionCreada = seccionCreada
            });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// gradoNombre may be a name or a "GRA-" code, and ObtenerGradoAsync throws if neither matches.
    /// Without an id, a section is matched by grade and exact name.
    /// </summary>
    public async Task GuardarSeccionAsync(string codigo, string gradoNombre, string nombre, string aula, int capacidad)
    {
        DemandWrite();

        var grado = await ObtenerGradoAsync(gradoNombre);
        var id = ExtraerId(codigo);
        var seccion = id > 0
            ? await _context.Secciones.FirstOrDefaultAsync(s => s.SeccionId == id)
            : await _context.Secciones.FirstOrDefaultAsync(s => s.GradoId == grado.GradoId && s.Nombre == nombre);

        if (seccion is null)
        {
            // New sections start active, while an existing section keeps its Activo flag because
            // this method never sets it.
            seccion = new Seccion { Activo = true };
            _context.Secciones.Add(seccion);
        }

        seccion.GradoId = grado.GradoId;
        seccion.Nombre = nombre.Trim();
        seccion.Aula = aula.Trim();
        // The capacity is raised to at least 1. Aula is stored trimmed, but the audit records the
        // value as it was passed in.
        seccion.Capacidad = Math.Max(1, capacidad);

        await _context.SaveChangesAsync();
        RegistrarAuditoria(id > 0 ? "Actualizar seccion" : "Crear seccion", "Secciones",
            seccion.SeccionId.ToString(CultureInfo.InvariantCulture),
            new
            {
                seccion.SeccionId,
                seccion.GradoId,
                GradoNombre = grado.Nombre,
                seccion.Nombre,
                Aula = aula,
                seccion.Capacidad,
                seccion.Activo
            });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// A serializable transaction covers the lookup, the code generation and both saves. Any
    /// exception rolls everything back and is rethrown.
    /// </summary>
    public async Task GuardarMateriaAsync(string codigo, string nombre, string nivel, int horasSemanales, string estado)
    {
        DemandWrite();

        await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        try
        {
            // "Automatico" or "Automático" in any case counts as no code, which leads to a
            // generated code.
            var codigoNormalizado = EsMarcadorAutomatico(codigo) ? string.Empty : codigo.Trim();
            var codigoSecuencial = EntityCodeGenerator.IsSequentialCode("MAT-", codigoNormalizado);
            var codigoAcademicoManual = EsCodigoAcademicoManual(codigoNormalizado);
            var materia = string.IsNullOrWhiteSpace(codigoNormalizado)
                ? null
                : await _context.Materias.FirstOrDefaultAsync(m => m.Codigo == codigoNormalizado);

            // The subject is looked up by exact name when there is no code or the code matched
            // nothing.
            materia ??= await _context.Materias.FirstOrDefaultAsync(m => m.Nombre == nombre);

            var materiaNueva = materia is null;

            if (materia is null)
            {
                // A new subject keeps the given code, uppercased, when EntityCodeGenerator accepts
                // it as a sequential "MAT-" code or when EsCodigoAcademicoManual accepts it.
                // Otherwise it gets the next generated code.
                materia = new Materia
                {
                    Codigo = codigoSecuencial || codigoAcademicoManual
                        ? codigoNormalizado.ToUpperInvariant()
                        : await ObtenerSiguienteCodigoMateriaAsync()
                };

                _context.Materias.Add(materia);
            }

            // Gives an existing subject that has a blank code a generated one.
            if (string.IsNullOrWhiteSpace(materia.Codigo))
            {
                materia.Codigo = await ObtenerSiguienteCodigoMateriaAsync();
            }

            materia.Nombre = nombre.Trim();
            // Writes the format that ExtraerNivelMateria and ExtraerHorasSemanales read back, for
            // example "Nivel: Secundaria; Horas semanales: 5".
            materia.Descripcion = $"Nivel: {nivel}; Horas semanales: {horasSemanales}";
            materia.Activo = estado.Equals("Activo", StringComparison.OrdinalIgnoreCase);

            await _context.SaveChangesAsync();
            RegistrarAuditoria(materiaNueva ? "Crear materia" : "Actualizar materia", "Materias", materia.Codigo,
                new
                {
                    materia.Codigo,
                    materia.Nombre,
                    Nivel = nivel,
                    HorasSemanales = horasSemanales,
                    materia.Activo
                });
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
    /// Reads every stored subject code without tracking and passes them to EntityCodeGenerator with
    /// the prefix "MAT-" and width 4.
    /// </summary>
    public async Task<string> ObtenerSiguienteCodigoMateriaAsync()
    {
        var codigos = await _context.Materias
            .AsNoTracking()
            .Select(m => m.Codigo)
            .ToListAsync();

        return EntityCodeGenerator.NextSequentialCode("MAT-", codigos, 4);
    }

    /// <summary>
    /// An unparsable code gives id 0. No period matches id 0, so the method throws "Debe
    /// seleccionar un periodo valido.".
    /// </summary>
    public async Task CerrarPeriodoEscolarAsync(string codigo)
    {
        DemandWrite();

        var id = ExtraerId(codigo);
        var periodo = await _context.PeriodosEscolares.FirstOrDefaultAsync(p => p.PeriodoEscolarId == id)
            ?? throw new InvalidOperationException("Debe seleccionar un periodo valido.");

        // Closing both clears Activo and sets Cerrado, so ObtenerAsync then shows the period as
        // "Cerrado".
        periodo.Activo = false;
        periodo.Cerrado = true;
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Cerrar periodo escolar", "PeriodosEscolares", periodo.PeriodoEscolarId.ToString(CultureInfo.InvariantCulture),
            new
            {
                periodo.PeriodoEscolarId,
                periodo.Nombre,
                periodo.Activo,
                periodo.Cerrado
            });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Deactivates a level without deleting it. Its grades and sections are left unchanged.
    /// </summary>
    public async Task DesactivarNivelAsync(string codigo)
    {
        DemandWrite();

        var id = ExtraerId(codigo);
        var nivel = await _context.NivelesAcademicos.FirstOrDefaultAsync(n => n.NivelAcademicoId == id)
            ?? throw new InvalidOperationException("Debe seleccionar un nivel valido.");

        nivel.Activo = false;
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Desactivar nivel academico", "NivelesAcademicos", nivel.NivelAcademicoId.ToString(CultureInfo.InvariantCulture),
            new
            {
                nivel.NivelAcademicoId,
                nivel.Nombre,
                nivel.Activo
            });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Deactivates a grade without deleting it. Its sections keep their own Activo flag.
    /// </summary>
    public async Task DesactivarGradoAsync(string codigo)
    {
        DemandWrite();

        var id = ExtraerId(codigo);
        var grado = await _context.Grados.FirstOrDefaultAsync(g => g.GradoId == id)
            ?? throw new InvalidOperationException("Debe seleccionar un grado valido.");

        grado.Activo = false;
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Desactivar grado", "Grados", grado.GradoId.ToString(CultureInfo.InvariantCulture),
            new
            {
                grado.GradoId,
                grado.Nombre,
                grado.Activo
            });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// A deactivated section no longer appears in ObtenerAsync's section list, but its capacity
    /// still counts in its grade's total.
    /// </summary>
    public async Task DesactivarSeccionAsync(string codigo)
    {
        DemandWrite();

        var id = ExtraerId(codigo);
        var seccion = await _context.Secciones.FirstOrDefaultAsync(s => s.SeccionId == id)
            ?? throw new InvalidOperationException("Debe seleccionar una seccion valida.");

        seccion.Activo = false;
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Desactivar seccion", "Secciones", seccion.SeccionId.ToString(CultureInfo.InvariantCulture),
            new
            {
                seccion.SeccionId,
                seccion.Nombre,
                seccion.Activo
            });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Unlike the other Desactivar methods, the code is compared exactly as given, with no id
    /// parsing or trimming.
    /// </summary>
    public async Task DesactivarMateriaAsync(string codigo)
    {
        DemandWrite();

        var materia = await _context.Materias.FirstOrDefaultAsync(m => m.Codigo == codigo)
            ?? throw new InvalidOperationException("Debe seleccionar una materia valida.");

        materia.Activo = false;
        await _context.SaveChangesAsync();
        RegistrarAuditoria("Desactivar materia", "Materias", materia.Codigo, new
        {
            materia.Codigo,
            materia.Nombre,
            materia.Activo
        });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Every write method calls this before any lookup or change: first the ACADEMICO_CONFIG_ADMIN
    /// permission demand, then the write-access demand.
    /// </summary>
    private void DemandWrite()
    {
        _permissions.Demand("ACADEMICO_CONFIG_ADMIN");
        _writeGuard.DemandWriteAccess();
    }

    /// <summary>
    /// Only adds the row to the context, so the caller must save afterwards. The anonymous object
    /// is stored as JSON, together with the machine name and the local time.
    /// </summary>
    private void RegistrarAuditoria(string accion, string tabla, string registroId, object valorNuevo)
    {
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.UsuarioId,
            Modulo = "Configuracion Academica",
            Accion = accion,
            TablaAfectada = tabla,
            RegistroId = registroId,
            ValorNuevo = JsonSerializer.Serialize(valorNuevo),
            Equipo = Environment.MachineName,
            Fecha = DateTime.Now
        });
    }

    /// <summary>
    /// Matches the exact level name, and the error message repeats the name it was given.
    /// </summary>
    private async Task<NivelAcademico> ObtenerNivelAsync(string nombre)
        => await _context.NivelesAcademicos.FirstOrDefaultAsync(n => n.Nombre == nombre)
           ?? throw new InvalidOperationException($"No existe el nivel academico '{nombre}' en PRIBEREN_DB.");

    /// <summary>
    /// "GRA-0003" resolves to grade id 3. A value without the "GRA-" prefix, or one whose last part
    /// is not a number, is matched as a grade name.
    /// </summary>
    private async Task<Grado> ObtenerGradoAsync(string nombre)
    {
        var id = nombre.StartsWith("GRA-", StringComparison.OrdinalIgnoreCase) ? ExtraerId(nombre) : 0;
        return await _context.Grados.FirstOrDefaultAsync(g => id > 0 ? g.GradoId == id : g.Nombre == nombre)
           ?? throw new InvalidOperationException($"No existe el grado '{nombre}' en PRIBEREN_DB.");
    }

    /// <summary>
    /// Parses the last dash-separated part as an integer: "SEC-0012" gives 12, "15" gives 15, and
    /// "Primaria", null or blank give 0.
    /// </summary>
    private static int ExtraerId(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return 0;
        }

        var partes = codigo.Split('-', StringSplitOptions.RemoveEmptyEntries);
        return int.TryParse(partes.LastOrDefault() ?? string.Empty, out var id) ? id : 0;
    }

    /// <summary>
    /// The trimmed code must have 2 to 12 characters, only letters, digits or dashes, and at least
    /// one letter. "MAT101" passes, while "12" and "X" fail.
    /// </summary>
    private static bool EsCodigoAcademicoManual(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return false;
        }

        var valor = codigo.Trim();

        return valor.Length is >= 2 and <= 12
               && valor.All(c => char.IsLetterOrDigit(c) || c == '-')
               && valor.Any(char.IsLetter);
    }

    /// <summary>
    /// Trims the code and compares it ignoring case. A null code gives false.
    /// </summary>
    private static bool EsMarcadorAutomatico(string? codigo)
        => string.Equals(codigo?.Trim(), "Automatico", StringComparison.OrdinalIgnoreCase)
           || string.Equals(codigo?.Trim(), "Automático", StringComparison.OrdinalIgnoreCase);
}
