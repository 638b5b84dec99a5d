/*
 * Describes one assessment within a course subject, with its type, date and PuntajeMaximo.
 * Calificaciones starts as an empty list that EF fills when loaded.
 */
namespace PRIBEREN.Data.Entities;

public class Evaluacion
{
    public int EvaluacionId { get; set; }
    public int CursoMateriaId { get; set; }
    public int TipoEvaluacionId { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public DateTime Fecha { get; set; }
    public decimal PuntajeMaximo { get; set; }

    public CursoMateria? CursoMateria { get; set; }
    public TipoEvaluacion? TipoEvaluacion { get; set; }
    public ICollection<Calificacion> Calificaciones { get; set; } = new List<Calificacion>();
}
