/*
 * Checks a candidate password and returns the Spanish message for the first rule it breaks, or
 * null when it passes.
 */
namespace PRIBEREN.Security;

public static class PasswordPolicy
{
    public const int MinimumLength = 12;

    public static string? Validate(string? password, string? userName = null)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinimumLength)
            return $"La contraseña debe tener al menos {MinimumLength} caracteres.";

        // Any character that is neither letter nor digit counts as a symbol, spaces included;
        // "Abcdefghijk1" fails for lacking one.
        if (!password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit) ||
            !password.Any(c => !char.IsLetterOrDigit(c)))
            return "La contraseña debe incluir mayúscula, minúscula, número y símbolo.";

        // The match ignores case, so user "ana" rejects a password containing "ANA".
        if (!string.IsNullOrWhiteSpace(userName) && password.Contains(userName, StringComparison.OrdinalIgnoreCase))
            return "La contraseña no puede contener el nombre de usuario.";

        return null;
    }
}
