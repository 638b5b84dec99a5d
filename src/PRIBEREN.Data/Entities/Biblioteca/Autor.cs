/*
 * Describes a book author; every text field starts empty rather than null.
 */
namespace PRIBEREN.Data.Entities;

public class Autor
{
    public int AutorId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Nacionalidad { get; set; } = string.Empty;
    public string Especialidad { get; set; } = string.Empty;
}
