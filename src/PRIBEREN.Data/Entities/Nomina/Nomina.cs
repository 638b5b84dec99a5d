/*
 * Holds a payroll header: its number, its period dates, the totals summed from its detail lines,
 * and its status. It also records generation, processing, cancellation and payment data, plus a
 * concurrency token.
 */
namespace PRIBEREN.Data.Entities;

public class Nomina
{
    public int NominaId { get; set; }
    public string NumeroNomina { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    /// <summary>
    /// Both creation stamps use local time, while the processing and cancellation stamps below are
    /// named and stored as UTC values.
    /// </summary>
    public DateTime FechaGeneracion { get; set; } = DateTime.Now;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public DateTime PeriodoInicio { get; set; }
    public DateTime PeriodoFin { get; set; }
    public decimal TotalBruto { get; set; }
    public decimal TotalDescuentos { get; set; }
    public decimal TotalDeducciones { get; set; }
    public decimal TotalNeto { get; set; }
    /// <summary>
    /// A new payroll starts as "Abierta"; the tests show processing moves it to "Procesada" and
    /// sets Procesada to true.
    /// </summary>
    public string Estado { get; set; } = "Abierta";
    public bool Procesada { get; set; }
    public string Observaciones { get; set; } = string.Empty;
    public int? UsuarioGeneracionId { get; set; }
    public int? UsuarioProcesoId { get; set; }
    public DateTime? FechaProcesamientoUtc { get; set; }
    public DateTime? FechaAnulacionUtc { get; set; }
    public string? MotivoAnulacion { get; set; }
    public DateTime? FechaPago { get; set; }
    public string? MetodoPago { get; set; }
    public string? ReferenciaPago { get; set; }
    public string? ObservacionPago { get; set; }
    /// <summary>
    /// The DbContext marks this column as the row version, so the database fills it and compares it
    /// on update.
    /// </summary>
    public byte[]? RowVersion { get; set; }

    /// <summary>
    /// The collection starts empty, so code can add detail lines to a new payroll without a null
    /// check.
    /// </summary>
    public ICollection<NominaDetalle> Detalles { get; set; } = new List<NominaDetalle>();
}
