namespace PRIBEREN.Services;

/// <summary>Solicitud para registrar una sanción laboral.</summary>
public sealed record RRHHSancionRequest(
    int EmpleadoId,
    string TipoFalta,
    string TipoSancion,
    DateTime Fecha,
    string Estado,
    string? Observacion);

/// <summary>Solicitud para registrar una evaluación de desempeño.</summary>
public sealed record RRHHEvaluacionRequest(
    int EmpleadoId,
    string Area,
    DateTime Fecha,
    int Puntuacion,
    string Resultado,
    string? Observacion);

/// <summary>Solicitud para registrar una entrada del expediente laboral.</summary>
public sealed record RRHHExpedienteRequest(
    int EmpleadoId,
    string TipoDocumento,
    DateTime FechaDocumento,
    string Descripcion,
    string Estado);

/// <summary>Solicitud para registrar un documento obligatorio.</summary>
public sealed record RRHHDocumentoRequest(
    int EmpleadoId,
    string TipoDocumento,
    string NombreDocumento,
    DateTime FechaEmision,
    DateTime? FechaVencimiento,
    string Estado,
    string? Observacion);

/// <summary>Solicitud para registrar un movimiento de historial institucional.</summary>
public sealed record RRHHHistorialRequest(
    int EmpleadoId,
    string TipoMovimiento,
    DateTime Fecha,
    string Origen,
    string Destino,
    string? Observacion);
