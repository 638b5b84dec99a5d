/*
 * Checks that startup readiness is blocked by a critical failure but not by a warning, that the
 * user message names the failed check, and that a provider other than SQL Server fails the
 * provider check.
 */
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Acceso;

public class StartupReadinessTests
{
    [Fact]
    public void Solo_un_fallo_critico_detiene_el_arranque_y_se_nombra_en_el_mensaje()
    {
        var aviso = new StartupCheckResult("performance-index-IX", "Índice operativo IX", false, StartupCheckSeverity.Warning, "Lento.");
        var critico = new StartupCheckResult("table-Usuarios", "Tabla Usuarios", false, StartupCheckSeverity.Critical, "Falta dbo.Usuarios.");
        // Both checks failed, but only the critical one blocks; removing it with a with-expression
        // makes the report ready.
        var report = new StartupReadinessReport(DateTime.UtcNow, DateTime.UtcNow, "s", "d", "p", null, [aviso, critico]);

        Assert.False(report.IsReady);
        Assert.Equal("PRIBEREN no puede continuar porque falló el control: Tabla Usuarios.\n\nFalta dbo.Usuarios.", report.BuildUserMessage());
        Assert.True((report with { Checks = [aviso] }).IsReady);
    }

    [Fact]
    public async Task Un_proveedor_distinto_de_SQL_Server_no_queda_listo()
    {
        using var db = new TestDatabase();

        var report = await new StartupReadinessService(db.CreateDbContext()).ValidateAsync();

        Assert.False(report.IsReady);
        // The test database is not SQL Server, so the first critical failure is the provider
        // check, while the clock check still passes.
        Assert.Equal("provider", report.CriticalFailures[0].Code);
        Assert.Contains(report.Checks, check => check.Code == "database-clock" && check.Passed);
    }
}
