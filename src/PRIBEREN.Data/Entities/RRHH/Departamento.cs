/*
 * Defines a department with an optional description; new departments start active with a
 * local-time creation stamp.
 */
namespace PRIBEREN.Data.Entities;

public class Departamento
{
    public int DepartamentoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
}
