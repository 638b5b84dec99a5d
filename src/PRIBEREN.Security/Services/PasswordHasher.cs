/*
 * Wraps BCrypt with a fixed cost factor of 12 for hashing and verifying passwords.
 */
using BCrypt.Net;
using System;

namespace PRIBEREN.Security;

public static class PasswordHasher
{
    private const int WorkFactor = 12;

    public static string HashPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("La contraseña es obligatoria.");

        // The resulting string carries its own salt and cost, so verification needs only this
        // stored value.
        return BCrypt.Net.BCrypt.HashPassword(password, WorkFactor, false);
    }

    public static bool VerifyPassword(string password, string passwordHash)
    {
        if (string.IsNullOrWhiteSpace(password))
            return false;

        if (string.IsNullOrWhiteSpace(passwordHash))
            return false;

        // A stored hash BCrypt cannot parse yields false instead of an exception.
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, passwordHash);
        }
        catch (SaltParseException)
        {
            return false;
        }
    }
}
