/*
 * Immutable decoded license fields; as a record, two payloads are equal when every positional
 * value is equal.
 */
namespace RENTATRO.Licensing.Core;

public sealed record LicensePayload(
    int SchemaVersion,
    string KeyId,
    string LicenseId,
    string ProductId,
    string CustomerId,
    string LicenseType,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    string HardwareToken,
    string Nonce);
