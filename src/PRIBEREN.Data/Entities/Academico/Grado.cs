/*
 * Holds a grade within an academic level, with Orden as a sort value and its sections as a
 * collection that starts empty.
 */
namespace PRIBEREN.Data.Entities;

public class Grado
{
    public int GradoId { get; set; }
    public int NivelAcademicoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Orden { get; set; }
    public bool Activo { get; set; } = true;

    public NivelAcademico? NivelAcademico { get; set; }
    public ICollection<Seccion> Secciones { get; set; } = new List<Seccion>();
}
