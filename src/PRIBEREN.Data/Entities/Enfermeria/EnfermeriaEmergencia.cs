/*
 * Records an emergency for a student with a reason, a contact and a state that starts as "Activa",
 * optionally linked to a ConsultaMedica.
 */
namespace PRIBEREN.Data.Entities;

public class EnfermeriaEmergencia
{
    public int EnfermeriaEmergenciaId { get; set; }
    public int? ConsultaMedicaId { get; set; }
    public int EstudianteId { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public string Contacto { get; set; } = string.Empty;
    public string Estado { get; set; } = "Activa";
    /// <summary>
    /// FechaHoraUtc and FechaRegistroUtc both default to the UTC construction time, while
    /// FechaAtencionUtc is nullable and has no default.
    /// </summary>
    public DateTime FechaHoraUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaAtencionUtc { get; set; }
    public int? UsuarioId { get; set; }
    public DateTime FechaRegistroUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaActualizacionUtc { get; set; }

    public ConsultaMedica? ConsultaMedica { get; set; }
    public Estudiante? Estudiante { get; set; }
}
