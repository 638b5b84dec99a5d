/*
 * A plain selectable payroll entry, with Texto holding its display label, set by the caller.
 */
namespace PRIBEREN.WPF.Views.Nomina;

public class NominaPagoComboProcesoItem
{
    public int NominaId { get; set; }

    public string NumeroNomina { get; set; } = string.Empty;

    public string Periodo { get; set; } = string.Empty;

    public decimal Monto { get; set; }

    public bool Procesada { get; set; }

    public string Texto { get; set; } = string.Empty;
}
