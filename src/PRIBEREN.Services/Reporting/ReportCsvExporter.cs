/*
 * Turns a TabularReportData into CSV bytes. It writes one header line, then one line per row with
 * values looked up by column key, and ends each line with CRLF. A field is quoted only when it
 * contains the separator, a quote or a line break. The text is encoded as UTF-8 with its
 * byte-order mark in front. A helper turns a suggested name into a usable file name.
 */
using System.Text;

namespace PRIBEREN.Reporting;

/// <summary>
/// Exporta un reporte tabular a CSV (UTF-8 con BOM, compatible con Excel).
/// </summary>
public static class ReportCsvExporter
{
    /// <summary>
    /// Combines the Windows-reserved characters, control codes 0–31 and the platform's invalid
    /// file-name characters, without duplicates; each of them is replaced by an underscore.
    /// </summary>
    private static readonly char[] InvalidFileNameChars =
        "<>:\"/\\|?*".ToCharArray()
            .Concat(Enumerable.Range(0, 32).Select(x => (char)x))
            .Concat(Path.GetInvalidFileNameChars())
            .Distinct()
            .ToArray();

    public static byte[] Generate(TabularReportData report, char separator)
    {
        ArgumentNullException.ThrowIfNull(report);

        var builder = new StringBuilder();
        AppendLine(builder, report.Columns.Select(x => x.Header), separator);
        foreach (var row in report.Rows)
        {
            AppendLine(builder, report.Columns.Select(x => row.GetValue(x.Key)), separator);
        }

        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        return encoding.GetPreamble().Concat(encoding.GetBytes(builder.ToString())).ToArray();
    }

    public static string SanitizeSuggestedFileName(string? fileName, string fallback)
    {
        var sanitized = new string((fileName ?? string.Empty)
            .Select(c => InvalidFileNameChars.Contains(c) ? '_' : c)
            .ToArray())
            .Trim()
            .TrimEnd('.', ' ');

        return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
    }

    private static void AppendLine(StringBuilder builder, IEnumerable<string> values, char separator)
    {
        builder.Append(string.Join(separator, values.Select(x => Escape(x, separator))));
        builder.Append("\r\n");
    }

    private static string Escape(string? value, char separator)
    {
        value ??= string.Empty;
        if (value.IndexOfAny(new[] { separator, '"', '\r', '\n' }) < 0)
            return value;

        // Example: a"b with separator ; becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
