/*
 * Tests the student, tutor, teacher, academic setup and enrollment services against a per-test
 * database. Each test opens a context through Abrir, which stores a user and starts a session for
 * that user. It then builds services that share that one context, so data saved by one service is
 * visible to the next. The last test checks the sequential code generator directly, without a
 * database.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Academico;

public class AcademicoTests
{
    /// <summary>
    /// Saves the user before starting the session, because UsuarioId is filled only by SaveChanges;
    /// starting first would bind the session to id 0.
    /// </summary>
    private static (PriberenDbContext Context, PermissionService Permisos, CurrentUserSession Sesion) Abrir(TestDatabase db)
    {
        var context = db.CreateDbContext();
        var usuario = new Usuario { NombreCompleto = "Dirección", UsuarioLogin = "direccion", PasswordHash = "x" };
        context.Usuarios.Add(usuario);
        context.SaveChanges();
        var sesion = new CurrentUserSession();
        sesion.Start(usuario.UsuarioId, "direccion", "Dirección", true, [], []);
        return (context, new PermissionService(sesion), sesion);
    }

    [Fact]
    public async Task Estudiante_registrado_se_encuentra_y_se_actualiza()
    {
        using var db = new TestDatabase();
        var (context, permisos, _) = Abrir(db);
        var servicio = new EstudianteService(context, new WriteAccessGuard(), permisos);

        // No code is given, so the service assigns the first sequential code.
        await servicio.GuardarAsync(new EstudianteDto { Nombres = "Luis", Apellidos = "Gómez", Sexo = "M", Estado = "Activo" });
        var registrado = Assert.Single(await servicio.ObtenerTodosAsync());
        Assert.Equal("EST-0001", registrado.Codigo);

        registrado.Telefono = "809-555-0101";
        // Setting Estado to "Retirado" is expected to clear the entity's Activo flag, which is
        // checked below.
        registrado.Estado = "Retirado";
        await servicio.GuardarAsync(registrado);

        var actualizado = Assert.Single(await servicio.ObtenerTodosAsync());
        Assert.Equal("809-555-0101", actualizado.Telefono);
        Assert.False(context.Estudiantes.Single().Activo);
        Assert.Equal("EST-0002", await servicio.ObtenerSiguienteCodigoAsync());

        // A new DTO that repeats an existing code does not overwrite that student: the store ends
        // with both EST-0001 and EST-0002.
        await servicio.GuardarAsync(new EstudianteDto { Codigo = "EST-0001", Nombres = "Ana", Apellidos = "Díaz" });
        Assert.Equal(["EST-0001", "EST-0002"], context.Estudiantes.Select(e => e.CodigoEstudiante).OrderBy(c => c).ToArray());
    }

    [Fact]
    public async Task Estudiante_sin_nombres_es_rechazado_y_no_queda_guardado()
    {
        using var db = new TestDatabase();
        var (context, permisos, _) = Abrir(db);
        var servicio = new EstudianteService(context, new WriteAccessGuard(), permisos);

        // A null Nombres passes the service and is refused by the database, so the test expects
        // DbUpdateException rather than a validation error.
        await Assert.ThrowsAsync<DbUpdateException>(() =>
            servicio.GuardarAsync(new EstudianteDto { Nombres = null!, Apellidos = "Gómez" }));

        // A fresh context reads the database itself, not the first context's tracked state,
        // proving that no row was written.
        Assert.Equal(0, await db.CreateDbContext().Estudiantes.CountAsync());
    }

    [Fact]
    public async Task Tutor_queda_vinculado_al_estudiante()
    {
        using var db = new TestDatabase();
        var (context, permisos, _) = Abrir(db);
        var estudiantes = new EstudianteService(context, new WriteAccessGuard(), permisos);
        await estudiantes.GuardarAsync(new EstudianteDto { Nombres = "Ana", Apellidos = "Díaz" });

        // The tutor is linked by the student's code, but it is read back with the student's full
        // name.
        await new TutorService(context, new WriteAccessGuard(), permisos).GuardarAsync(new TutorDto
        {
            Nombres = "Rosa", Apellidos = "Díaz", Cedula = "001-0000001-1", TipoTutor = "Madre",
            EstudianteVinculado = "EST-0001", EsPrincipal = true, PuedeRetirar = true, Estado = "Activo"
        });

        var tutor = Assert.Single(await new TutorService(context, new WriteAccessGuard(), permisos).ObtenerTodosAsync());
        Assert.Equal("Ana Díaz", tutor.EstudianteVinculado);
        Assert.True(tutor.EsPrincipal && tutor.PuedeRetirar);
        // The link is visible from both sides: the student shows its tutor, and the tutor list
        // shows its student.
        Assert.Equal("Rosa Díaz", Assert.Single(await estudiantes.ObtenerTodosAsync()).Tutor);
        Assert.Equal("Ana Díaz", Assert.Single(await estudiantes.ObtenerTutoresAsync()).Estudiante);
    }

    [Fact]
    public async Task Docente_registrado_recibe_codigo_secuencial()
    {
        using var db = new TestDatabase();
        var (context, permisos, _) = Abrir(db);
        var servicio = new DocenteService(context, new WriteAccessGuard(), permisos);

        await servicio.GuardarAsync(new DocenteDto { Nombres = "Pedro", Apellidos = "Marte", Materia = "Matemática", Estado = "Activo" });

        var docente = Assert.Single(await servicio.ObtenerTodosAsync());
        Assert.Equal("DOC-0001", docente.Codigo);
        Assert.Equal("Matemática", docente.Materia);

        // As with students, a new teacher that repeats DOC-0001 receives DOC-0002 instead of
        // replacing the first.
        await servicio.GuardarAsync(new DocenteDto { Codigo = "DOC-0001", Nombres = "Rosa", Apellidos = "Díaz", Materia = "Lengua", Estado = "Activo" });
        Assert.Equal(["DOC-0001", "DOC-0002"], context.Docentes.Select(d => d.CodigoDocente).OrderBy(c => c).ToArray());
    }

    [Fact]
    public async Task Periodo_nivel_grado_seccion_y_materia_configurados()
    {
        using var db = new TestDatabase();
        var (context, permisos, sesion) = Abrir(db);
        var servicio = new AcademicoConfiguracionService(context, new WriteAccessGuard(), permisos, sesion);

        // An empty code asks for a new record; the last argument is the period type.
        await servicio.GuardarPeriodoEscolarAsync("", "2026-2027", new DateTime(2026, 8, 1), new DateTime(2027, 6, 30), "Activo", "Evaluación");
        await servicio.GuardarNivelAsync("", "Primaria", "Primer ciclo", "Activo");
        await servicio.GuardarGradoAsync("", "Primaria", "1ro", 25, "Activo");
        await servicio.GuardarSeccionAsync("", "1ro", "B", "A-102", 20);
        // A code of "Automático" still yields the generated code MAT-0001.
        await servicio.GuardarMateriaAsync("Automático", "Lengua", "Primaria", 5, "Activo");

        var dto = await servicio.ObtenerAsync();
        Assert.Equal(("Evaluación", "Activo"), (Assert.Single(dto.Periodos).Tipo, dto.Periodos[0].Estado));
        Assert.Equal("Primer ciclo", Assert.Single(dto.Niveles).Descripcion);
        Assert.Equal(45, Assert.Single(dto.Grados).Capacidad); // sección A creada con el grado + sección B
        // Sections come back in name order, with the automatic A before the added B.
        Assert.Equal(["A", "B"], dto.Secciones.Select(s => s.Nombre));
        var materia = Assert.Single(dto.Materias);
        Assert.Equal(("MAT-0001", "Primaria", 5), (materia.Codigo, materia.Nivel, materia.HorasSemanales));
        // Five saves produce five audit rows in the "Configuracion Academica" module, one per
        // call.
        Assert.Equal(5, await context.AuditoriaSistema.CountAsync(a => a.Modulo == "Configuracion Academica"));

        // Closing a period is a separate call, and the period stays listed with status "Cerrado".
        await servicio.CerrarPeriodoEscolarAsync(dto.Periodos[0].Codigo);
        Assert.Equal("Cerrado", (await servicio.ObtenerAsync()).Periodos[0].Estado);

        // Con "1ro" en dos niveles, la sección va al grado elegido por su código.
        await servicio.GuardarNivelAsync("", "Secundaria", "Segundo ciclo", "Activo");
        await servicio.GuardarGradoAsync("", "Secundaria", "1ro", 30, "Activo");
        // The grade is picked by Nivel, because both grades are named "1ro".
        var gradoSecundaria = (await servicio.ObtenerAsync()).Grados.Single(g => g.Nivel == "Secundaria").Codigo;
        await servicio.GuardarSeccionAsync("", gradoSecundaria, "C", "A-103", 30);
        var seccionC = (await servicio.ObtenerAsync()).Secciones.Single(s => s.Nombre == "C");
        Assert.Equal((gradoSecundaria, "A-103"), (seccionC.GradoCodigo, seccionC.Aula));
    }

    [Fact]
    public async Task Grado_de_un_nivel_inexistente_es_rechazado()
    {
        using var db = new TestDatabase();
        var (context, permisos, sesion) = Abrir(db);
        var servicio = new AcademicoConfiguracionService(context, new WriteAccessGuard(), permisos, sesion);

        // Saving a grade under a level that was never created throws, and the message names that
        // level.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.GuardarGradoAsync("", "Secundaria", "1ro", 30, "Activo"));
        Assert.Contains("Secundaria", error.Message);
    }

    [Fact]
    public async Task Inscripcion_y_solicitud_procesadas_y_estudiante_desconocido_rechazado()
    {
        using var db = new TestDatabase();
        var (context, permisos, sesion) = Abrir(db);
        await new EstudianteService(context, new WriteAccessGuard(), permisos).GuardarAsync(new EstudianteDto { Nombres = "Ana", Apellidos = "Díaz" });
        var servicio = new InscripcionService(context, new WriteAccessGuard(), permisos, sesion);

        // The student is referenced by full name here and by code in the request below; both
        // resolve to the same student.
        await servicio.GuardarAsync(new InscripcionDto { Estudiante = "Ana Díaz", TipoInscripcion = "Nuevo Ingreso", Periodo = "2026-2027", Grado = "1ro", Seccion = "A" });
        var solicitud = new SolicitudInscripcionDto { Estudiante = "EST-0001", Tipo = "Reinscripción", Periodo = "2026-2027" };
        await servicio.GuardarSolicitudAsync(solicitud);

        var inscripcion = Assert.Single(await servicio.ObtenerTodasAsync());
        Assert.Equal(("INS-0001", "1ro", "A", "Activa"), (inscripcion.Numero, inscripcion.Grado, inscripcion.Seccion, inscripcion.Estado));
        Assert.Equal("Pendiente", Assert.Single(await servicio.ObtenerSolicitudesAsync()).Estado);
        // The catalogue lists "2026-2027" although this test configured no school period.
        Assert.Equal(["2026-2027"], (await servicio.ObtenerCatalogosAsync()).PeriodosEscolares);

        // An unknown student name is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.GuardarAsync(new InscripcionDto { Estudiante = "Nadie" }));

        // Cancelling keeps the enrollment listed and only changes its status to "Anulada".
        await servicio.AnularAsync(inscripcion.InscripcionId);
        Assert.Equal("Anulada", Assert.Single(await servicio.ObtenerTodasAsync()).Estado);
    }

    [Fact]
    public void Siguiente_codigo_secuencial_ocupa_el_primer_numero_libre()
    {
        // Number 1 is taken, so 2 is the first free number. DOC-0002 has another prefix, EST-A has
        // no number, and the null entry does not throw.
        Assert.Equal("EST-0002", EntityCodeGenerator.NextSequentialCode("EST-", ["EST-0001", "est-0003", "DOC-0002", "EST-A", null]));
        // The third argument sets the digit count, so an empty list gives MAT-001 instead of
        // MAT-0001.
        Assert.Equal("MAT-001", EntityCodeGenerator.NextSequentialCode("MAT-", [], 3));
        // A prefix with no digits after it is not a sequential code.
        Assert.False(EntityCodeGenerator.IsSequentialCode("EST-", "EST-"));
    }
}
