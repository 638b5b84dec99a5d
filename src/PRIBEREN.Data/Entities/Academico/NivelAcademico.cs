/*
 * Holds an academic level with Orden for sorting and the grades under it, which start as an empty
 * list.
 */
namespace PRIBEREN.Data.Entities;

public class NivelAcademico
{
    public int NivelAcademicoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public int Orden { get; set; }
    public bool Activo { get; set; } = true;

    public ICollection<Grado> Grados { get; set; } = new List<Grado>();
}
