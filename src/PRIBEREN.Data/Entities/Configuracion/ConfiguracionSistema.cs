/*
 * Stores one key/value setting for an institution, where Valor and Descripcion may be null and
 * FechaCreacion has no default.
 */
namespace PRIBEREN.Data.Entities;

public class ConfiguracionSistema
{
    public int ConfiguracionSistemaId { get; set; }
    public int InstitucionId { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string? Valor { get; set; }
    public string? Descripcion { get; set; }
    public DateTime FechaCreacion { get; set; }
}
