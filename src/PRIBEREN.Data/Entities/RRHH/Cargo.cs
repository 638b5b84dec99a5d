/*
 * Defines a job position with a base salary and an optional department; new positions start
 * active.
 */
namespace PRIBEREN.Data.Entities;

public class Cargo
{
    public int CargoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public decimal SalarioBase { get; set; }
    public bool Activo { get; set; } = true;

    public int? DepartamentoId { get; set; }
    public Departamento? Departamento { get; set; }
}
