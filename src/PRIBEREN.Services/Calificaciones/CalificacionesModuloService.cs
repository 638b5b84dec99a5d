/*
 * Data shapes for a grades module, with no behaviour of their own. CalificacionesModuloDto bundles
 * lists of active student, course and subject names with row lists for grade records, evaluations,
 * competencies, indicators and scales. Every list property starts as an empty list and every
 * string property starts as string.Empty, so a consumer can iterate or display a fresh instance
 * without null checks.
 */
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services
{
    /// <summary>
    /// Aggregate for one screen load of the grades module. The first three lists hold plain names,
    /// while the rest hold typed rows.
    /// </summary>
    public class CalificacionesModuloDto
    {
        public List<string> EstudiantesActivos { get; set; } = new();
        public List<string> CursosActivos { get; set; } = new();
        public List<string> MateriasActivas { get; set; } = new();

        /// <summary>
        /// Each row list is independent, and nothing in these types links a record to an evaluation
        /// or a scale.
        /// </summary>
        public List<CalificacionRegistroDto> Registros { get; set; } = new();
        public List<CalificacionEvaluacionDto> Evaluaciones { get; set; } = new();
        public List<CalificacionCompetenciaDto> Competencias { get; set; } = new();
        public List<CalificacionIndicadorDto> Indicadores { get; set; } = new();
        public List<CalificacionEscalaDto> Escalas { get; set; } = new();
    }

    /// <summary>
    /// Flat grade row that carries names instead of foreign keys. Promedio and Estado are plain
    /// stored values, and nothing here derives them from Tareas, Practicas or Examen.
    /// </summary>
    public class CalificacionRegistroDto
    {
        public int CalificacionId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Estudiante { get; set; } = string.Empty;
        public string Curso { get; set; } = string.Empty;
        public string Materia { get; set; } = string.Empty;
        public decimal Tareas { get; set; }
        public decimal Practicas { get; set; }
        public decimal Examen { get; set; }
        public decimal Promedio { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public class CalificacionEvaluacionDto
    {
        public int EvaluacionId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Titulo { get; set; } = string.Empty;
        public string Materia { get; set; } = string.Empty;
        public decimal Valor { get; set; }
        public DateTime Fecha { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public class CalificacionCompetenciaDto
    {
        public int CompetenciaId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Area { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries both the numeric CompetenciaId and the competency's code and name, so a row can be
    /// shown without looking up the matching CalificacionCompetenciaDto.
    /// </summary>
    public class CalificacionIndicadorDto
    {
        public int IndicadorId { get; set; }
        public int CompetenciaId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string CompetenciaCodigo { get; set; } = string.Empty;
        public string Competencia { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
    }

    /// <summary>
    /// One band of a grading scale, with Desde and Hasta as decimal bounds next to its Literal and
    /// Resultado. Nothing in this type computes Literal from a score.
    /// </summary>
    public class CalificacionEscalaDto
    {
        public int EscalaId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Literal { get; set; } = string.Empty;
        public decimal Desde { get; set; }
        public decimal Hasta { get; set; }
        public string Resultado { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
    }
}
