namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Patron/QR uzaktan erişiminin durumu — kurulum, tünel ve servislerin son bilinen hâli.
/// </summary>
public sealed record PatronInstallationInfo(
    string? InstallationId,
    bool PatronAppEnabled,
    string? StoreSlug,
    string? Hostname,
    string? PatronEmail,
    string? GatewayStatus,
    string? AgentStatus,
    string? TunnelStatus,
    DateTimeOffset? LastHeartbeatAt,
    DateTimeOffset? LastConnectedAt,
    string? LastError,
    bool Suspended);

/// <summary>
/// Example: enabled, not suspended, Hostname "  abc  " gives "abc". A hostname that is only
/// whitespace gives null, and so does a suspended installation.
/// </summary>
public static class PatronTunnelState
{
    /// <summary>
    /// Uzaktan erişim etkin, askıya alınmamış ve <c>hostname</c> doluysa kırpılmış hostname'i,
    /// aksi hâlde <c>null</c> döndürür.
    /// </summary>
    public static string? ServingHostname(PatronInstallationInfo? info) =>
        info is { PatronAppEnabled: true, Suspended: false } && !string.IsNullOrWhiteSpace(info.Hostname)
            ? info.Hostname.Trim()
            : null;
}
