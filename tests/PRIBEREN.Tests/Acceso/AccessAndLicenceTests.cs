/*
 * Covers how trial state and license lock combine into an access mode, the rejection message for
 * an invalid activation serial, and a round trip of the local trial record through a JSON file.
 * Ahora fixes the instant that every date is built from.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Acceso;

public class AccessAndLicenceTests
{
    private static readonly DateTime Ahora = new(2026, 9, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A lock flag of false yields Licensed even for an expired trial. With the lock set, the trial
    /// status picks the mode.
    /// </summary>
    [Theory]
    [InlineData(TrialStatus.SetupRequired, true, ApplicationAccessMode.SetupRequired)]
    [InlineData(TrialStatus.Active, true, ApplicationAccessMode.TrialActive)]
    [InlineData(TrialStatus.Expired, true, ApplicationAccessMode.ReadOnly)]
    [InlineData(TrialStatus.Expired, false, ApplicationAccessMode.Licensed)]
    public void Politica_de_acceso_decide_el_modo(TrialStatus prueba, bool licenciaBloqueada, ApplicationAccessMode esperado)
    {
        // The dates are identical in every row, so only the status and the lock flag change the
        // result.
        var instalacion = new InstallationStateDto(prueba, Ahora.AddDays(-7), Ahora.AddDays(1), Ahora, 1, "Estado de prueba");
        var licencia = EstadoActivacionDto.SinLicencia("EQ-PRUEBA-01");
        licencia.Bloqueada = licenciaBloqueada;

        var estado = ApplicationAccessPolicy.Evaluate(instalacion, licencia);

        Assert.Equal(esperado, estado.Mode);
        Assert.Equal(esperado == ApplicationAccessMode.ReadOnly, estado.IsReadOnly);
    }

    [Fact]
    public async Task Activacion_se_rechaza_con_su_mensaje_sin_la_clave_oficial()
    {
        using var db = new TestDatabase();
        var servicio = new LicenciaService(db.CreateDbContext(), new WriteAccessGuard(), new PermissionService(new CurrentUserSession()));

        var result = await servicio.ActivarLicenciaAsync("EDU-P1-0000-0000-0000-0000");

        Assert.False(result.Correcta);
        // Code and message are joined as "[code] message" so both are checked at once.
        Assert.Equal("[SERIAL_INVALID] La licencia esta incompleta, danada o no es compatible.", $"[{result.Codigo}] {result.Mensaje}");
    }

    [Fact]
    public void Almacen_local_de_prueba_guarda_y_relee_su_constancia()
    {
        // A unique temporary file is used per run and deleted in finally, whether or not the
        // asserts pass.
        var path = Path.Combine(Path.GetTempPath(), $"priberen-trial-{Guid.NewGuid():N}.json");
        var store = new LocalTrialStore(path);
        var record = new LocalTrialRecord(1, "PRIBEREN", "EQ-PRUEBA-01", Ahora, Ahora.AddDays(7), Ahora, "AB12");

        try
        {
            Assert.True(store.TrySave(record));
            // Loading through a new store instance proves the data came from the file. Record
            // equality then compares every field.
            Assert.True(new LocalTrialStore(path).TryLoad(out var leido));
            Assert.Equal(record, leido);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
