/*
 * Links one course to one subject, with an optional teacher and an active flag that defaults to
 * true.
 */
namespace PRIBEREN.Data.Entities;

public class CursoMateria
{
    public int CursoMateriaId { get; set; }
    public int CursoId { get; set; }
    public int MateriaId { get; set; }
    /// <summary>
    /// A null DocenteId lets a course-subject exist before any teacher is assigned.
    /// </summary>
    public int? DocenteId { get; set; }
    public string? Descripcion { get; set; }
    public bool Activo { get; set; } = true;

    public Curso? Curso { get; set; }
    public Materia? Materia { get; set; }
    public Docente? Docente { get; set; }
}
