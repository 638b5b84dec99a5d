/*
 * Holds one employee's already-computed payroll detail amounts and exposes each one as a currency
 * string for display. The totals and net are plain settable values, and nothing here derives them
 * from the individual earnings and deductions.
 */
using System.Globalization;

namespace PRIBEREN.WPF.Views.Nomina;

public class NominaDetalleProcesoItem
{
    /// <summary>
    /// A single shared culture instance, so every formatted amount uses the same Dominican Republic
    /// Spanish conventions.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-DO");

    public string Empleado { get; set; } = string.Empty;

    public decimal SalarioBase { get; set; }

    public decimal HorasExtras { get; set; }

    public decimal Bonificacion { get; set; }

    public decimal Comision { get; set; }

    public decimal AFP { get; set; }

    public decimal SFS { get; set; }

    public decimal ISR { get; set; }

    public decimal OtrosDescuentos { get; set; }

    public decimal TotalDevengado { get; set; }

    public decimal TotalDescuentos { get; set; }

    public decimal NetoPagar { get; set; }

    /// <summary>
    /// Each read-only text property formats the current value with two decimals on every read, so
    /// it reflects later changes to its amount.
    /// </summary>
    public string SalarioBaseTexto => SalarioBase.ToString("C2", Cultura);
    public string HorasExtrasTexto => HorasExtras.ToString("C2", Cultura);
    public string BonificacionTexto => Bonificacion.ToString("C2", Cultura);
    public string ComisionTexto => Comision.ToString("C2", Cultura);
    public string AFPTexto => AFP.ToString("C2", Cultura);
    public string SFSTexto => SFS.ToString("C2", Cultura);
    public string ISRTexto => ISR.ToString("C2", Cultura);
    public string OtrosDescuentosTexto => OtrosDescuentos.ToString("C2", Cultura);
    public string TotalDevengadoTexto => TotalDevengado.ToString("C2", Cultura);
    public string TotalDescuentosTexto => TotalDescuentos.ToString("C2", Cultura);
    public string NetoPagarTexto => NetoPagar.ToString("C2", Cultura);
}
