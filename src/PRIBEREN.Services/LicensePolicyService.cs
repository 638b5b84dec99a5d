/*
 * Immutable record types describe a support bundle: the outcome of writing one, and a summary of
 * application, environment, user, access and database state. Records compare by value and carry no
 * validation.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;
using PRIBEREN.Data;
using PRIBEREN.Security;
using RENTATRO.Licensing.Core;

namespace PRIBEREN.Services;

/// <summary>
/// Pairs the bundle file with a separate hash file; sizes and counts are unchecked.
/// </summary>
public sealed record SupportBundleResult(
    string BundlePath,
    string HashPath,
    string Sha256,
    long LengthBytes,
    int IncludedFiles,
    int DiagnosticFiles,
    DateTime CreatedAtUtc);

public sealed record SupportBundleSummary(
    string Product,
    string ApplicationVersion,
    DateTime GeneratedAtUtc,
    string OperatingSystem,
    string Framework,
    string ProcessArchitecture,
    string OperatingSystemArchitecture,
    bool Is64BitProcess,
    string MachineFingerprint,
    SupportUserSnapshot User,
    SupportAccessSnapshot Access,
    DatabaseSupportSnapshot Database);

public sealed record SupportUserSnapshot(
    string Login,
    bool IsMasterAccount,
    IReadOnlyList<string> Roles);

/// <summary>
/// Only the trial expiry is nullable; the license expiry always holds a value.
/// </summary>
public sealed record SupportAccessSnapshot(
    string Mode,
    int TrialDaysRemaining,
    DateTime? TrialExpiresAtUtc,
    string LicenseType,
    string LicenseState,
    string LicenseCode,
    DateTime LicenseExpiresAtUtc);
