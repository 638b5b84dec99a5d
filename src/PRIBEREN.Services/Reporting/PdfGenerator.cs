using PdfSharp;

namespace PRIBEREN.Reporting;

/// <summary>
/// PDF sencillo de un título y líneas de texto (recibos y constancias).
/// </summary>
public static class PdfGenerator
{
    /// <summary>
    /// Null content prints as a single empty line. Line endings are normalized and trailing
    /// newlines dropped, so no blank lines pad the end.
    /// </summary>
    public static byte[] GenerateSimpleReport(string title, string content)
    {
        var pdf = new ReportPdfDocument(title, PageOrientation.Portrait);
        pdf.WriteLine(title, pdf.Heading);
        pdf.Y += 8;
        foreach (var line in (content ?? string.Empty).ReplaceLineEndings("\n").TrimEnd('\n').Split('\n'))
        {
            pdf.WriteLine(line, pdf.Regular);
        }

        return pdf.Save("PRIBEREN Enterprise");
    }
}
