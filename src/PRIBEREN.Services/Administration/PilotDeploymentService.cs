/*
 * Describes the results of pilot readiness checks and the references to evidence files as
 * immutable records. Each check also gives Spanish display text for its status, for whether it is
 * required, and for its duration, which shows "< 1 ms" for zero or negative values.
 */
using System.Globalization;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

public sealed record PilotReadinessCheck(
    string Code,
    string Category,
    string Name,
    PilotReadinessStatus Status,
    bool Required,
    string Detail,
    long DurationMilliseconds)
{
    public bool Passed => Status == PilotReadinessStatus.Passed;
    /// <summary>
    /// Any status other than Passed or Warning is shown as failed.
    /// </summary>
    public string StatusText => Status switch
    {
        PilotReadinessStatus.Passed => "APROBADO",
        PilotReadinessStatus.Warning => "ADVERTENCIA",
        _ => "FALLÓ"
    };
    public string RequiredText => Required ? "Sí" : "No";
    public string DurationText => DurationMilliseconds < 1
        ? "< 1 ms"
        : DurationMilliseconds.ToString(CultureInfo.CurrentCulture) + " ms";
}

public sealed record PilotEvidenceReference(
    string Role,
    string FileName,
    long LengthBytes,
    string Sha256,
    DateTime LastWriteTimeUtc);
