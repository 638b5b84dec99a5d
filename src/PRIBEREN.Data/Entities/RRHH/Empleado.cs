/*
 * Describes an employee with a code, identity, contact data, hire date, base salary, active flag
 * and state, linked optionally to a department and a job position.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace PRIBEREN.Data.Entities;

public class Empleado
{
    public int EmpleadoId { get; set; }
    public string CodigoEmpleado { get; set; } = string.Empty;

    /// <summary>El mismo código del empleado con el nombre corto que usan pantallas y servicios.</summary>
    [NotMapped]
    public string Codigo
    {
        // Reads and writes pass straight through, so setting Codigo to "E-01" makes CodigoEmpleado
        // "E-01". NotMapped keeps this property out of the database mapping.
        get => CodigoEmpleado;
        set => CodigoEmpleado = value;
    }

    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string? Cedula { get; set; }
    public string? Telefono { get; set; }
    public string? Correo { get; set; }
    public DateTime? FechaIngreso { get; set; }
    public decimal SalarioBase { get; set; }
    /// <summary>
    /// Activo, which defaults to true, and Estado, which defaults to "Activo", are stored as
    /// independent fields.
    /// </summary>
    public bool Activo { get; set; } = true;
    public string Estado { get; set; } = "Activo";
    public DateTime FechaCreacion { get; set; } = DateTime.Now;

    public int? DepartamentoId { get; set; }
    public Departamento? Departamento { get; set; }

    public int? CargoId { get; set; }
    public Cargo? Cargo { get; set; }
}
