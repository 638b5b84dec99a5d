/*
 * Checks the report exporters on a fixed two-row table: CSV bytes and quoting, suggested file-name
 * cleanup, and the text operators written by the PDF writers. The sample has a separator inside a
 * field, embedded quotes, a line break and a row missing one column, so each quoting case is
 * covered.
 */
using System.Text;
using PRIBEREN.Reporting;
using Xunit;

namespace PRIBEREN.Tests.Reportes;

public class ReportExportTests
{
    /// <summary>
    /// Column key Nota appears under the header Observación, and the second row has no Monto value
    /// at all.
    /// </summary>
    private static TabularReportData Reporte() => new()
    {
        Code = "EST-01",
        Title = "Listado de estudiantes",
        InstitutionName = "Colegio San José",
        GeneratedAt = new DateTime(2026, 9, 1, 8, 30, 0),
        Columns = [new("Nombre", "Nombre", 2, false), new("Nota", "Observación", 3, false), new("Monto", "Monto", 1, true)],
        Rows =
        [
            new(new Dictionary<string, string> { ["Nombre"] = "Ana Núñez", ["Nota"] = "Beca; 50%", ["Monto"] = "1,500.00" }),
            new(new Dictionary<string, string> { ["Nombre"] = "Luis \"Lucho\" Gil", ["Nota"] = "Línea 1\nLínea 2" })
        ],
        Metrics = [new("Registros", "2")]
    };

    [Fact]
    public void Csv_lleva_encabezado_separador_y_comillas_donde_hacen_falta()
    {
        var bytes = ReportCsvExporter.Generate(Reporte(), ';');

        // The first three bytes are the UTF-8 BOM; the remaining bytes are compared as text.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        // Fields that contain the separator, a quote or a newline are quoted, with inner quotes
        // doubled. Rows end in CRLF while the embedded \n is kept. The missing Monto leaves an
        // empty last field. Headers use display names, and metrics are not written.
        Assert.Equal(
            "Nombre;Observación;Monto\r\n" +
            "Ana Núñez;\"Beca; 50%\";1,500.00\r\n" +
            "\"Luis \"\"Lucho\"\" Gil\";\"Línea 1\nLínea 2\";\r\n",
            Encoding.UTF8.GetString(bytes[3..]));
    }

    [Fact]
    public void Nombre_sugerido_cambia_caracteres_invalidos_y_usa_el_respaldo_si_queda_vacio()
    {
        // The slash, colon and question mark become underscores, and the trailing dot and space
        // are dropped.
        Assert.Equal("PRIBEREN_FIN_01_2026_x", ReportCsvExporter.SanitizeSuggestedFileName("PRIBEREN_FIN/01:2026?x. ", "PRIBEREN_Reporte"));
        // Nothing is left after trimming, so the fallback name is returned.
        Assert.Equal("PRIBEREN_Reporte", ReportCsvExporter.SanitizeSuggestedFileName(" . ", "PRIBEREN_Reporte"));
    }

    [Fact]
    public void Pdf_es_un_documento_con_el_texto_de_la_tabla()
    {
        // Latin-1 decoding maps each byte to one character, so the accented text only matches if
        // the PDF stores it as single-byte characters.
        var text = Encoding.Latin1.GetString(TabularPdfReport.Generate(Reporte()));

        Assert.StartsWith("%PDF-", text);
        Assert.Contains("(EST-01 · Listado de estudiantes) Tj", text);
        Assert.Contains("(Observación) Tj", text);
        Assert.Contains("(Ana Núñez) Tj", text);
        // Metrics are printed as name, colon, value.
        Assert.Contains("(Registros: 2) Tj", text);
        Assert.EndsWith("%%EOF\n", text);
    }

    [Fact]
    public void Pdf_de_nomina_y_recibo_llevan_sus_datos()
    {
        var reporte = Encoding.Latin1.GetString(NominaReport.Generar(
            [new NominaReporteDto { Periodo = "Septiembre 2026", Empleado = "Ana Pérez", NetoPagar = 30000m, Estado = "Pagada" }],
            "Septiembre 2026"));
        var recibo = Encoding.Latin1.GetString(PdfGenerator.GenerateSimpleReport("Recibo de Nómina PRIBEREN", "Empleado: Ana Pérez\nNETO A PAGAR: 30,000.00\n"));

        Assert.StartsWith("%PDF-", reporte);
        Assert.Contains("(Ana Pérez) Tj", reporte);
        Assert.Contains("(Pagada) Tj", reporte);
        Assert.StartsWith("%PDF-", recibo);
        Assert.Contains("(Recibo de Nómina PRIBEREN) Tj", recibo);
        // Each line of the multi-line body is written as a separate text operation.
        Assert.Contains("(NETO A PAGAR: 30,000.00) Tj", recibo);
    }
}
