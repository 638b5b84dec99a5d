/*
 * Holds a student's medical record as free text: blood type, allergies, conditions, medicines and
 * an emergency contact with phone. All of these are nullable, and FechaCreacion takes local time
 * at construction.
 */
namespace PRIBEREN.Data.Entities;

public class ExpedienteMedico
{
    public int ExpedienteMedicoId { get; set; }
    public int EstudianteId { get; set; }
    public string? TipoSangre { get; set; }
    public string? Alergias { get; set; }
    public string? CondicionesMedicas { get; set; }
    public string? Medicamentos { get; set; }
    public string? ContactoEmergencia { get; set; }
    public string? TelefonoEmergencia { get; set; }
    public DateTime FechaCreacion { get; set; } = DateTime.Now;

    public Estudiante? Estudiante { get; set; }
}
