namespace PRIBEREN.Services;

/// <summary>
/// Elemento disponible en el catálogo de reportes.
/// </summary>
public sealed class ReporteCatalogoItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public int CantidadRegistros { get; set; }
    public string Estado { get; set; } = string.Empty;
}

/// <summary>
/// Resultado uniforme para generar PDF, consultar en pantalla o exportar.
/// </summary>
public sealed class ReporteTablaResultado
{
    public string Codigo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public string Subtitulo { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string Institucion { get; set; } = string.Empty;
    public string DetalleInstitucion { get; set; } = string.Empty;
    public DateTime FechaGeneracion { get; set; }
    public string GeneradoPor { get; set; } = string.Empty;
    public string FiltroResumen { get; set; } = string.Empty;
    /// <summary>
    /// These lists start empty rather than null, so a new result can be filled or iterated without
    /// first assigning them.
    /// </summary>
    public List<ReporteColumna> Columnas { get; set; } = new();
    public List<ReporteFila> Filas { get; set; } = new();
    public List<ReporteMetrica> Metricas { get; set; } = new();
}

/// <summary>
/// Columna independiente de UI/PDF.
/// </summary>
public sealed class ReporteColumna
{
    public string Clave { get; set; } = string.Empty;
    public string Encabezado { get; set; } = string.Empty;
    /// <summary>
    /// The default weight of 1 makes columns with no explicit width share space equally. A larger
    /// value gives a proportionally wider column.
    /// </summary>
    public float AnchoRelativo { get; set; } = 1;
    public bool AlinearDerecha { get; set; }
}

/// <summary>
/// Fila lógica del reporte.
/// </summary>
public sealed class ReporteFila
{
    public ReporteFila(IReadOnlyDictionary<string, string> valores)
    {
        // A null dictionary is rejected here, so a row built through this constructor always has a
        // non-null Valores.
        ArgumentNullException.ThrowIfNull(valores);
        Valores = valores;
    }

    public IReadOnlyDictionary<string, string> Valores { get; }
}

/// <summary>
/// KPI informativo del reporte.
/// </summary>
public sealed record ReporteMetrica(string Etiqueta, string Valor);
