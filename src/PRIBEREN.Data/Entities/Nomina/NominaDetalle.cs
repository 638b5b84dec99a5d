/*
 * Holds one employee's line in a payroll run: base salary, overtime, bonuses, commission, AFP, SFS
 * and ISR amounts, other discounts and totals.
 */
namespace PRIBEREN.Data.Entities;

public class NominaDetalle
{
    public int NominaDetalleId { get; set; }
    public int NominaId { get; set; }
    public int EmpleadoId { get; set; }
    public decimal SalarioBase { get; set; }
    public decimal HorasExtras { get; set; }
    /// <summary>
    /// Bonificacion and Bonificaciones are two distinct decimals, as are Deducciones and
    /// TotalDescuentos, and NetoPagar and SalarioNeto. Each one is stored on its own.
    /// </summary>
    public decimal Bonificacion { get; set; }
    public decimal Bonificaciones { get; set; }
    public decimal Comision { get; set; }
    public decimal AFP { get; set; }
    public decimal SFS { get; set; }
    public decimal ISR { get; set; }
    public decimal OtrosDescuentos { get; set; }
    public decimal TotalDevengado { get; set; }
    public decimal TotalDescuentos { get; set; }
    public decimal Deducciones { get; set; }
    public decimal NetoPagar { get; set; }
    public decimal SalarioNeto { get; set; }

    /// <summary>
    /// Nomina and Empleado use null! and stay null on a new object until they are assigned or
    /// loaded.
    /// </summary>
    public Nomina Nomina { get; set; } = null!;
    public Empleado Empleado { get; set; } = null!;
}
