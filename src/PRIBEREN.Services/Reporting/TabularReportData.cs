namespace PRIBEREN.Reporting;

/// <summary>
/// Tabla lista para exportar a PDF o CSV, independiente de la UI.
/// </summary>
public sealed class TabularReportData
{
    /// <summary>
    /// The optional texts (details, subtitle, user, filters) are left out of the PDF header when
    /// blank.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string InstitutionName { get; set; } = string.Empty;
    public string InstitutionDetails { get; set; } = string.Empty;
    public string GeneratedBy { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    public string FilterSummary { get; set; } = string.Empty;
    /// <summary>
    /// The lists default to empty arrays, so renderers can count and enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<TabularReportColumn> Columns { get; set; } = Array.Empty<TabularReportColumn>();
    public IReadOnlyList<TabularReportRow> Rows { get; set; } = Array.Empty<TabularReportRow>();
    public IReadOnlyList<TabularReportMetric> Metrics { get; set; } = Array.Empty<TabularReportMetric>();
}

/// <summary>
/// Columna: clave del valor en cada fila, encabezado, ancho relativo y alineación.
/// </summary>
public sealed record TabularReportColumn(string Key, string Header, float RelativeWidth, bool AlignRight);

/// <summary>
/// Fila: valores ya formateados por clave de columna.
/// </summary>
public sealed record TabularReportRow(IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// A missing key and a null value both read as an empty string, so exporters never write null.
    /// </summary>
    public string GetValue(string key) => Values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
}

/// <summary>
/// Indicador informativo que acompaña al reporte.
/// </summary>
public sealed record TabularReportMetric(string Label, string Value);
