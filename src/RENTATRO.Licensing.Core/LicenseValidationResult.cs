/*
 * Validation outcome built only through Ok, which carries the payload and a fixed success message,
 * or through Fail, which carries a message and no payload.
 */
namespace RENTATRO.Licensing.Core;

public sealed class LicenseValidationResult
{
    private LicenseValidationResult(bool isValid, string message, LicensePayload? payload)
    {
        IsValid = isValid;
        Message = message;
        Payload = payload;
    }

    public bool IsValid { get; }

    public string Message { get; }

    public LicensePayload? Payload { get; }

    public static LicenseValidationResult Ok(LicensePayload payload)
        => new(true, "Licencia válida.", payload);

    public static LicenseValidationResult Fail(string message)
        => new(false, message, null);
}
