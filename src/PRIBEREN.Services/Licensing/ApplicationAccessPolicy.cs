/*
 * Maps an installation state and a license state to one access mode, checked in a fixed priority:
 * setup required, then an unblocked license, then an active trial, otherwise read-only. Each
 * result carries both inputs so callers can show their details.
 */
namespace PRIBEREN.Services;

/// <summary>
/// Freshly installed products follow the product's commercial trial. After the
/// trial ends, PRIBEREN remains open in read-only mode until licensed.
/// </summary>
public static class ApplicationAccessPolicy
{
    public static ApplicationAccessState Evaluate(
        InstallationStateDto installation,
        EstadoActivacionDto license)
    {
        ArgumentNullException.ThrowIfNull(installation);
        ArgumentNullException.ThrowIfNull(license);

        // Setup takes precedence over licensing: even an unblocked license yields SetupRequired,
        // with zero days remaining and no expiry date.
        if (installation.SetupRequired)
            return new ApplicationAccessState(
                ApplicationAccessMode.SetupRequired,
                installation.Message,
                0,
                null,
                license,
                installation);

        // An unblocked license wins over any trial status; the trial expiry is still passed
        // through, but days remaining are reported as zero.
        if (!license.Bloqueada)
            return new ApplicationAccessState(
                ApplicationAccessMode.Licensed,
                license.Mensaje,
                0,
                installation.TrialExpiresAtUtc,
                license,
                installation);

        // Reached only when the license is blocked, so an active trial is the only unlicensed path
        // to full access.
        if (installation.Status == TrialStatus.Active)
            return new ApplicationAccessState(
                ApplicationAccessMode.TrialActive,
                installation.Message,
                installation.DaysRemaining,
                installation.TrialExpiresAtUtc,
                license,
                installation);

        // Every other case ends here; an Invalid status keeps the installation's own message,
        // while any other status gets the fixed trial-ended text.
        return new ApplicationAccessState(
            ApplicationAccessMode.ReadOnly,
            installation.Status == TrialStatus.Invalid
                ? installation.Message
                : "La prueba integral terminó. Puede consultar y exportar sus datos; para registrar cambios debe activar PRIBEREN.",
            0,
            installation.TrialExpiresAtUtc,
            license,
            installation);
    }
}
