namespace PRIBEREN.Data.Entities;

/// <summary>Indicador de una competencia (dbo.Calificaciones_Indicadores, leído con SQL propio).</summary>
public class CalificacionIndicador
{
    public int IndicadorId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public int CompetenciaId { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string Nivel { get; set; } = string.Empty;

    /// <summary>
    /// Nullable navigation for CompetenciaId; it is null on a freshly built instance.
    /// </summary>
    public CalificacionCompetencia? Competencia { get; set; }
}
