/*
 * Immutable positional records holding startup facts about the host, database connection, LocalDB
 * tool run, migrations and license; they carry data only and compare by value.
 */
using System;
using System.Collections.Generic;

namespace PRIBEREN.WPF.Services;

internal sealed record StartupEnvironmentInfo(
    string MachineName,
    string UserName,
    string OSVersion,
    bool Is64BitOperatingSystem,
    int ProcessId,
    string CurrentDirectory);

internal sealed record StartupDatabaseInfo(
    string DataSource,
    string InitialCatalog,
    string LocalDbInstance,
    string SanitizedConnectionString);

/// <summary>
/// ExitCode is nullable, so a tool run can be recorded without an exit code.
/// </summary>
internal sealed record StartupLocalDbInfo(
    string Instance,
    string ExecutablePath,
    bool ToolSucceeded,
    int? ExitCode,
    string Detail);

internal sealed record StartupMigrationInfo(
    IReadOnlyList<string> Applied,
    IReadOnlyList<string> Pending);

/// <summary>
/// Only the activation proof's length is kept, not the proof; FechaActivacion may be null,
/// FechaExpiracion cannot.
/// </summary>
internal sealed record StartupLicenseInfo(
    string EquipmentId,
    string MachineKey,
    string Estado,
    string TipoLicencia,
    string Codigo,
    string Mensaje,
    DateTime? FechaActivacion,
    DateTime FechaExpiracion,
    DateTime FechaUltimaValidacionUtc,
    int SchemaVersion,
    int ActivationProofLength);
