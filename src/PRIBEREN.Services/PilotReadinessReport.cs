/*
 * Records describing a pilot readiness run (product, version, start and finish times, machine and
 * user fingerprints, checks and evidence references) and a produced readiness package. Readiness
 * and the status counts are recomputed from Checks on every read, with the readiness verdict taken
 * from PilotReadinessRules.IsPilotReady.
 */
namespace PRIBEREN.Services;

public sealed record PilotReadinessReport(
    string Product,
    string ApplicationVersion,
    DateTime StartedAtUtc,
    DateTime FinishedAtUtc,
    string MachineFingerprint,
    string UserFingerprint,
    IReadOnlyList<PilotReadinessCheck> Checks,
    IReadOnlyList<PilotEvidenceReference> Evidence)
{
    /// <summary>
    /// An empty Checks list gives false; optional checks never block, but a required check in
    /// Warning does.
    /// </summary>
    public bool IsPilotReady => PilotReadinessRules.IsPilotReady(Checks);

    public int PassedCount => Checks.Count(check => check.Status == PilotReadinessStatus.Passed);
    public int WarningCount => Checks.Count(check => check.Status == PilotReadinessStatus.Warning);
    public int FailedCount => Checks.Count(check => check.Status == PilotReadinessStatus.Failed);

    /// <summary>
    /// The banner text follows IsPilotReady only, so warnings alone never change it.
    /// </summary>
    public string ResultText => IsPilotReady
        ? "PILOTO TÉCNICO AUTORIZADO"
        : "PILOTO TÉCNICO BLOQUEADO";
}

public sealed record PilotReadinessPackageResult(
    string PackagePath,
    string HashPath,
    string Sha256,
    long LengthBytes,
    int IncludedFiles,
    DateTime CreatedAtUtc);
