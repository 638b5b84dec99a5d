/*
 * Records one allergy of a student with a severity level that defaults to "Leve". New entries
 * start active and carry a UTC registration stamp and an optional update stamp.
 */
namespace PRIBEREN.Data.Entities;

public class EnfermeriaAlergia
{
    public int EnfermeriaAlergiaId { get; set; }
    public int EstudianteId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Nivel { get; set; } = "Leve";
    public bool Activa { get; set; } = true;
    public int? UsuarioId { get; set; }
    public DateTime FechaRegistroUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaActualizacionUtc { get; set; }

    public Estudiante? Estudiante { get; set; }
}
