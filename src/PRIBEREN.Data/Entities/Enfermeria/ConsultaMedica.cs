/*
 * Records a medical consultation for a student, with a reason, an optional diagnosis, a state that
 * starts as "Normal" and an emergency flag.
 */
namespace PRIBEREN.Data.Entities;

public class ConsultaMedica
{
    public int ConsultaMedicaId { get; set; }
    public int EstudianteId { get; set; }
    public DateTime FechaConsulta { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public string? Diagnostico { get; set; }
    public string Estado { get; set; } = "Normal";
    public bool EsEmergencia { get; set; }
    /// <summary>
    /// Anulada flags a cancelled consultation and MotivoAnulacion holds the reason. Timestamps are
    /// UTC, and the update stamp is nullable.
    /// </summary>
    public bool Anulada { get; set; }
    public string? MotivoAnulacion { get; set; }
    public int? UsuarioId { get; set; }
    public DateTime FechaRegistroUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaActualizacionUtc { get; set; }

    public Estudiante? Estudiante { get; set; }
    public Usuario? Usuario { get; set; }
}
