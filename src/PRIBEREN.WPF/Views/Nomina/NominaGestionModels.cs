/*
 * Display rows for the payroll management grids. Each class holds raw values set by its caller:
 * codes, dates, decimal amounts and flags. Each also exposes read-only *Texto properties that are
 * computed again on every read, so the grid shows formatted text while the raw values stay
 * available. Money is always formatted with the fixed es-DO culture, and dates with the machine's
 * current culture. No class validates its input or raises change notifications.
 */
using System.Globalization;

namespace PRIBEREN.WPF.Views.Nomina;

/// <summary>
/// One payroll concept. Tipo and Estado arrive as ready-made text and are shown as given.
/// </summary>
public class ConceptoNominaGestionItem
{
    /// <summary>
    /// Cached once per type so every amount shows es-DO currency symbol and separators whatever the
    /// user's regional settings are.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-DO");

    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// C2 gives the culture's currency format with exactly two decimals. Changing Monto changes
    /// this text on the next read, but the grid is not notified.
    /// </summary>
    public string MontoTexto => Monto.ToString("C2", Cultura);
}

/// <summary>
/// One payroll period with its start and end dates. Its status is free text, not a flag.
/// </summary>
public class PeriodoNominaGestionItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observaciones { get; set; } = string.Empty;
    /// <summary>
    /// The slashes in the custom pattern become the current culture's date separator, so the
    /// separator follows the locale while the order stays day, month, year.
    /// </summary>
    public string FechaInicioTexto => FechaInicio.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    public string FechaFinTexto => FechaFin.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
}

public class NominaHistoricoGestionItem
{
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-DO");

    public int NominaId { get; set; }
    public string NumeroNomina { get; set; } = string.Empty;
    public DateTime FechaGeneracion { get; set; }
    public DateTime PeriodoInicio { get; set; }
    public DateTime PeriodoFin { get; set; }
    public decimal TotalBruto { get; set; }
    public decimal TotalDescuentos { get; set; }
    public decimal TotalNeto { get; set; }
    public bool Procesada { get; set; }
    public string Observaciones { get; set; } = string.Empty;
    /// <summary>
    /// The interpolation formats both dates with the current culture and joins start and end with a
    /// spaced dash.
    /// </summary>
    public string PeriodoTexto => $"{PeriodoInicio:dd/MM/yyyy} - {PeriodoFin:dd/MM/yyyy}";
    public string FechaGeneracionTexto => FechaGeneracion.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
    public string TotalBrutoTexto => TotalBruto.ToString("C2", Cultura);
    public string TotalDescuentosTexto => TotalDescuentos.ToString("C2", Cultura);
    public string TotalNetoTexto => TotalNeto.ToString("C2", Cultura);
    /// <summary>
    /// Only two states exist: true reads Procesada, and false reads Abierta.
    /// </summary>
    public string EstadoTexto => Procesada ? "Procesada" : "Abierta";
}

/// <summary>
/// One employee line of a payroll report. Periodo and Estado arrive as plain text, unlike the dated
/// fields of the other classes.
/// </summary>
public class NominaReporteGestionItem
{
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-DO");

    public string NumeroNomina { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    public string Empleado { get; set; } = string.Empty;
    public decimal SalarioBase { get; set; }
    public decimal TotalIngresos { get; set; }
    public decimal TotalDeducciones { get; set; }
    public decimal NetoPagar { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaGeneracion { get; set; }
    public string SalarioBaseTexto => SalarioBase.ToString("C2", Cultura);
    public string TotalIngresosTexto => TotalIngresos.ToString("C2", Cultura);
    public string TotalDeduccionesTexto => TotalDeducciones.ToString("C2", Cultura);
    public string NetoPagarTexto => NetoPagar.ToString("C2", Cultura);
    public string FechaGeneracionTexto => FechaGeneracion.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
}
