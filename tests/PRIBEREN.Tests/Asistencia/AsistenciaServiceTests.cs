/*
 * Tests `AsistenciaService` with four seeded students, one of them inactive, and a session holding
 * `PermissionCodes.AttendanceManage`. One day's presences, lates, absences and justifications are
 * saved, and the day's per-course summary is read back. Other tests cover marking everyone present
 * and the paths that reject input.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Asistencia;

public class AsistenciaServiceTests
{
    /// <summary>
    /// A fixed date makes each result independent of the day the tests run.
    /// </summary>
    private static readonly DateTime Dia = new(2026, 9, 14);

    /// <summary>
    /// Seeds the students and saves them synchronously before building the service. The optional
    /// guard lets a test keep its own reference and later switch it to read-only.
    /// </summary>
    private static AsistenciaService CrearServicio(PriberenDbContext context, WriteAccessGuard? guard = null)
    {
        var session = new CurrentUserSession();
        session.Start(1, "docente", "Docente", false, [], [PermissionCodes.AttendanceManage]);
        context.Estudiantes.AddRange(
            new Estudiante { CodigoEstudiante = "EST-0001", Nombres = "Ana", Apellidos = "Pérez" },
            new Estudiante { CodigoEstudiante = "EST-0002", Nombres = "Luis", Apellidos = "Gómez" },
            new Estudiante { CodigoEstudiante = "EST-0003", Nombres = "Marta", Apellidos = "Díaz" },
            new Estudiante { CodigoEstudiante = "EST-0004", Nombres = "Pedro", Apellidos = "Ruiz", Activo = false });
        context.SaveChanges();
        return new AsistenciaService(context, guard ?? new WriteAccessGuard(), new PermissionService(session));
    }

    [Fact]
    public async Task Dia_de_un_curso_con_ausencia_tardanza_y_justificacion_se_cuenta_en_el_resumen()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = CrearServicio(context);

        // Un registro del día anterior no debe verse ni ser pisado por los del día.
        await service.GuardarRegistroAsync(new AsistenciaRegistroDto { Codigo = "EST-0002", Nombres = "Luis", Apellidos = "Gómez", Curso = "1ro A", Estado = "Presente" }, Dia.AddDays(-1));
        // Daily records name the student by code, while lates, absences and justifications name
        // the student by full name.
        await service.GuardarRegistroAsync(new AsistenciaRegistroDto { Codigo = "EST-0001", Nombres = "Ana", Apellidos = "Pérez", Curso = "1ro A", Estado = "Presente" }, Dia);
        await service.GuardarTardanzaAsync(new AsistenciaTardanzaDto { Estudiante = "Luis Gómez", Curso = "1ro A", HoraLlegada = "07:50", Fecha = Dia, Estado = "Sin Justificar" });
        await service.GuardarAusenciaAsync(new AsistenciaAusenciaDto { Estudiante = "Marta Díaz", Curso = "1ro A", Fecha = Dia, Estado = "Sin Justificar" });
        // The approved justification for Marta's absence later shows on that absence as
        // "Justificada", with the detail in its `Motivo`.
        await service.GuardarJustificacionAsync(new AsistenciaJustificacionDto { Estudiante = "Marta Díaz", Tipo = "Ausencia", Fecha = Dia, Estado = "Aprobada", Detalle = "Cita médica" });

        var modulo = await service.ObtenerAsync(Dia);

        // Three entries for `Dia`: Ana present, Luis late and Marta absent. Luis's record from the
        // previous day is not part of this day.
        Assert.Equal(3, modulo.RegistroDiario.Count);
        var curso = Assert.Single(modulo.Cursos);
        // One course with Total 3 and one each of present, absent and late gives "Atencion".
        // Contrast the all-present case below, which gives "Normal".
        Assert.Equal(("1ro A", 3, 1, 1, 1, "Atencion"), (curso.Curso, curso.Total, curso.Presentes, curso.Ausentes, curso.Tardanzas, curso.Estado));
        Assert.Equal("07:50", Assert.Single(modulo.Tardanzas).HoraLlegada);
        var ausencia = Assert.Single(modulo.Ausencias);
        Assert.Equal("Justificada", ausencia.Estado);
        Assert.Contains("Cita médica", ausencia.Motivo);
        Assert.Equal("Aprobada", Assert.Single(modulo.Justificaciones).Estado);
        Assert.All(modulo.Reportes, r => Assert.Equal("Disponible", r.Estado));
        Assert.Equal(["1ro A"], modulo.CursosActivos);
        // Four rows means the previous-day record was kept next to the three for `Dia`. The
        // justification added no attendance row.
        Assert.Equal(4, context.AsistenciaEstudiantes.Count());
    }

    [Fact]
    public async Task Marcar_todos_presentes_registra_solo_estudiantes_activos()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = CrearServicio(context);

        // No course is supplied, so the students land under "Curso General A".
        await service.MarcarTodosPresentesAsync(Dia);

        var curso = Assert.Single((await service.ObtenerAsync(Dia)).Cursos);
        // Only the three active students are marked, and with all of them present the course shows
        // "Normal".
        Assert.Equal(("Curso General A", 3, 3, "Normal"), (curso.Curso, curso.Total, curso.Presentes, curso.Estado));
    }

    [Fact]
    public async Task Rechaza_estudiante_desconocido_y_escritura_en_solo_lectura()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var guard = new WriteAccessGuard();
        var service = CrearServicio(context, guard);

        // A name that matches no student throws `InvalidOperationException`.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.GuardarAusenciaAsync(new AsistenciaAusenciaDto { Estudiante = "Nadie Registrado", Curso = "1ro A", Fecha = Dia }));
        guard.SetReadOnly(true);
        // With the guard read-only, marking everyone present throws `ReadOnlyModeException`.
        await Assert.ThrowsAsync<ReadOnlyModeException>(() => service.MarcarTodosPresentesAsync(Dia));
        // Neither rejected call left an attendance row.
        Assert.Empty(context.AsistenciaEstudiantes);
    }
}
