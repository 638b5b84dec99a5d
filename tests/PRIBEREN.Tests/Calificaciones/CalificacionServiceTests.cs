/*
 * Tests `CalificacionService` with two seeded students. It saves an evaluation and two grades,
 * checks the computed averages, pass/fail status and audit entries, and deletes one grade. A
 * second test checks that an out-of-range mark, an inverted scale and a session with no
 * permissions are rejected.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Calificaciones;

public class CalificacionServiceTests
{
    /// <summary>
    /// The permissions are passed in, so a test can build a session holding exactly the permission
    /// codes it needs.
    /// </summary>
    private static CalificacionService CrearServicio(PriberenDbContext context, params string[] permisos)
    {
        var usuario = new Usuario { NombreCompleto = "Docente", UsuarioLogin = "docente", PasswordHash = "x" };
        context.Usuarios.Add(usuario);
        context.Estudiantes.AddRange(
            new Estudiante { CodigoEstudiante = "EST-0001", Nombres = "Ana", Apellidos = "Pérez" },
            new Estudiante { CodigoEstudiante = "EST-0002", Nombres = "Luis", Apellidos = "Gómez" });
        context.SaveChanges();
        var session = new CurrentUserSession();
        session.Start(usuario.UsuarioId, "docente", "Docente", false, [], permisos);
        return new CalificacionService(context, new WriteAccessGuard(), session);
    }

    [Fact]
    public async Task Notas_registradas_dan_el_promedio_y_el_estado_que_calcula_el_servicio()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = CrearServicio(context, PermissionCodes.GradesManage);

        await service.GuardarEvaluacionAsync(new CalificacionEvaluacionDto { Titulo = "Parcial 1", Materia = "Matemática", Valor = 30, Fecha = new DateTime(2026, 10, 5), Estado = "Publicada" });
        // Ana is given as "code - name", while Luis below is given by name only; both forms
        // resolve to a student.
        await service.GuardarCalificacionAsync(new CalificacionRegistroDto { Estudiante = "EST-0001 - Ana Pérez", Curso = "1ro A", Materia = "Matemática", Tareas = 80, Practicas = 70, Examen = 65 });
        await service.GuardarCalificacionAsync(new CalificacionRegistroDto { Estudiante = "Luis Gómez", Curso = "1ro A", Materia = "Matemática", Tareas = 60, Practicas = 50, Examen = 40 });

        var modulo = await service.ObtenerAsync();

        var ana = modulo.Registros.Single(r => r.Codigo == "EST-0001");
        // 71.67 matches the plain mean of the three marks: 215 / 3 = 71.666…, rounded to two
        // decimals. That mean gives "Aprobado".
        Assert.Equal((80m, 70m, 65m, 71.67m, "Aprobado", "1ro A", "Matemática"), (ana.Tareas, ana.Practicas, ana.Examen, ana.Promedio, ana.Estado, ana.Curso, ana.Materia));
        var luis = modulo.Registros.Single(r => r.Codigo == "EST-0002");
        // Luis's marks give 150 / 3 = 50, which is "Reprobado".
        Assert.Equal((50m, "Reprobado"), (luis.Promedio, luis.Estado));
        Assert.Contains(modulo.Evaluaciones, e => e.Titulo == "Parcial 1" && e.Valor == 30m && e.Estado == "Publicada");
        Assert.Equal(["Matemática"], modulo.MateriasActivas);
        // One evaluation plus two grade saves produce three audit entries under "Calificaciones".
        Assert.Equal(3, context.AuditoriaSistema.Count(a => a.Modulo == "Calificaciones"));

        // Deleting Ana's grade leaves only Luis's grade.
        await service.EliminarCalificacionAsync(ana.CalificacionId);
        Assert.Equal(1, context.Calificaciones.Count());
    }

    [Fact]
    public async Task Rechaza_nota_fuera_de_rango_escala_invertida_y_usuario_sin_permiso()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var service = CrearServicio(context, PermissionCodes.GradesManage);

        // An exam mark of 105 is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.GuardarCalificacionAsync(
            new CalificacionRegistroDto { Estudiante = "Ana Pérez", Curso = "1ro A", Materia = "Matemática", Tareas = 90, Practicas = 90, Examen = 105 }));
        // A scale running from 89 down to 80 is rejected as inverted.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GuardarEscalaAsync(
            new CalificacionEscalaDto { Literal = "B", Desde = 89, Hasta = 80, Resultado = "Aprobado", Estado = "Activa" }));
        // Neither rejected call saved a grade.
        Assert.Empty(context.Calificaciones);

        // `new CurrentUserSession()` is never started, so even reading throws
        // `UnauthorizedAccessException`.
        var sinPermiso = new CalificacionService(context, new WriteAccessGuard(), new CurrentUserSession());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => sinPermiso.ObtenerAsync());
    }
}
