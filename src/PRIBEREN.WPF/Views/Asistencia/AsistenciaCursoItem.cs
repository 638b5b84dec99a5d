/*
 * Holds one course's attendance counts for a list row. The present share is whole-percent text, so
 * 2 of 3 gives 66%.
 */
namespace PRIBEREN.WPF.Views.Asistencia;

public class AsistenciaCursoItem
{
    public string Curso { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public int Total { get; set; }
    public int Presentes { get; set; }
    public int Ausentes { get; set; }
    public int Tardanzas { get; set; }
    public string PorcentajeTexto => Total == 0 ? "0%" : $"{Presentes * 100 / Total}%";
}
