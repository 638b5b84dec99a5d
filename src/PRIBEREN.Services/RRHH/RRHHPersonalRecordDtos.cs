/*
 * Rows for an employee's personal file: file entries, documents with an optional expiry, and
 * movement history. Each row links to the employee by EmpleadoId and repeats the name as text.
 */
namespace PRIBEREN.Services;

public class RRHHExpedienteDto
{
    public int ExpedienteId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoDocumento { get; set; } = string.Empty;
    public DateTime FechaDocumento { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class RRHHDocumentoDto
{
    public int DocumentoId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoDocumento { get; set; } = string.Empty;
    public string NombreDocumento { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; }
    /// <summary>
    /// Nullable, so a document without an expiry date holds null rather than DateTime.MinValue.
    /// </summary>
    public DateTime? FechaVencimiento { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHHistorialDto
{
    public int HistorialId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoMovimiento { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Origen and Destino are plain text for the two ends of a movement, with no reference ids.
    /// </summary>
    public string Origen { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}
