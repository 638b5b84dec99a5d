/*
 * Fixed set of notification type names, plus a normalizer that maps any input onto one of them and
 * falls back to Info.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIBEREN.Notifications;

public static class NotificationType
{
    public const string Info = "Info";
    public const string Success = "Success";
    public const string Warning = "Warning";
    public const string Error = "Error";
    public const string Security = "Security";
    public const string Finance = "Finance";
    public const string Academic = "Academic";
    public const string Licensing = "Licensing";
    public const string System = "System";

    /// <summary>
    /// Compared case-insensitively, so Normalize accepts any casing of a supported name.
    /// </summary>
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        Info,
        Success,
        Warning,
        Error,
        Security,
        Finance,
        Academic,
        Licensing,
        System
    };

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Info;
        }

        string candidate = value.Trim();
        // Returns the canonical constant spelling rather than the caller's text, e.g. ' warning '
        // becomes Warning. Blank or unknown names become Info.
        return Supported.FirstOrDefault(x => x.Equals(candidate, StringComparison.OrdinalIgnoreCase))
            ?? Info;
    }
}
