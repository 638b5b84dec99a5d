/*
 * Hooks EF Core command execution to write Trace warnings for slow reader and non-query commands
 * and Trace errors for failed commands. The executed overrides return the result unchanged after
 * the timing check. The failure overrides only record the error. Messages include at most the
 * first 300 characters of the SQL text, and output goes to the configured System.Diagnostics.Trace
 * listeners.
 */
using System.Data.Common;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace PRIBEREN.Data.Diagnostics;

/// <summary>
/// Deja constancia en el rastreo de diagnóstico de los comandos de base de datos que fallan
/// o que tardan más de lo esperado, sin registrar los valores de sus parámetros.
/// </summary>
public sealed class DatabaseCommandDiagnosticsInterceptor : DbCommandInterceptor
{
    /// <summary>
    /// The threshold is inclusive: a command taking exactly 2000 ms is reported, and one taking
    /// 1999 ms is not.
    /// </summary>
    public static readonly TimeSpan SlowCommandThreshold = TimeSpan.FromSeconds(2);

    public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    {
        TraceIfSlow(command, eventData.Duration);
        return result;
    }

    public override ValueTask<DbDataReader> ReaderExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result,
        CancellationToken cancellationToken = default)
    {
        TraceIfSlow(command, eventData.Duration);
        // Returns the same reader as an already-completed ValueTask; nothing is awaited here.
        return ValueTask.FromResult(result);
    }

    public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result)
    {
        TraceIfSlow(command, eventData.Duration);
        return result;
    }

    public override ValueTask<int> NonQueryExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        TraceIfSlow(command, eventData.Duration);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// Only records the failure and returns; the exception is not handled here.
    /// </summary>
    public override void CommandFailed(DbCommand command, CommandErrorEventData eventData)
    {
        TraceFailure(command, eventData);
    }

    public override Task CommandFailedAsync(
        DbCommand command,
        CommandErrorEventData eventData,
        CancellationToken cancellationToken = default)
    {
        TraceFailure(command, eventData);
        return Task.CompletedTask;
    }

    private static void TraceIfSlow(DbCommand command, TimeSpan duration)
    {
        if (duration >= SlowCommandThreshold)
        {
            // N0 prints the milliseconds without decimals, e.g. 2345.6 ms appears as 2,346 under
            // an English culture.
            Trace.TraceWarning(
                $"PRIBEREN: comando lento ({duration.TotalMilliseconds:N0} ms): {Summarize(command)}");
        }
    }

    private static void TraceFailure(DbCommand command, CommandErrorEventData eventData)
    {
        Trace.TraceError(
            $"PRIBEREN: comando fallido tras {eventData.Duration.TotalMilliseconds:N0} ms " +
            $"({eventData.Exception.GetType().Name}: {eventData.Exception.Message}): {Summarize(command)}");
    }

    private static string Summarize(DbCommand command)
    {
        var text = command.CommandText ?? string.Empty;
        // Null text becomes empty, and longer text is cut, e.g. 450 characters become the first
        // 300 plus "...", 303 in all.
        return text.Length <= 300 ? text : text[..300] + "...";
    }
}
