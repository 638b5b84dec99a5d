/*
 * Groups twelve list properties in one container: four lists of plain strings and eight lists of
 * row DTOs. Every list starts empty rather than null, so callers can enumerate or add to any of
 * them without a null check.
 */
namespace PRIBEREN.Services;

public class GestionAcademicaDto
{
    public List<string> DocentesActivos { get; set; } = [];
    public List<string> MateriasActivas { get; set; } = [];
    public List<string> CursosActivos { get; set; } = [];
    public List<string> PeriodosEscolares { get; set; } = [];
    public List<GestionHorarioDto> Horarios { get; set; } = [];
    public List<GestionAsignacionDto> Asignaciones { get; set; } = [];
    public List<GestionCargaDto> Cargas { get; set; } = [];
    public List<GestionPlanificacionDto> Planes { get; set; } = [];
    public List<GestionCompetenciaDto> Competencias { get; set; } = [];
    public List<GestionIndicadorDto> Indicadores { get; set; } = [];
    public List<GestionEvaluacionDto> Evaluaciones { get; set; } = [];
    public List<GestionEscalaDto> Escalas { get; set; } = [];
}
