/*
 * Mutable carrier for one tutor and the student linked to them, with the PuedeRetirar and
 * EsPrincipal flags; Estado starts as "Activo" and the other strings start empty.
 */
namespace PRIBEREN.Services;

public class TutorDto
{
    public int TutorId { get; set; }
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string Cedula { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Correo { get; set; } = string.Empty;
    public string TipoTutor { get; set; } = string.Empty;
    public string EstudianteVinculado { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public bool PuedeRetirar { get; set; }
    public bool EsPrincipal { get; set; }
    public string Estado { get; set; } = "Activo";
}
