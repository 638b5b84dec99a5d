namespace PRIBEREN.Services;

/// <summary>Tipo de registro que captura la ventana de registro de RRHH.</summary>
public enum RRHHRecordKind
{
    /// <summary>
    /// Member order sets the underlying numbers, so reordering changes any value stored or passed
    /// as a number.
    /// </summary>
    Expediente,
    Documento,
    Historial,
    Licencia,
    Vacacion,
    Sancion,
    Evaluacion
}
