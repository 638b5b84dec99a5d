/*
 * Records a file entry for an employee: document type, document date, description and state. Text
 * fields start empty, and FechaRegistro takes local time at construction.
 */
namespace PRIBEREN.Data.Entities;

/// <summary>Fila de dbo.RRHH_ExpedientesPersonal (migración VersionedRrhhOperationalTables1262).</summary>
public class RRHHExpedientePersonal
{
    public int ExpedienteId { get; set; }
    public int EmpleadoId { get; set; }
    public string TipoDocumento { get; set; } = string.Empty;
    public DateTime FechaDocumento { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; } = DateTime.Now;
}
