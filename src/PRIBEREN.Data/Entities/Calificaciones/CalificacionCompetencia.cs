namespace PRIBEREN.Data.Entities;

/// <summary>Competencia del catálogo de calificaciones (dbo.Calificaciones_Competencias, leída con SQL propio).</summary>
public class CalificacionCompetencia
{
    public int CompetenciaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    /// <summary>
    /// Estado is plain text with an empty default; no allowed values are defined here.
    /// </summary>
    public string Estado { get; set; } = string.Empty;
}
