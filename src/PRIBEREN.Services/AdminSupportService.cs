/*
 * Declares immutable records for support data: a snapshot of database identity, clock, schema
 * versions and table counts, and a bundle manifest whose file list is made of entries.
 */
using PRIBEREN.Data;
using RENTATRO.Licensing.Core;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PRIBEREN.Services;

public sealed record DatabaseSupportSnapshot(
    string DataSource,
    string Database,
    string ServerVersion,
    DateTime DatabaseUtc,
    IReadOnlyList<string> SchemaVersions,
    IReadOnlyDictionary<string, long> CriticalTableCounts);

/// <summary>
/// IncludedFiles holds one SupportBundleFileEntry per file.
/// </summary>
public sealed record SupportBundleManifest(
    string Product,
    string Version,
    DateTime GeneratedAtUtc,
    string GeneratedBy,
    IReadOnlyList<SupportBundleFileEntry> IncludedFiles,
    string PrivacyNotice);

/// <summary>
/// Gives a file's path, byte size and SHA-256 text.
/// </summary>
public sealed record SupportBundleFileEntry(string Path, long SizeBytes, string Sha256);
