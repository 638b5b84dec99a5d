using System;

namespace PRIBEREN.Services;

/// <summary>
/// Archivos generados para una corrida auditable.
/// </summary>
/// <param name="JsonPath">Expediente técnico completo en JSON.</param>
/// <param name="SummaryPath">Resumen legible en texto plano.</param>
/// <param name="HashPath">Archivo SHA-256 asociado al resumen.</param>
/// <param name="Sha256">Huella SHA-256 del resumen exportado.</param>
/// <param name="LengthBytes">Tamaño exacto del resumen exportado.</param>
/// <param name="CreatedAtUtc">Instante de creación en UTC.</param>
public sealed record ProductionAcceptanceExportResult(
    string JsonPath,
    string SummaryPath,
    string HashPath,
    string Sha256,
    long LengthBytes,
    DateTime CreatedAtUtc);
