/*
 * Represents a course as one school period, grade and section combined. Activo starts true, and
 * the navigations stay null until EF loads them.
 */
namespace PRIBEREN.Data.Entities;

public class Curso
{
    public int CursoId { get; set; }
    public int PeriodoEscolarId { get; set; }
    public int GradoId { get; set; }
    public int SeccionId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool Activo { get; set; } = true;

    public PeriodoEscolar? PeriodoEscolar { get; set; }
    public Grado? Grado { get; set; }
    public Seccion? Seccion { get; set; }
}
