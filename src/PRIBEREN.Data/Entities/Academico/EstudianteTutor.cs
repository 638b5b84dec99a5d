/*
 * Joins a student to a tutor under its own key, with EsPrincipal and PuedeRetirar both starting
 * false.
 */
namespace PRIBEREN.Data.Entities;

public class EstudianteTutor
{
    public int EstudianteTutorId { get; set; }
    public int EstudianteId { get; set; }
    public int TutorId { get; set; }
    public bool EsPrincipal { get; set; }
    public bool PuedeRetirar { get; set; }

    public Estudiante? Estudiante { get; set; }
    public Tutor? Tutor { get; set; }
}
