using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// What the host already knows at provision time. <c>StoreName</c> and
/// <c>StoreSlug</c> are optional and may be absent when no Store is
/// configured yet.
/// </summary>
public sealed record PatronProvisionRequest(
    string? StoreName,
    string? StoreSlug,
    bool ForceTunnelReissue = false)
{
    public string? StoreName { get; init; } = StoreName;
    public string? StoreSlug { get; init; } = StoreSlug;
    public bool ForceTunnelReissue { get; init; } = ForceTunnelReissue;
}

/// <summary>
/// Tunnel-only provisioning request for an install that is already enrolled.
/// </summary>
public sealed record PatronReopenTunnelRequest(
    string? StoreName,
    string? StoreSlug);

/// <summary>
/// The input the host hands the provisioning client.
/// <c>DatabaseProvider</c> is carried as a string (e.g. "sqlite", "postgres").
/// </summary>
public sealed record PatronProvisioningClientRequest(
    string? LicenseKey,
    string? TenantId,
    string? InstallationId,
    string? StoreName,
    string? DatabaseProvider,
    bool NeedsTunnelToken);

/// <summary>
/// Outcome statuses of a provisioning attempt. Only <c>Success</c> carries
/// populated credential fields.
/// </summary>
public enum PatronProvisioningStatus
{
    /// <summary>Provisioning completed; the credential fields are populated.</summary>
    Success,
    /// <summary>
    /// Provisioning ran but did not complete. <c>ErrorCode</c> /
    /// <c>ErrorDetail</c> carry the reason.
    /// </summary>
    Failed,
    /// <summary>
    /// No <c>Patron:Provisioning:ApiBaseUrl</c> was configured (or it was
    /// blank).
    /// </summary>
    NotConfigured,
    /// <summary>
    /// <c>ApiBaseUrl</c> was not HTTPS and was not a loopback HTTP address
    /// (<see cref="PatronProvisioningOptions.IsSecureDestination"/> criterion).
    /// </summary>
    InsecureDestination
}

/// <summary>
/// The provisioning client's typed result. For <c>Success</c>,
/// <c>Hostname</c> / <c>TunnelId</c> / <c>TunnelToken</c> /
/// <c>InstallationApiKey</c> are populated; the other factories leave them
/// null. <c>ErrorCode</c> / <c>ErrorDetail</c> are for operator/UI surfacing
/// on non-success statuses.
/// </summary>
public sealed record PatronProvisioningOutcome(
    PatronProvisioningStatus Status,
    string? Hostname,
    string? TunnelId,
    string? TunnelToken,
    string? InstallationApiKey,
    bool AlreadyProvisioned,
    string? ErrorCode,
    string? ErrorDetail)
{
    /// <summary>
    /// Both error fields are null on success.
    /// </summary>
    public static PatronProvisioningOutcome Ok(
        string hostname,
        string tunnelId,
        string tunnelToken,
        string installationApiKey,
        bool alreadyProvisioned) =>
        new(PatronProvisioningStatus.Success,
            hostname, tunnelId, tunnelToken, installationApiKey,
            alreadyProvisioned, null, null);

    /// <summary>
    /// Uses a fixed error code and no detail; AlreadyProvisioned is false.
    /// </summary>
    public static PatronProvisioningOutcome NotConfigured() =>
        new(PatronProvisioningStatus.NotConfigured, null, null, null, null,
            false, "PROVISIONING_NOT_CONFIGURED", null);

    /// <summary>
    /// Uses a fixed error code and no detail; AlreadyProvisioned is false.
    /// </summary>
    public static PatronProvisioningOutcome InsecureDestination() =>
        new(PatronProvisioningStatus.InsecureDestination, null, null, null, null,
            false, "PROVISIONING_INSECURE", null);

    /// <summary>
    /// Credentials stay null and AlreadyProvisioned is false; the caller supplies both the code and
    /// the detail.
    /// </summary>
    public static PatronProvisioningOutcome Failed(string code, string detail) =>
        new(PatronProvisioningStatus.Failed, null, null, null, null, false, code, detail);
}

/// <summary>
/// Provisioning settings read from the <c>Patron:Provisioning</c>
/// configuration section. <c>ApiBaseUrl</c>/<c>ClientSecret</c> are both
/// optional.
/// </summary>
public sealed class PatronProvisioningOptions
{
    /// <summary>
    /// These default to empty instead of null, so IsConfigured and IsSecureDestination always
    /// receive a string.
    /// </summary>
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string ClientSecret { get; init; } = string.Empty;

    /// <summary>
    /// True only when a non-blank <c>ApiBaseUrl</c> was actually configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiBaseUrl);

    /// <summary>
    /// True when a non-blank <c>ClientSecret</c> was configured.
    /// </summary>
    public bool HasLegacySecret => !string.IsNullOrWhiteSpace(ClientSecret);

    public static PatronProvisioningOptions FromConfiguration(IConfiguration configuration)
    {
        var section = configuration.GetSection("Patron:Provisioning");
        // Surrounding whitespace and every trailing '/' are stripped from ApiBaseUrl, so a value
        // ending in "/api//" is stored ending in "/api". ClientSecret is kept exactly as read. A
        // missing section or key yields an empty string rather than null.
        return new PatronProvisioningOptions
        {
            ApiBaseUrl = (section.GetValue<string>("ApiBaseUrl") ?? string.Empty).Trim().TrimEnd('/'),
            ClientSecret = section.GetValue<string>("ClientSecret") ?? string.Empty
        };
    }

    /// <summary>
    /// An absolute HTTPS URL, or an HTTP URL whose host is loopback.
    /// </summary>
    public static bool IsSecureDestination(string apiBaseUrl)
    {
        // Blank, relative or malformed values fail here, so an unconfigured empty ApiBaseUrl is
        // never treated as secure.
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }

        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
    }
}
