namespace PRIBEREN.Data.Entities;

/// <summary>Rango de la escala de calificaciones (dbo.Calificaciones_Escalas, leída con SQL propio).</summary>
public class CalificacionEscala
{
    public int EscalaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Literal { get; set; } = string.Empty;
    /// <summary>
    /// Desde and Hasta are the range bounds as decimals; no ordering between them is enforced here.
    /// </summary>
    public decimal Desde { get; set; }
    public decimal Hasta { get; set; }
    public string Resultado { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}
