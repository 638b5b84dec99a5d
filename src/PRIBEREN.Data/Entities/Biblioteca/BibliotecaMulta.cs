/*
 * Records a library fine with a code, reason, amount and payment state. It can be tied to a loan
 * and to a student or an employee, and each of these keys is optional.
 */
namespace PRIBEREN.Data.Entities;

public class BibliotecaMulta
{
    public int BibliotecaMultaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public int? PrestamoLibroId { get; set; }
    public int? EstudianteId { get; set; }
    public int? EmpleadoId { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string Estado { get; set; } = "Pendiente";
    /// <summary>
    /// The registration time defaults to UTC at construction, while FechaPagoUtc is nullable and
    /// has no default.
    /// </summary>
    public DateTime FechaRegistroUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaPagoUtc { get; set; }
    public int? UsuarioId { get; set; }

    public PrestamoLibro? PrestamoLibro { get; set; }
    public Estudiante? Estudiante { get; set; }
    public Empleado? Empleado { get; set; }
}
