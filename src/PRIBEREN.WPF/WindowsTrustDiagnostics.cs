/*
 * Recognises when an exception tree shows a library blocked by Windows Application Control, and
 * builds the Spanish message shown to the user. IsApplicationControlBlock walks every exception
 * that Flatten reaches and stops at the first one that matches. BuildUserMessage adds an extra
 * note when the app runs from a Downloads or Descargas folder, and it always ends with the
 * incident id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIBEREN.WPF.Services;

internal static class WindowsTrustDiagnostics
{
    private const int AppControlBlockedHResult = unchecked((int)0x800711C7);

    /// <summary>
    /// A null argument throws. An exception matches either by its HResult equal to the constant, or
    /// as a FileLoadException whose message contains "Application Control" in any case.
    /// </summary>
    public static bool IsApplicationControlBlock(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        foreach (var current in Flatten(exception))
        {
            if (current.HResult == AppControlBlockedHResult)
            {
                return true;
            }

            if (current is FileLoadException &&
                current.Message.Contains("Application Control", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string BuildUserMessage(string incidentId)
    {
        // Outside those folders the note is empty, so the message goes straight to the rebuild
        // instructions.
        var downloadsNote = IsRunningFromDownloads()
            ? "\n\nLa aplicación se está ejecutando desde la carpeta Descargas. Mueva el proyecto a una carpeta local de desarrollo, por ejemplo C:\\RENTATRO\\PRIBEREN, antes de compilar nuevamente."
            : string.Empty;

        return
            "Windows Application Control bloqueó una biblioteca de PRIBEREN. La aplicación no intentará desactivar Defender, crear exclusiones ni omitir la directiva de seguridad." +
            downloadsNote +
            "\n\nPara una copia descargada: cierre Visual Studio, elimine las carpetas bin y obj, desbloquee el ZIP original desde Propiedades si Windows muestra la opción Desbloquear, extraiga nuevamente y compile en Release. Para distribución, use el instalador oficial, verifique su SHA-256 y mantenga Microsoft Defender activo. La firma digital puede incorporarse posteriormente como mejora opcional." +
            $"\n\nCódigo de incidente: {incidentId}";
    }

    private static bool IsRunningFromDownloads()
    {
        var baseDirectory = AppContext.BaseDirectory;
        // Separators on both sides mean only a whole folder segment matches: "\Downloads\App\"
        // matches but "\MyDownloads\" does not.
        var unixLike = $"{Path.DirectorySeparatorChar}Downloads{Path.DirectorySeparatorChar}";
        var spanishLike = $"{Path.DirectorySeparatorChar}Descargas{Path.DirectorySeparatorChar}";
        return baseDirectory.Contains(unixLike, StringComparison.OrdinalIgnoreCase) ||
               baseDirectory.Contains(spanishLike, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<Exception> Flatten(Exception exception)
    {
        var pending = new Stack<Exception>();
        // The set uses reference identity, so exceptions that override Equals are never merged. An
        // exception reachable twice, such as an AggregateException's InnerException that is also
        // in InnerExceptions, is yielded once, and cycles cannot loop forever.
        var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        pending.Push(exception);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!visited.Add(current))
            {
                continue;
            }

            // Because the walk is lazy, a match found by the caller stops it before the remaining
            // children are expanded.
            yield return current;

            if (current.InnerException is not null)
            {
                // The stack is last-in first-out. For an aggregate this means its last inner
                // exception is visited before the one pushed here.
                pending.Push(current.InnerException);
            }

            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    pending.Push(inner);
                }
            }

            if (current is ReflectionTypeLoadException reflection && reflection.LoaderExceptions is not null)
            {
                // LoaderExceptions may hold null entries, and those are skipped.
                foreach (var loaderException in reflection.LoaderExceptions)
                {
                    if (loaderException is not null)
                    {
                        pending.Push(loaderException);
                    }
                }
            }
        }
    }
}
