using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PRIBEREN.Services;

/// <summary>
/// Resultado de generar un respaldo oficial. OPS-12, RU-26.
/// </summary>
/// <param name="BackupPath">Ruta absoluta del archivo .bak.</param>
/// <param name="ManifestPath">Ruta absoluta del manifiesto acompañante.</param>
/// <param name="Sha256">Huella SHA-256 en mayúsculas para verificación manual.</param>
/// <param name="LengthBytes">Tamaño total en bytes.</param>
/// <param name="CreatedAtUtc">Momento UTC del respaldo verificado.</param>
/// <param name="Automatic">True si el respaldo nace de un arranque protector.</param>
/// <param name="Verified">True cuando SQL restore verify y checksum confirmaron el archivo.</param>
public sealed record DatabaseBackupResult(
    string BackupPath,
    string ManifestPath,
    string Sha256,
    long LengthBytes,
    DateTime CreatedAtUtc,
    bool Automatic,
    bool Verified);

/// <summary>
/// Manifiesto institucional que acompaña un respaldo manual o automático.
/// </summary>
/// <param name="ProductId">Identificador inmutable del producto.</param>
/// <param name="ApplicationVersion">Versión instalada que generó el respaldo.</param>
/// <param name="DatabaseName">Base PRIBEREN_DB respaldada.</param>
/// <param name="CreatedAtUtc">Fecha UTC de creación del manifiesto.</param>
/// <param name="LengthBytes">Tamaño del archivo .bak validado al crear el manifiesto.</param>
/// <param name="Sha256">Huella SHA-256 del archivo .bak.</param>
/// <param name="BackupFileName">Nombre esperado del respaldo acompañado por el manifiesto.</param>
/// <param name="BackupKind">Origen del respaldo: manual o automatico.</param>
/// <param name="SchemaVersion">Versión del contrato de manifiesto.</param>
public sealed record DatabaseBackupManifest(
    string ProductId,
    string ApplicationVersion,
    string DatabaseName,
    DateTime CreatedAtUtc,
    long LengthBytes,
    string Sha256,
    string BackupFileName,
    string BackupKind,
    int SchemaVersion)
{
    /// <summary>
    /// Contrato actual del manifiesto de respaldo. RU-26.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}

/// <summary>
/// Archivo lógico incluido dentro de un respaldo SQL.
/// </summary>
/// <param name="LogicalName">Nombre lógico detectado por SQL Server.</param>
/// <param name="Type">Tipo lógico informado por SQL Server.</param>
/// <param name="SizeBytes">Tamaño reportado por SQL Server para el archivo lógico.</param>
public sealed record DatabaseBackupFile(
    string LogicalName,
    string Type,
    long SizeBytes);

/// <summary>
/// Resultado de inspección de un archivo .bak antes de restaurar. RU-26.
/// </summary>
/// <param name="BackupPath">Ruta absoluta validada.</param>
/// <param name="SqlVerificationPassed">True si SQL Server validó el archivo con restore verifyonly.</param>
/// <param name="DatabaseName">Nombre lógico de la base detectado cuando está disponible.</param>
/// <param name="BackupFinishedAtUtc">Fecha UTC de finalización reportada por el header SQL.</param>
/// <param name="BackupSizeBytes">Tamaño reportado en bytes.</param>
/// <param name="HasBackupChecksums">True cuando SQL reporta checksums del backup.</param>
/// <param name="ManifestState">Estado de confianza del manifiesto PRIBEREN acompañante.</param>
/// <param name="ManifestMessage">Mensaje sencillo para lectura operativa del técnico.</param>
/// <param name="Sha256">Huella actual del archivo si fue posible calcularla.</param>
/// <param name="Files">Lista de archivos lógicos detectados dentro del respaldo.</param>
/// <param name="Issues">Problemas encontrados durante la inspección o validación.</param>
public sealed record DatabaseBackupInspection(
    string BackupPath,
    bool SqlVerificationPassed,
    string? DatabaseName,
    DateTime? BackupFinishedAtUtc,
    long BackupSizeBytes,
    bool HasBackupChecksums,
    BackupManifestState ManifestState,
    string ManifestMessage,
    string? Sha256,
    IReadOnlyList<DatabaseBackupFile> Files,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// True cuando SQL pudo leer el respaldo y la inspección no dejó problemas.
    /// </summary>
    [JsonIgnore]
    public bool IsRestorable => SqlVerificationPassed && Issues.Count == 0 && ManifestState != BackupManifestState.Invalid;

    /// <summary>
    /// True cuando el manifiesto proporcionó confirmación adicional de integridad.
    /// </summary>
    [JsonIgnore]
    public bool IsTrusted => ManifestState == BackupManifestState.Valid;
}
