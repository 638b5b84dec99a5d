/*
 * Holds one set of institution settings: identity and contact data, logo path, the start and end
 * dates of the school year, SMTP mail settings, database connection settings and three on/off
 * preferences.
 */
namespace PRIBEREN.Data.Entities;

public class Configuracion
{
    public int ConfiguracionId { get; set; }
    public string NombreInstitucion { get; set; } = string.Empty;
    public string Rnc { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Correo { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    /// <summary>
    /// The school-year dates and FechaActualizacion have no initializer, so a new object holds
    /// DateTime.MinValue in them until they are set.
    /// </summary>
    public DateTime FechaInicioEscolar { get; set; }
    public DateTime FechaFinEscolar { get; set; }
    public string ServidorSmtp { get; set; } = string.Empty;
    /// <summary>
    /// PuertoSmtp starts at zero on a new object.
    /// </summary>
    public int PuertoSmtp { get; set; }
    public string UsuarioSmtp { get; set; } = string.Empty;
    public string PasswordSmtp { get; set; } = string.Empty;
    public string ServidorBd { get; set; } = string.Empty;
    public string BaseDatos { get; set; } = string.Empty;
    public string UsuarioBd { get; set; } = string.Empty;
    public string PasswordBd { get; set; } = string.Empty;
    public bool TemaOscuro { get; set; }
    public bool BackupAutomatico { get; set; }
    public bool Notificaciones { get; set; }
    public DateTime FechaActualizacion { get; set; }
}
