/*
 * Lays out a landscape PDF for a TabularReportData. It writes the institution lines, title, module
 * and generation line, optional filters and metrics, and then the table. Column widths are worked
 * out once and reused on every page. Before each row the remaining space is checked; if the row
 * does not fit, a new page starts and the blue header band is drawn again first. When there are no
 * columns or no rows, a single notice line replaces the table, and the footer carries the report
 * code.
 */
using PdfSharp;
using PdfSharp.Drawing;

namespace PRIBEREN.Reporting;

/// <summary>
/// Genera el PDF de un reporte tabular: encabezado institucional, filtros, indicadores y tabla paginada.
/// </summary>
public static class TabularPdfReport
{
    private const double RowHeight = 14;
    private static readonly XColor HeaderColor = XColor.FromArgb(0, 87, 217);

    public static byte[] Generate(TabularReportData report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var pdf = new ReportPdfDocument($"{report.Code} - {report.Title}", PageOrientation.Landscape);
        pdf.WriteLine(report.InstitutionName, pdf.Institution, new XSolidBrush(HeaderColor));
        if (!string.IsNullOrWhiteSpace(report.InstitutionDetails)) pdf.WriteLine(report.InstitutionDetails, pdf.Regular, XBrushes.DimGray);
        pdf.Y += 6;
        pdf.WriteLine($"{report.Code} · {report.Title}", pdf.Heading);
        if (!string.IsNullOrWhiteSpace(report.Subtitle)) pdf.WriteLine(report.Subtitle, pdf.Regular);
        pdf.WriteLine($"Módulo: {report.Module} · Generado: {report.GeneratedAt:dd/MM/yyyy HH:mm}" + (string.IsNullOrWhiteSpace(report.GeneratedBy) ? string.Empty : $" · Usuario: {report.GeneratedBy}"), pdf.Regular, XBrushes.DimGray);
        if (!string.IsNullOrWhiteSpace(report.FilterSummary)) pdf.WriteLine($"Filtros: {report.FilterSummary}", pdf.Regular, XBrushes.DimGray);
        if (report.Metrics.Count > 0) pdf.WriteLine(string.Join("   ", report.Metrics.Select(x => $"{x.Label}: {x.Value}")), pdf.Bold);
        pdf.Y += 8;

        if (report.Columns.Count == 0 || report.Rows.Count == 0)
        {
            pdf.WriteLine("Sin registros para los filtros seleccionados.", pdf.Regular);
            return pdf.Save(report.Code);
        }

        var widths = ColumnWidths(report.Columns, pdf.Width);
        DrawHeader(pdf, report.Columns, widths);
        foreach (var row in report.Rows)
        {
            // The header is repeated here only for pages started inside the loop; the first page's
            // header is drawn before the loop.
            if (!pdf.Fits(RowHeight))
            {
                pdf.NewPage();
                DrawHeader(pdf, report.Columns, widths);
            }

            var x = pdf.Left;
            for (var i = 0; i < report.Columns.Count; i++)
            {
                var column = report.Columns[i];
                // Three points of padding on each side keep text off the column edges; DrawText
                // shortens text that overflows and adds an ellipsis.
                pdf.DrawText(row.GetValue(column.Key), pdf.Regular, XBrushes.Black, x + 3, pdf.Y, widths[i] - 6, RowHeight, column.AlignRight);
                x += widths[i];
            }

            pdf.Y += RowHeight;
            pdf.Graphics.DrawLine(new XPen(XColors.LightGray, 0.5), pdf.Left, pdf.Y, pdf.Left + pdf.Width, pdf.Y);
        }

        return pdf.Save(report.Code);
    }

    private static void DrawHeader(ReportPdfDocument pdf, IReadOnlyList<TabularReportColumn> columns, double[] widths)
    {
        pdf.Graphics.DrawRectangle(new XSolidBrush(HeaderColor), pdf.Left, pdf.Y, pdf.Width, RowHeight + 2);
        var x = pdf.Left;
        for (var i = 0; i < columns.Count; i++)
        {
            pdf.DrawText(columns[i].Header, pdf.Bold, XBrushes.White, x + 3, pdf.Y, widths[i] - 6, RowHeight + 2, columns[i].AlignRight);
            x += widths[i];
        }

        pdf.Y += RowHeight + 2;
    }

    private static double[] ColumnWidths(IReadOnlyList<TabularReportColumn> columns, double totalWidth)
    {
        // Widths below 0.1 are raised to 0.1, so zero or negative values still get a visible
        // share. Example: relative widths 1 and 3 on 770 pt become 192.5 and 577.5.
        var relative = columns.Select(x => (double)Math.Max(x.RelativeWidth, 0.1f)).ToArray();
        var sum = relative.Sum();
        return relative.Select(x => totalWidth * x / sum).ToArray();
    }
}
