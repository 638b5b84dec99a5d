/*
 * Records a book loan whose borrower is a student or an employee, each an optional key.
 */
namespace PRIBEREN.Data.Entities;

public class PrestamoLibro
{
    public int PrestamoLibroId { get; set; }
    public int LibroId { get; set; }
    public int? EstudianteId { get; set; }
    public int? EmpleadoId { get; set; }
    public DateTime FechaPrestamo { get; set; }
    /// <summary>
    /// The expected and actual return dates are nullable, FechaPrestamo has no default, and Estado
    /// starts as "Prestado".
    /// </summary>
    public DateTime? FechaDevolucionEsperada { get; set; }
    public DateTime? FechaDevolucionReal { get; set; }
    public string Estado { get; set; } = "Prestado";

    public Libro? Libro { get; set; }
    public Estudiante? Estudiante { get; set; }
    public Empleado? Empleado { get; set; }
}
