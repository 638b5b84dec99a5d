/*
 * Defines a kind of evaluation with a decimal percentage weight; new entries start active.
 */
namespace PRIBEREN.Data.Entities;

public class TipoEvaluacion
{
    public int TipoEvaluacionId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal Porcentaje { get; set; }
    public bool Activo { get; set; } = true;
}
