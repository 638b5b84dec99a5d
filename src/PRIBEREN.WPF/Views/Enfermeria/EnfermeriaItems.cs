/*
 * Row types for the nursery views: medical visits, medical records, allergies, medical inventory
 * and nursery reports. Visit and report rows add a FechaTexto, while the record view keeps every
 * field as text.
 */
namespace PRIBEREN.WPF.Views.Enfermeria;

public class AtencionMedicaItem
{
    public int ConsultaMedicaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public string Diagnostico { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// ToString with only a format string uses the current culture, so this prints the same as the
    /// explicit-culture versions in the other views: zero-padded day/month/year with the culture's
    /// separator.
    /// </summary>
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy");
}

/// <summary>
/// Unlike the other nursery rows, this view carries no numeric id.
/// </summary>
public class ExpedienteMedicoView
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string TipoSangre { get; set; } = string.Empty;
    public string Alergias { get; set; } = string.Empty;
    public string CondicionMedica { get; set; } = string.Empty;
    public string Medicamentos { get; set; } = string.Empty;
    public string ContactoEmergencia { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class AlergiaItem
{
    public int EnfermeriaAlergiaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Nivel { get; set; } = string.Empty;
}

public class InventarioMedicoItem
{
    public int EnfermeriaInventarioId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Articulo { get; set; } = string.Empty;
    public int Cantidad { get; set; }
    /// <summary>
    /// Starts at 5 unless the object initializer sets it, so rows built without it get a minimum of
    /// 5 units.
    /// </summary>
    public int StockMinimo { get; set; } = 5;
    public string Estado { get; set; } = string.Empty;
}

public class ReporteEnfermeriaItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Same implicit current-culture formatting as the visit row.
    /// </summary>
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy");
}
