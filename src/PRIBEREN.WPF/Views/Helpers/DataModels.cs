/*
 * Plain row objects for finance lists: invoices, receivables and payables. Each one holds values
 * set by its caller and exposes read-only text properties that format those values again on every
 * read. Amounts always use the es-DO culture, while dates use the current UI culture.
 */
namespace PRIBEREN.WPF.Views.Finanzas;

using System;
using System.Globalization;

public class FacturaFinanzaItem
{
    /// <summary>
    /// The culture is looked up once per instance, so every amount property of this row formats
    /// with the same es-DO settings whatever the thread's current culture is.
    /// </summary>
    private readonly CultureInfo _cultura = CultureInfo.GetCultureInfo("es-DO");
    public int FacturaId { get; set; }
    public int EstudianteId { get; set; }
    public string CodigoEstudiante { get; set; } = string.Empty;
    public string NumeroFactura { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// In a custom format, "/" is replaced by the current culture's date separator, so the pattern
    /// fixes the order of day, month and year but not always the slashes.
    /// </summary>
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    public string Concepto { get; set; } = string.Empty;
    public DateTime FechaVencimiento { get; set; }
    public string VencimientoTexto => FechaVencimiento.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    /// <summary>
    /// "C2" gives two decimals with es-DO grouping and currency symbol, so 1234.5 becomes a
    /// currency string ending in 1,234.50.
    /// </summary>
    public string DescuentoTexto => Descuento.ToString("C2", _cultura);
    public decimal Mora { get; set; }
    public string MoraTexto => Mora.ToString("C2", _cultura);
    public decimal Total { get; set; }
    public string TotalTexto => Total.ToString("C2", _cultura);
    public decimal Pagado { get; set; }
    public string PagadoTexto => Pagado.ToString("C2", _cultura);
    /// <summary>
    /// Stored as set; it is not worked out from Total minus Pagado here.
    /// </summary>
    public decimal Pendiente { get; set; }
    public string PendienteTexto => Pendiente.ToString("C2", _cultura);
    public string Estado { get; set; } = string.Empty;
}

public class CxCFinanzaItem
{
    private readonly CultureInfo _cultura = CultureInfo.GetCultureInfo("es-DO");
    public int FacturaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Cliente { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public DateTime Vencimiento { get; set; }
    public string VencimientoTexto => Vencimiento.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    public decimal Monto { get; set; }
    public string MontoTexto => Monto.ToString("C2", _cultura);
    public string Estado { get; set; } = string.Empty;
}

public class CxPFinanzaItem
{
    private readonly CultureInfo _cultura = CultureInfo.GetCultureInfo("es-DO");
    public int CuentaPorPagarId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Proveedor { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public DateTime Vencimiento { get; set; }
    public string VencimientoTexto => Vencimiento.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    /// <summary>Monto Total de CuentaPorPagar</summary>
    public decimal MontoTotal { get; set; }
    /// <summary>Monto Pagado de CuentaPorPagar</summary>
    public decimal MontoPagado { get; set; }
    /// <summary>
    /// Only this value is formatted; MontoTexto does not read MontoTotal or MontoPagado.
    /// </summary>
    public decimal Monto { get; set; }
    public string MontoTexto => Monto.ToString("C2", _cultura);
    public string Estado { get; set; } = string.Empty;
}
