/*
 * Groups the academic catalog lists (periods, levels, grades, sections and subjects), each
 * starting as an empty list rather than null.
 */
namespace PRIBEREN.Services;

public class AcademicoConfiguracionDto
{
    public List<AcademicoPeriodoDto> Periodos { get; set; } = [];
    public List<AcademicoNivelDto> Niveles { get; set; } = [];
    public List<AcademicoGradoDto> Grados { get; set; } = [];
    public List<AcademicoSeccionDto> Secciones { get; set; } = [];
    public List<AcademicoMateriaDto> Materias { get; set; } = [];
}
