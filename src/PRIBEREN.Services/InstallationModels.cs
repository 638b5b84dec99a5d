/*
 * Immutable records passed between first-run setup, recovery access and the trial-state display.
 * Being records, they compare by value.
 */
namespace PRIBEREN.Services;

public sealed record InitialSetupRequest(
    string InstitutionName,
    string AdministratorName,
    string UserName,
    string Email,
    string Password,
    string PasswordConfirmation);

public sealed record InitialSetupResult(string RecoveryCode, DateTime TrialExpiresAtUtc);

public sealed record RecoveryAccessResult(string UserName, string NewRecoveryCode);

public sealed record InstallationStateDto(
    TrialStatus Status,
    DateTime TrialStartedAtUtc,
    DateTime TrialExpiresAtUtc,
    DateTime ServerUtc,
    int DaysRemaining,
    string Message)
{
    /// <summary>
    /// Derived from Status alone, so it needs no separate field and cannot drift from Status.
    /// </summary>
    public bool SetupRequired => Status == TrialStatus.SetupRequired;
}
