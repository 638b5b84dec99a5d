/*
 * Stores one student's decimal grade for an evaluation, with an optional note and a registration
 * stamp taken in local time at construction.
 */
namespace PRIBEREN.Data.Entities;

public class Calificacion
{
    public int CalificacionId { get; set; }
    public int EstudianteId { get; set; }
    public int EvaluacionId { get; set; }
    public decimal Nota { get; set; }
    public string? Observacion { get; set; }
    public DateTime FechaRegistro { get; set; } = DateTime.Now;

    public Estudiante? Estudiante { get; set; }
    public Evaluacion? Evaluacion { get; set; }
}
