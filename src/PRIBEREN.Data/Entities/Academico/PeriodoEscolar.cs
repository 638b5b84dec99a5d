/*
 * Holds a school period's name, type, date range and two separate flags: one for active and one
 * for closed.
 */
namespace PRIBEREN.Data.Entities;

public class PeriodoEscolar
{
    public int PeriodoEscolarId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// The type defaults to "Año Escolar" when the caller gives none.
    /// </summary>
    public string Tipo { get; set; } = "Año Escolar";
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public bool Activo { get; set; } = true;
    public bool Cerrado { get; set; }
}
