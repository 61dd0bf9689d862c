/*
 * Describes the license document JSON that LicenseDocumentFacts.Read deserializes, binding each
 * positional parameter to its camelCase key through JsonPropertyName. LicenseDocumentFacts reads
 * only schemaVersion, edition, effectiveLimits and limits; it does not interpret the trial,
 * license, grace, offline and version fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// The trailing parameters default to null, so documents that omit modules, offline times, edition
/// or limits still bind. EffectiveLimits and Limits stay as raw JsonElement, so ReadLimit can take
/// either a bare number or an object with value and unlimited under each key.
/// </summary>
public sealed record LicenseDocumentPayload(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("installationId")]
    string InstallationId,
    [property: JsonPropertyName("tenantId")]
    string TenantId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("trialStartsAt")]
    DateTimeOffset? TrialStartsAt,
    [property: JsonPropertyName("trialEndsAt")]
    DateTimeOffset? TrialEndsAt,
    [property: JsonPropertyName("licenseStartsAt")]
    DateTimeOffset? LicenseStartsAt,
    [property: JsonPropertyName("licenseEndsAt")]
    DateTimeOffset? LicenseEndsAt,
    [property: JsonPropertyName("graceEndsAt")]
    DateTimeOffset? GraceEndsAt,
    [property: JsonPropertyName("isPerpetual")]
    bool IsPerpetual,
    [property: JsonPropertyName("issuedAt")]
    DateTimeOffset IssuedAt,
    [property: JsonPropertyName("validUntil")]
    DateTimeOffset? ValidUntil,
    [property: JsonPropertyName("documentVersion")]
    long DocumentVersion,
    [property: JsonPropertyName("modules")]
    IReadOnlyList<string>? Modules = null,
    [property: JsonPropertyName("offlineAllowedUntilUtc")]
    DateTimeOffset? OfflineAllowedUntilUtc = null,
    [property: JsonPropertyName("serverTime")]
    DateTimeOffset? ServerTime = null,
    [property: JsonPropertyName("offlineRestrictedAfterUtc")]
    DateTimeOffset? OfflineRestrictedAfterUtc = null,
    [property: JsonPropertyName("edition")]
    string? Edition = null,
    [property: JsonPropertyName("effectiveLimits")]
    JsonElement? EffectiveLimits = null,
    [property: JsonPropertyName("limits")] JsonElement? Limits = null);
