namespace RENTATRO.Licensing.Core;

/// <summary>
/// Vigencia efectiva de una licencia: los tipos de plazo fijo corren desde la activación;
/// la licencia personalizada conserva el vencimiento firmado en el serial.
/// </summary>
public static class LicenseEntitlementPolicy
{
    public static DateTimeOffset ResolveExpiration(LicensePayload payload, DateTimeOffset activatedAtUtc)
    {
        // Days and years are added to the UTC instant, whatever offset the caller passed.
        var activated = activatedAtUtc.ToUniversalTime();
        // The match is exact and case-sensitive. Any other type, including a custom one, keeps the
        // signed ExpiresAtUtc.
        return payload.LicenseType switch
        {
            "DEMO7" => activated.AddDays(7),
            "TRIAL10" => activated.AddDays(10),
            "PRO1Y" => activated.AddYears(1),
            "PRO2Y" => activated.AddYears(2),
            _ => payload.ExpiresAtUtc.ToUniversalTime()
        };
    }
}
