/*
 * Holds the shared fixtures for the RRHH tests: a fixed session, and a seeded employee built
 * through the real department, position and employee services. It also tests employee search,
 * duplicate or incomplete employees, and personal file records. Other RRHH test classes import
 * both helpers statically, so any change to the seeded data affects their expected counts and
 * values too.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.RRHH;

public class RRHHPersonalTests
{
    internal static CurrentUserSession Sesion()
    {
        var sesion = new CurrentUserSession();
        // Sets user ID 1, not master, with role RRHH and permission RRHH_ADMIN; each call builds a
        // new session object.
        sesion.Start(1, "rrhh", "Recursos Humanos", false, ["RRHH"], ["RRHH_ADMIN"]);
        return sesion;
    }

    /// <summary>Usuario 1 (el de la sesión, que firma la auditoría) y un empleado con su departamento y cargo.</summary>
    internal static async Task<Empleado> CrearEmpleadoAsync(PriberenDbContext context)
    {
        // The session is fixed to user 1, so this helper relies on running against an empty
        // database where the user added here receives that ID.
        context.Usuarios.Add(new Usuario { NombreCompleto = "Recursos Humanos", UsuarioLogin = "rrhh", PasswordHash = "x" });
        var permisos = new PermissionService(Sesion());
        var guard = new WriteAccessGuard();
        // Each entity is created through its service, so that service's validation and code
        // assignment apply, and later steps use the IDs it returns.
        var departamento = await new DepartamentoService(context, guard, permisos).CrearAsync(new Departamento { Nombre = "Finanzas" });
        var cargo = await new CargoService(context, guard, permisos)
            .CrearAsync(new Cargo { Nombre = "Contador", DepartamentoId = departamento.DepartamentoId, SalarioBase = 45000m });
        // No CodigoEmpleado is set here; the service assigns one, which is EMP-0001 on an empty
        // database.
        return await new EmpleadoService(context, guard, permisos).CrearAsync(new Empleado
        {
            Nombres = "Ana",
            Apellidos = "Pérez",
            Cedula = "001-0000001-1",
            DepartamentoId = departamento.DepartamentoId,
            CargoId = cargo.CargoId,
            SalarioBase = 45000m
        });
    }

    [Fact]
    public async Task Empleado_con_departamento_cargo_y_contrato_se_encuentra_al_buscar()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var empleado = await CrearEmpleadoAsync(context);
        var contratos = new ContratoService(context, new WriteAccessGuard(), new PermissionService(Sesion()));
        await contratos.CrearAsync(new Contrato
        {
            EmpleadoId = empleado.EmpleadoId, TipoContrato = "Indefinido", FechaInicio = DateTime.Today, Salario = 45000m, Estado = "Activo"
        });

        // "contador" is lower case yet matches the position name, and the result comes back with
        // its Cargo loaded.
        var encontrado = Assert.Single(await new EmpleadoService(context, new WriteAccessGuard(), new PermissionService(Sesion())).BuscarAsync("contador"));

        Assert.Equal("EMP-0001", encontrado.CodigoEmpleado);
        Assert.Equal("Contador", encontrado.Cargo!.Nombre);
        Assert.Equal("Indefinido", Assert.Single(await contratos.ObtenerPorEmpleadoAsync(empleado.EmpleadoId)).TipoContrato);
    }

    [Fact]
    public async Task Empleado_con_cedula_repetida_o_sin_apellidos_se_rechaza()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        await CrearEmpleadoAsync(context);
        var empleados = new EmpleadoService(context, new WriteAccessGuard(), new PermissionService(Sesion()));

        var repetido = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            empleados.CrearAsync(new Empleado { Nombres = "Luis", Apellidos = "Gómez", Cedula = "001-0000001-1" }));
        // Missing surnames fail with an argument error, which differs from the duplicate-ID error
        // above.
        await Assert.ThrowsAsync<ArgumentException>(() => empleados.CrearAsync(new Empleado { Nombres = "Luis" }));

        Assert.Contains("cédula", repetido.Message);
        // The count is still 1, so neither rejected employee was stored.
        Assert.Equal(1, await empleados.ContarEmpleadosAsync());
    }

    [Fact]
    public async Task Expediente_y_documento_se_registran_en_el_expediente_personal()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var empleado = await CrearEmpleadoAsync(context);
        var registros = new RRHHPersonalRecordsService(context, new WriteAccessGuard(), Sesion());

        await registros.RegistrarExpedienteAsync(new RRHHExpedienteRequest(empleado.EmpleadoId, "Acta de nacimiento", DateTime.Today, "Copia certificada", "Vigente"));
        await registros.RegistrarDocumentoAsync(new RRHHDocumentoRequest(
            empleado.EmpleadoId, "Certificado", "Certificado médico", DateTime.Today, DateTime.Today.AddYears(1), "Vigente", ""));

        Assert.Equal("Acta de nacimiento", Assert.Single(await registros.ObtenerExpedientesAsync()).TipoDocumento);
        Assert.Equal(DateTime.Today.AddYears(1), Assert.Single(await registros.ObtenerDocumentosAsync()).FechaVencimiento);
        // Each of the two registrations writes one audit row.
        Assert.Equal(2, context.AuditoriaSistema.Count(a => a.Modulo == "RRHH"));
    }
}
