/*
 * Builds a payroll preview row for one employee from a monthly base salary, computing the
 * deductions and the estimated net. Callers set SalarioBase and then call Calcular. Until then,
 * the deduction, total and net fields stay at zero. The text properties format whatever values are
 * current.
 */
using System.Globalization;

namespace PRIBEREN.WPF.Views.Nomina;

public class NominaGeneracionProcesoItem
{
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-DO");

    public int EmpleadoId { get; set; }

    public string Codigo { get; set; } = string.Empty;

    public string NombreCompleto { get; set; } = string.Empty;

    public string Departamento { get; set; } = string.Empty;

    public string Cargo { get; set; } = string.Empty;

    public decimal SalarioBase { get; set; }

    public decimal AFP { get; set; }

    public decimal SFS { get; set; }

    public decimal ISR { get; set; }

    public decimal TotalDescuentos { get; set; }

    public decimal NetoEstimado { get; set; }

    /// <summary>
    /// Rates apply to the monthly salary. For example, 50000 gives AFP 1435.00, SFS 1520.00 and ISR
    /// 2297.25. That makes TotalDescuentos 5252.25 and NetoEstimado 44747.75.
    /// </summary>
    public void Calcular()
    {
        AFP = Math.Round(SalarioBase * 0.0287M, 2);
        SFS = Math.Round(SalarioBase * 0.0304M, 2);
        ISR = CalcularISR(SalarioBase);

        TotalDescuentos = AFP + SFS + ISR;
        NetoEstimado = SalarioBase - TotalDescuentos;
    }

    /// <summary>
    /// Annualizes the salary, applies a piecewise bracket with a fixed base per tier, then divides
    /// by 12. For example, 50000 per month gives 600000 a year, which falls in the 15% tier: 183780
    /// × 0.15 / 12 = 2297.25.
    /// </summary>
    private static decimal CalcularISR(decimal salarioMensual)
    {
        var salarioAnual = salarioMensual * 12;

        if (salarioAnual <= 416220.00M)
            return 0.00M;

        if (salarioAnual <= 624329.00M)
            return Math.Round(((salarioAnual - 416220.00M) * 0.15M) / 12, 2);

        if (salarioAnual <= 867123.00M)
            return Math.Round((31216.00M + (salarioAnual - 624329.00M) * 0.20M) / 12, 2);

        return Math.Round((79776.00M + (salarioAnual - 867123.00M) * 0.25M) / 12, 2);
    }

    public string SalarioTexto => SalarioBase.ToString("C2", Cultura);
    public string AFPTexto => AFP.ToString("C2", Cultura);
    public string SFSTexto => SFS.ToString("C2", Cultura);
    public string ISRTexto => ISR.ToString("C2", Cultura);
    public string TotalDescuentosTexto => TotalDescuentos.ToString("C2", Cultura);
    public string NetoTexto => NetoEstimado.ToString("C2", Cultura);
}
