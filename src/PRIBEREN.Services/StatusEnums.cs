/*
 * Declares status enumerations for readiness and acceptance checks, startup check severity, trial
 * state, access mode, authentication outcome and backup manifest state; none carries logic.
 */
using PRIBEREN.Services.Finanzas;

namespace PRIBEREN.Services;

public enum PilotReadinessStatus
{
    Passed,
    Warning,
    Failed
}

public enum ProductionAcceptanceStatus
{
    Passed,
    Warning,
    Failed
}

public enum StartupCheckSeverity
{
    Information,
    Warning,
    Critical
}

public enum TrialStatus
{
    /// <summary>
    /// SetupRequired appears both here and in ApplicationAccessMode.
    /// </summary>
    SetupRequired,
    Active,
    Expired,
    Invalid
}

public enum ApplicationAccessMode
{
    SetupRequired,
    Licensed,
    TrialActive,
    ReadOnly
}

public enum AuthenticationStatus
{
    Success,
    InvalidCredentials,
    Locked,
    PasswordChangeRequired
}

public enum BackupManifestState
{
    Missing,
    Valid,
    Invalid
}
