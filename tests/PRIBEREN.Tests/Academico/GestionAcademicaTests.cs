/*
 * Tests the academic management service: teacher assignments, schedules, plans and grading scales.
 * Servicio stores a user, starts a session for that user and returns a service bound to a fresh
 * per-test database. Each test then saves, reads back through ObtenerAsync and deactivates,
 * checking that deactivation changes only the status and keeps the item listed.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Academico;

public class GestionAcademicaTests
{
    /// <summary>
    /// The user is saved before the session starts, so that UsuarioId already holds its database
    /// value.
    /// </summary>
    private static GestionAcademicaService Servicio(TestDatabase db)
    {
        var context = db.CreateDbContext();
        var usuario = new Usuario { NombreCompleto = "Coordinación", UsuarioLogin = "coordinacion", PasswordHash = "x" };
        context.Usuarios.Add(usuario);
        context.SaveChanges();
        var sesion = new CurrentUserSession();
        sesion.Start(usuario.UsuarioId, "coordinacion", "Coordinación", true, [], []);
        return new GestionAcademicaService(context, new WriteAccessGuard(), new PermissionService(sesion), sesion);
    }

    [Fact]
    public async Task Asignacion_docente_crea_curso_materia_y_docente()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db);

        // The assignment names its teacher, subject and course by text, and the save creates those
        // records, which then appear in the active lists.
        await servicio.GuardarAsignacionAsync(new GestionAsignacionDto
        {
            Docente = "Pedro Marte", Materia = "Matemática", Grado = "1ro A", AnoEscolar = "2026-2027", Estado = "Activa"
        });

        var dto = await servicio.ObtenerAsync();
        var asignacion = Assert.Single(dto.Asignaciones);
        Assert.Equal(("Pedro Marte", "Matemática", "1ro A", "2026-2027", "Activa"),
            (asignacion.Docente, asignacion.Materia, asignacion.Grado, asignacion.AnoEscolar, asignacion.Estado));
        Assert.Equal(["Pedro Marte"], dto.DocentesActivos);
        Assert.Equal(["1ro A"], dto.CursosActivos);

        // Deactivation keeps the assignment listed with status "Inactiva"; an unknown code such as
        // ASG-999 throws instead of being ignored.
        await servicio.DesactivarCursoMateriaAsync(asignacion.Codigo);
        Assert.Equal("Inactiva", Assert.Single((await servicio.ObtenerAsync()).Asignaciones).Estado);
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.DesactivarCursoMateriaAsync("ASG-999"));

        // El horario de un curso no cambia el de otro curso con la misma materia.
        await servicio.GuardarAsignacionAsync(new GestionAsignacionDto
        {
            Docente = "Pedro Marte", Materia = "Matemática", Grado = "1ro B", AnoEscolar = "2026-2027", Estado = "Activa"
        });
        // A second course with the same subject gives two schedule rows, so the test can check
        // that they are independent.
        var horarios = (await servicio.ObtenerAsync()).Horarios;
        horarios[0].Dia = "Viernes";
        await servicio.GuardarHorarioAsync(horarios[0]);
        // horarios[1].Dia comes from the snapshot taken before the save, so the test expects the
        // second course's day to be unchanged while only the first becomes "Viernes".
        Assert.Equal(["Viernes", horarios[1].Dia], (await servicio.ObtenerAsync()).Horarios.Select(h => h.Dia));
    }

    [Fact]
    public async Task Plan_guardado_en_configuracion_se_desactiva()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db);

        // A plan saved with an explicit code keeps it, and that code can later be used to
        // deactivate it.
        await servicio.GuardarPlanAsync(new GestionPlanificacionDto { Codigo = "PLA-001", Estado = "Activo" });
        await servicio.DesactivarPlanAsync("PLA-001");

        var plan = Assert.Single((await servicio.ObtenerAsync()).Planes);
        Assert.Equal(("PLA-001", "Inactivo"), (plan.Codigo, plan.Estado));
    }

    [Fact]
    public async Task Escalas_nuevas_reciben_su_propio_codigo_y_se_desactivan()
    {
        using var db = new TestDatabase();
        var servicio = Servicio(db);

        // Neither scale gives a code, so each must receive its own; the distinct count of 2 checks
        // that.
        await servicio.GuardarEscalaAsync(new GestionEscalaDto { Literal = "A", Desde = 90, Hasta = 100, Resultado = "Aprobado", Estado = "Activa" });
        await servicio.GuardarEscalaAsync(new GestionEscalaDto { Literal = "F", Desde = 0, Hasta = 59, Resultado = "Reprobado", Estado = "Activa" });
        var escalas = (await servicio.ObtenerAsync()).Escalas;
        Assert.Equal(["A", "F"], escalas.Select(e => e.Literal));
        Assert.Equal(2, escalas.Select(e => e.Codigo).Distinct().Count());

        // Only the second scale is deactivated, and the list keeps its A-then-F order with the
        // first still "Activa".
        await servicio.DesactivarEscalaAsync(escalas[1].Codigo);
        Assert.Equal(["Activa", "Inactiva"], (await servicio.ObtenerAsync()).Escalas.Select(e => e.Estado));
    }
}
