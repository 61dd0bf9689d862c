/*
 * Declares immutable request records with value equality, plus an empty marker class, and holds no
 * behavior or validation of its own.
 */
namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Has no members, so it can serve only as a type reference.
/// </summary>
public sealed class PatronInternalEndpointMarker { }

public sealed record PatronDisableRequest(bool RemoveCompletely);

public sealed record PatronSetHostnameRequest(
    string Hostname,
    string StoreSlug,
    string BaseDomain,
    string TunnelId);

/// <summary>
/// Every field is nullable, so an instance may carry any subset of statuses and versions.
/// </summary>
public sealed record PatronHeartbeatRequest(
    string? GatewayStatus,
    string? AgentStatus,
    string? TunnelStatus,
    string? GatewayVersion,
    string? AgentVersion,
    string? CloudflaredVersion,
    string? LastError);

public sealed record PatronLogoutRequest(string? SessionId);

public sealed record PatronLogoutAllRequest(string? PatronUserId);

public sealed record PatronResetPasswordRequest(string NewTemporaryPassword);

public sealed record PatronChangeEmailRequest(string NewEmail);

/// <summary>
/// Unlike the set-hostname record, every value here is nullable.
/// </summary>
public sealed record PatronProvisioningCompleteRequest(
    string? Hostname,
    string? StoreSlug,
    string? BaseDomain,
    string? TunnelId,
    string? TunnelToken,
    string? InstallationApiKey,
    string? ProvisioningApiBaseUrl);
