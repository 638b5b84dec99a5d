/*
 * Records the start of each launch and any fatal error to log files under the local application
 * data folder, alongside small records that carry startup access, check and error details.
 * StartupLogWriter appends one timestamped line per call to startup.log and overwrites
 * last-error.log with a full exception report. Every write goes through TryWrite, so a failure to
 * log never reaches the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PRIBEREN.WPF.Services;

internal sealed record StartupAccessInfo(
    string Mode,
    string Message,
    int TrialDaysRemaining,
    DateTime? TrialExpiresAtUtc);

internal sealed record StartupDiagnosticCheck(
    string Code,
    string Name,
    bool Passed,
    bool Critical,
    string Detail);

internal sealed record StartupDiagnosticError(
    string IncidentId,
    string Type,
    string Message,
    string StackTrace);

internal static class StartupLogWriter
{
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIBEREN", "Logs");

    public static string StartupLogPath => Path.Combine(LogDirectory, "startup.log");
    public static string LastErrorLogPath => Path.Combine(LogDirectory, "last-error.log");

    public static void BeginStartupSession(string[] args, bool diagnosticsMode)
    {
        // With no arguments a fixed placeholder is logged; otherwise each argument is flattened
        // and they are joined by single spaces, so "a\nb" and "c" become "a b c".
        var safeArgs = args.Length == 0
            ? "(sin argumentos)"
            : string.Join(' ', args.Select(SanitizeLine));

        AppendStartup(
            $"===== PRIBEREN startup {DateTime.UtcNow:O} | pid={Environment.ProcessId} | diagnostics={diagnosticsMode} | args={safeArgs} =====");
    }

    public static void AppendStartup(string message)
    {
        TryWrite(
            () =>
            {
                // The folder is created on every write, so logging still works if it is deleted
                // while the app runs.
                Directory.CreateDirectory(LogDirectory);
                // Appending keeps earlier sessions; because the message is flattened, each entry
                // stays on exactly one line beginning with the UTC round-trip timestamp.
                File.AppendAllText(
                    StartupLogPath,
                    $"{DateTime.UtcNow:O} | {SanitizeLine(message)}{Environment.NewLine}",
                    Utf8WithoutBom);
            });
    }

    public static void WriteLastError(string incidentId, Exception exception, string context)
    {
        TryWrite(
            () =>
            {
                Directory.CreateDirectory(LogDirectory);
                var content =
                    $"IncidentId: {incidentId}{Environment.NewLine}" +
                    $"Utc: {DateTime.UtcNow:O}{Environment.NewLine}" +
                    $"Context: {context}{Environment.NewLine}" +
                    $"ProcessId: {Environment.ProcessId}{Environment.NewLine}" +
                    $"Exception:{Environment.NewLine}{exception}{Environment.NewLine}";
                // Overwriting means this file only ever holds the most recent error report.
                File.WriteAllText(LastErrorLogPath, content, Utf8WithoutBom);
            });
    }

    /// <summary>
    /// Null becomes empty, and CR and LF are each replaced separately, so "\r\n" turns into two
    /// spaces.
    /// </summary>
    private static string SanitizeLine(string value) =>
        (value ?? string.Empty).Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);

    /// <summary>
    /// Any exception thrown by the write delegate is caught and discarded, and the caller gets no
    /// sign that logging failed.
    /// </summary>
    private static void TryWrite(Action write)
    {
        try
        {
            write();
        }
        catch
        {
            // El mecanismo de diagnóstico no debe bloquear la aplicación.
        }
    }
}
