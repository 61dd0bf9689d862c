using System;

namespace Drabeno.LocalCore.Sites;

/// <summary>Address claim requested by the store's Back Office wizard.</summary>
public sealed record FirmAddressAssignRequest(string? Slug);

/// <summary>Current cloud synchronization status (never stored secrets).</summary>
public sealed record FirmAddressCloudStatus(string? State, string? LastError,
    DateTimeOffset? SyncedAtUtc, int Links);

/// <summary>Whether the installation is linked for cloud mode.</summary>
public sealed record FirmAddressCloudLink(
    string? State,
    string? Reason,
    bool? HasCloudProducts);

/// <summary>Effective address state of the installation.</summary>
public sealed record FirmAddressResponse(
    string? Slug,
    string? Url,          // Normalized public URL; null while claim pending
    string Suggestion,    // Suggested slug (store name / firm slug)
    string BaseDomain,    // Base domain for previewing the URL
    bool CanAssign,       // Whether claiming is currently possible
    FirmAddressCloudStatus? Cloud,
    FirmAddressCloudLink? CloudLink,
    string? LocalSlug,    // Site claimed before cloud mode; null if none
    bool? TunnelActive);  // Whether the cloud relay is serving traffic

/// <summary>Slug check result (for a claim form shown before the
/// firm exists).</summary>
public sealed record FirmAddressCheckResponse(
    string? Normalized,   // Normalized slug; null when unparseable
    bool Valid,           // Format valid and reserved-word free
    string? ErrorCode,
    bool Available,       // Valid AND free for a NEW firm (cloud conflict)
    string? Url);         // Preview URL; null when invalid
