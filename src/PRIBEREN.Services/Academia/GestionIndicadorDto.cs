/*
 * Holds one indicator row as five text fields, each starting as an empty string rather than null.
 */
namespace PRIBEREN.Services;

public class GestionIndicadorDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Competencia { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string NivelLogro { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}
