/*
 * Wraps a PDFsharp document made of A4 pages in one orientation, with a top-down cursor Y and a
 * shared set of Arial fonts. Report code can then write lines and cells without tracking page
 * breaks. Callers draw at Y, ask Fits before each block and call NewPage when it does not fit;
 * WriteLine does this by itself. Save must be the last call: it releases the drawing surface,
 * stamps a numbered footer on every page and returns the PDF bytes.
 */
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;

namespace PRIBEREN.Reporting;

/// <summary>
/// Páginas, fuentes y pie de página comunes a los PDF de PRIBEREN (PDFsharp).
/// </summary>
internal sealed class ReportPdfDocument
{
    public const double Margin = 36;
    /// <summary>
    /// Space kept free above the bottom margin for the footer drawn by Save; Fits subtracts it so
    /// body content stays clear of the footer.
    /// </summary>
    private const double FooterHeight = 18;
    private const string FontFamily = "Arial";

    private readonly PdfDocument _document = new();
    private readonly PageOrientation _orientation;
    /// <summary>
    /// Drawing surface of the current page only. NewPage replaces it and Save disposes it, after
    /// which Graphics must not be used.
    /// </summary>
    private XGraphics? _graphics;

    static ReportPdfDocument()
    {
        // Arial de Windows donde exista; en otros sistemas, la fuente Segoe WP que trae el paquete PDFsharp.
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        // Font settings are process-wide, so the static constructor sets them once before any font
        // is created; ??= keeps a fallback resolver that was already set.
        GlobalFontSettings.FallbackFontResolver ??= new FailsafeFontResolver();
    }

    public ReportPdfDocument(string title, PageOrientation orientation)
    {
        _orientation = orientation;
        _document.Info.Title = title;
        _document.Info.Creator = "PRIBEREN Enterprise";
        _document.Options.CompressContentStreams = false;
        NewPage();
    }

    public XFont Regular { get; } = CreateFont(8, XFontStyleEx.Regular);
    public XFont Bold { get; } = CreateFont(8, XFontStyleEx.Bold);
    public XFont Heading { get; } = CreateFont(12, XFontStyleEx.Bold);
    public XFont Institution { get; } = CreateFont(15, XFontStyleEx.Bold);
    public XGraphics Graphics => _graphics!;
    public PdfPage Page { get; private set; } = null!;
    public double Y { get; set; }
    public double Left => Margin;
    public double Width => Page.Width.Point - 2 * Margin;

    /// <summary>
    /// Example: on a page 842 pt tall, a block at Y = 780 with height 10 fits only if 790 ≤ 842 −
    /// 36 − 18 = 788, so it does not fit.
    /// </summary>
    public bool Fits(double height) => Y + height <= Page.Height.Point - Margin - FooterHeight;

    public void NewPage()
    {
        _graphics?.Dispose();
        Page = _document.AddPage();
        Page.Size = PageSize.A4;
        Page.Orientation = _orientation;
        _graphics = XGraphics.FromPdfPage(Page);
        Y = Margin;
    }

    public void WriteLine(string? text, XFont font, XBrush? brush = null)
    {
        // The line slot is the font height plus two points, and the text is centred vertically in
        // it.
        var height = font.GetHeight() + 2;
        if (!Fits(height)) NewPage();
        DrawText(text, font, brush ?? XBrushes.Black, Left, Y, Width, height, alignRight: false);
        Y += height;
    }

    public void DrawText(string? text, XFont font, XBrush brush, double x, double y, double width, double height, bool alignRight)
    {
        var value = Fit(text ?? string.Empty, font, width);
        Graphics.DrawString(value, font, brush, new XRect(x, y, width, height), alignRight ? XStringFormats.CenterRight : XStringFormats.CenterLeft);
    }

    public byte[] Save(string footer)
    {
        _graphics?.Dispose();
        _graphics = null;
        var total = _document.PageCount;
        for (var i = 0; i < total; i++)
        {
            var page = _document.Pages[i];
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            var rect = new XRect(Margin, page.Height.Point - Margin - 10, page.Width.Point - 2 * Margin, 10);
            // The total page count is known only now, so numbering happens after all content has
            // been drawn.
            gfx.DrawString($"{footer} · Página {i + 1} de {total}", Regular, XBrushes.DimGray, rect, XStringFormats.CenterRight);
        }

        using var stream = new MemoryStream();
        _document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    private string Fit(string text, XFont font, double width)
    {
        text = text.ReplaceLineEndings(" ");
        if (Graphics.MeasureString(text, font).Width <= width) return text;
        // Drops one character at a time until the text plus the ellipsis fits; if nothing fits,
        // only the ellipsis is left.
        while (text.Length > 0 && Graphics.MeasureString(text + "…", font).Width > width)
            text = text[..^1];
        return text + "…";
    }

    private static XFont CreateFont(double size, XFontStyleEx style) =>
        new(FontFamily, size, style, new XPdfFontOptions(PdfFontEncoding.WinAnsi));
}
