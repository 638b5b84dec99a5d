/*
 * Tests the production acceptance rules and a pilot readiness run built on exported acceptance
 * evidence. Check and Report build fixed reports in which only the status and the required flag
 * vary. The pilot test exports one passing and one failing report to a temporary folder. It runs
 * the pilot against each with a dummy installer file, then packages the passing evidence.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Administracion;

public class AcceptanceAndPilotTests
{
    private static ProductionAcceptanceCheck Check(ProductionAcceptanceStatus status, bool required) =>
        new("runtime", "Plataforma", "Runtime", status, required, "detalle", 3);

    private static ProductionAcceptanceReport Report(params ProductionAcceptanceCheck[] checks) =>
        new("PRIBEREN Enterprise", "1.26.2", DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow, "os", "net", "X64", "M", "U", "srv", "PRIBEREN_DB", checks);

    [Fact]
    public void Candidato_aprobado_solo_si_las_pruebas_obligatorias_aprueban()
    {
        // An optional check's warning still lets the candidate pass. The counts are one passed,
        // one warning and none failed.
        var aprobado = Report(Check(ProductionAcceptanceStatus.Passed, true), Check(ProductionAcceptanceStatus.Warning, false));
        var rechazado = Report(Check(ProductionAcceptanceStatus.Passed, true), Check(ProductionAcceptanceStatus.Failed, true));

        Assert.Equal(("CANDIDATO TÉCNICO APROBADO", 1, 1, 0), (aprobado.ResultText, aprobado.PassedCount, aprobado.WarningCount, aprobado.FailedCount));
        Assert.False(rechazado.IsCandidateReady);
        Assert.Equal("FALLÓ", rechazado.Checks[1].StatusText);
        // An empty check list is not ready.
        Assert.False(ProductionAcceptanceRules.IsCandidateReady([]));
    }

    [Fact]
    public async Task Piloto_evalua_la_evidencia_exportada_y_el_instalador()
    {
        var folder = Directory.CreateTempSubdirectory("priberen-pilot-").FullName;
        try
        {
            using var db = new TestDatabase();
            using var context = db.CreateDbContext();
            var session = new CurrentUserSession();
            session.Start(1, "admin", "Administrador", true, [], []);
            var permissions = new PermissionService(session);
            var acceptance = new ProductionAcceptanceService(context, new StartupReadinessService(context), session, permissions, new WriteAccessGuard());
            var pilot = new PilotReadinessService(session, permissions);
            var installer = Path.Combine(folder, "PRIBEREN_Setup.exe");
            await File.WriteAllTextAsync(installer, "instalador");

            // Export accepts a path without an extension as well as one ending in .json, and
            // reports the JSON file it wrote.
            var aprobado = await acceptance.ExportAsync(Report(Check(ProductionAcceptanceStatus.Passed, true)), Path.Combine(folder, "aceptacion"));
            var rechazado = await acceptance.ExportAsync(Report(Check(ProductionAcceptanceStatus.Failed, true)), Path.Combine(folder, "rechazo.json"));

            var report = await pilot.RunAsync(aprobado.JsonPath, installer);
            // The failure message lists each check's code and detail, showing why the pilot was
            // not ready.
            Assert.True(report.IsPilotReady, string.Join("\n", report.Checks.Select(c => c.Code + ": " + c.Detail)));
            // One warning and two evidence items are expected for the approved report with this
            // installer.
            Assert.Equal(1, report.WarningCount);
            Assert.Equal(2, report.Evidence.Count);

            var bloqueado = await pilot.RunAsync(rechazado.JsonPath, installer);
            Assert.Equal("PILOTO TÉCNICO BLOQUEADO", bloqueado.ResultText);
            // Exactly one check fails for the rejected report: the release result.
            Assert.Equal("release-result", Assert.Single(bloqueado.Checks, c => c.Status == PilotReadinessStatus.Failed).Code);

            var package = await pilot.ExportPackageAsync(report, aprobado.JsonPath, installer, Path.Combine(folder, "expediente"));
            Assert.True(File.Exists(package.PackagePath));
            // The hash file must contain the package's SHA-256 text.
            Assert.Contains(package.Sha256, await File.ReadAllTextAsync(package.HashPath));
        }
        finally
        {
            // The whole temporary folder, including exports and package, is removed even when an
            // assert fails.
            Directory.Delete(folder, recursive: true);
        }
    }
}
