/*
 * Reads the installation and activation states, evaluates them through the access policy, and
 * pushes the resulting read-only flag into the write guard before returning the state.
 */
using PRIBEREN.Data.Access;

namespace PRIBEREN.Services;

public sealed class ApplicationAccessService
{
    private readonly InstallationService _installation;
    private readonly LicenciaService _licensing;
    private readonly WriteAccessGuard _writeGuard;

    public ApplicationAccessService(
        InstallationService installation,
        LicenciaService licensing,
        WriteAccessGuard writeGuard)
    {
        _installation = installation;
        _licensing = licensing;
        _writeGuard = writeGuard;
    }

    public async Task<ApplicationAccessState> EvaluateAsync()
    {
        // Runs the two lookups one after the other, installation first, because the policy needs
        // both before deciding.
        var installation = await _installation.GetStateAsync();
        var license = await _licensing.ObtenerEstadoActivacionAsync();
        var state = ApplicationAccessPolicy.Evaluate(installation, license);
        // The guard is set on every evaluation, so a later call after the license or trial changes
        // gives it the new mode's value.
        _writeGuard.SetReadOnly(state.IsReadOnly);
        return state;
    }
}

public sealed record ApplicationAccessState(
    ApplicationAccessMode Mode,
    string Message,
    int TrialDaysRemaining,
    DateTime? TrialExpiresAtUtc,
    EstadoActivacionDto License,
    InstallationStateDto Installation)
{
    /// <summary>
    /// Only ReadOnly counts as read-only; SetupRequired and TrialActive both report false here.
    /// </summary>
    public bool IsReadOnly => Mode == ApplicationAccessMode.ReadOnly;
    public bool IsLicensed => Mode == ApplicationAccessMode.Licensed;
}
