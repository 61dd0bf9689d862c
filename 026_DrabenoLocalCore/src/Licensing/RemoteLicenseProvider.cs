/*
 * Defines the records a licensing provider exchanges: an installation registration that can carry
 * optional business details, and a result record whose factories separate success, not-configured
 * and failure outcomes.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Drabeno.LocalCore.Licensing;

public sealed record InstallationRegistration(
    string InstallationId,
    string DeviceFingerprintHash,
    string ApplicationVersion,
    string DatabaseProvider,
    string OsVersion,
    string MachineName,
    string TenantId,
    string TerminalId,
    string? TerminalName = null,
    BusinessInfo? Business = null);

public sealed record BusinessInfo(
    string Name,
    string? Phone = null,
    string? TaxNumber = null,
    string? ContactName = null,
    string? Email = null,
    string? City = null);

public sealed record LicenseProviderResult(
    bool Success,
    bool NotConfigured,
    string? SignedDocumentJson,
    string? SignedDocumentSignature,
    string? KeyId,
    long? DocumentVersion,
    string? ReasonCode,
    string? ErrorMessage,
    DateTimeOffset? ServerTimeUtc,
    UpdateDirective? UpdateDirective = null,
    CloudSyncDirective? CloudSyncDirective = null)
{
    /// <summary>
    /// Sets only Success to true; the signed document, signature, key, version and server time all
    /// stay null.
    /// </summary>
    public static LicenseProviderResult Configured() =>
        new(true, false, null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Success is false and NotConfigured is true, so callers can tell a missing setup apart from a
    /// Failure, where both flags are false.
    /// </summary>
    public static LicenseProviderResult NotConfiguredResult(string reasonCode, string message) =>
        new(false, true, null, null, null, null, reasonCode, message, null, null, null);

    public static LicenseProviderResult Failure(string reasonCode, string message) =>
        new(false, false, null, null, null, null, reasonCode, message, null, null, null);
}
