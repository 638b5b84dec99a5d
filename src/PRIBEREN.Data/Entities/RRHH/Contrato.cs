/*
 * Records an employment contract for an employee with a type, salary, state, note and start date.
 * FechaFin is nullable, so a contract may have no end date.
 */
namespace PRIBEREN.Data.Entities;

public class Contrato
{
    public int ContratoId { get; set; }
    public int EmpleadoId { get; set; }
    public Empleado? Empleado { get; set; }
    public string TipoContrato { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime? FechaFin { get; set; }
    public decimal Salario { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}
