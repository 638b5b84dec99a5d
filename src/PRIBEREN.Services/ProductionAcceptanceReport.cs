using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIBEREN.Services;

/// <summary>
/// Expediente técnico de una corrida de aceptación candidata.
/// </summary>
public sealed record ProductionAcceptanceReport(
    string Product,
    string ApplicationVersion,
    DateTime StartedAtUtc,
    DateTime FinishedAtUtc,
    string OperatingSystem,
    string Framework,
    string ProcessArchitecture,
    string MachineFingerprint,
    string UserFingerprint,
    string DatabaseServer,
    string DatabaseName,
    IReadOnlyList<ProductionAcceptanceCheck> Checks)
{
    /// <summary>
    /// Indica si el candidato técnico satisface todas las pruebas obligatorias.
    /// </summary>
    public bool IsCandidateReady => ProductionAcceptanceRules.IsCandidateReady(Checks);

    /// <summary>
    /// Cantidad de pruebas aprobadas.
    /// </summary>
    public int PassedCount => Checks.Count(check => check.Status == ProductionAcceptanceStatus.Passed);

    /// <summary>
    /// Cantidad de observaciones informativas que no bloquean el candidato.
    /// </summary>
    public int WarningCount => Checks.Count(check => check.Status == ProductionAcceptanceStatus.Warning);

    /// <summary>
    /// Cantidad de pruebas fallidas.
    /// </summary>
    public int FailedCount => Checks.Count(check => check.Status == ProductionAcceptanceStatus.Failed);

    /// <summary>
    /// Resultado legible para interfaz y expediente.
    /// </summary>
    public string ResultText => IsCandidateReady
        ? "CANDIDATO TÉCNICO APROBADO"
        : "CANDIDATO TÉCNICO RECHAZADO";
}
