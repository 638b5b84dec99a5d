/*
 * Turns a collection of payroll rows into a PDF by mapping them onto the shared tabular report. It
 * uses a fixed column layout, formats every value as a string beforehand, and adds summary metrics
 * for the count and totals. Currency always uses the es-DO culture, while the generation date and
 * the record count follow the current culture.
 */
using System.Globalization;

namespace PRIBEREN.Reporting;

/// <summary>
/// Fila del reporte de nómina que exporta la gestión de nómina.
/// </summary>
public sealed class NominaReporteDto
{
    /// <summary>
    /// Flat payroll row for one employee in one period. The amounts are not cross-checked, so
    /// NetoPagar is printed as given rather than worked out from incomes minus deductions.
    /// </summary>
    public string Periodo { get; set; } = string.Empty;
    public string Empleado { get; set; } = string.Empty;
    public decimal SalarioBase { get; set; }
    public decimal TotalIngresos { get; set; }
    public decimal TotalDeducciones { get; set; }
    public decimal NetoPagar { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaGeneracion { get; set; }
}

/// <summary>
/// PDF del reporte de nómina, sobre el reporte tabular común.
/// </summary>
public static class NominaReport
{
    /// <summary>
    /// Fixed culture, so currency symbol and separators do not depend on the user's regional
    /// settings.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-DO");

    public static byte[] Generar(IReadOnlyCollection<NominaReporteDto> datos, string periodo)
    {
        ArgumentNullException.ThrowIfNull(datos);

        // Each column carries a key, a heading, a relative width, and a boolean that is true only
        // on the four amount columns. Row dictionaries use the same keys. An empty collection
        // still yields a report, with zero in every metric.
        var report = new TabularReportData
        {
            Code = "NOMINA",
            Title = "Reporte de nómina",
            Subtitle = $"Período: {periodo}",
            Module = "Nómina",
            InstitutionName = "PRIBEREN Enterprise",
            GeneratedAt = DateTime.Now,
            Columns = new List<TabularReportColumn>
            {
                new("Periodo", "Período", 1.2f, false),
                new("Empleado", "Empleado", 2f, false),
                new("SalarioBase", "Salario base", 1f, true),
                new("TotalIngresos", "Ingresos", 1f, true),
                new("TotalDeducciones", "Deducciones", 1f, true),
                new("NetoPagar", "Neto a pagar", 1f, true),
                new("Estado", "Estado", 0.8f, false),
                new("FechaGeneracion", "Generada", 1f, false)
            },
            Rows = datos.Select(x => new TabularReportRow(new Dictionary<string, string>
            {
                ["Periodo"] = x.Periodo,
                ["Empleado"] = x.Empleado,
                ["SalarioBase"] = Moneda(x.SalarioBase),
                ["TotalIngresos"] = Moneda(x.TotalIngresos),
                ["TotalDeducciones"] = Moneda(x.TotalDeducciones),
                ["NetoPagar"] = Moneda(x.NetoPagar),
                ["Estado"] = x.Estado,
                ["FechaGeneracion"] = x.FechaGeneracion.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)
            })).ToList(),
            Metrics = new List<TabularReportMetric>
            {
                new("Registros", datos.Count.ToString(CultureInfo.CurrentCulture)),
                new("Total ingresos", Moneda(datos.Sum(x => x.TotalIngresos))),
                new("Total deducciones", Moneda(datos.Sum(x => x.TotalDeducciones))),
                new("Total neto", Moneda(datos.Sum(x => x.NetoPagar)))
            }
        };

        return TabularPdfReport.Generate(report);
    }

    /// <summary>
    /// "C2" gives exactly two decimal places with the culture's currency symbol and digit grouping.
    /// </summary>
    private static string Moneda(decimal valor) => valor.ToString("C2", Cultura);
}
