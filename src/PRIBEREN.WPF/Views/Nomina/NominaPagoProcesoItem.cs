/*
 * Holds one payroll payment for display: the payment and payroll ids, payroll number, period,
 * date, method, reference, a decimal amount, status and a note, with strings starting empty.
 */
namespace PRIBEREN.WPF.Views.Nomina;

public class NominaPagoProcesoItem
{
    public int PagoId { get; set; }

    public int NominaId { get; set; }

    public string NumeroNomina { get; set; } = string.Empty;

    public string Periodo { get; set; } = string.Empty;

    public DateTime FechaPago { get; set; }

    public string MetodoPago { get; set; } = string.Empty;

    public string Referencia { get; set; } = string.Empty;

    /// <summary>
    /// Decimal rather than double, so currency amounts keep exact decimal digits.
    /// </summary>
    public decimal Monto { get; set; }

    public string Estado { get; set; } = string.Empty;

    public string Observacion { get; set; } = string.Empty;
}
