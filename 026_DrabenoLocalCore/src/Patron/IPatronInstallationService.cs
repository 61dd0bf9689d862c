namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Patron (uzak yönetim) kurulumunun kiracı başına durumu: bilgi, etkinleştirme, tünel ve servis sırrı.
/// </summary>
public interface IPatronInstallationService
{
    Task<string?> GetCurrentTenantIdAsync(CancellationToken ct);
    Task<PatronInstallationInfo?> GetInfoAsync(CancellationToken ct);
    Task<(PatronInstallationInfo Info, string ServiceSecret)> EnableAsync(string storeName, string? patronEmail, CancellationToken ct);
    Task DisableAsync(bool removeCompletely, CancellationToken ct, string? cloudBaseUrl = null);
    Task<PatronTunnelDisableResult> DisableTunnelAsync(string? cloudBaseUrl, CancellationToken ct);
    Task<string> RotateServiceSecretAsync(CancellationToken ct);
    Task UpdateHostnameAsync(string hostname, string storeSlug, string baseDomain, string tunnelId, CancellationToken ct);
    Task RecordHeartbeatAsync(
        string? gatewayStatus, string? agentStatus, string? tunnelStatus,
        string? gatewayVersion, string? agentVersion, string? cloudflaredVersion,
        string? lastError, CancellationToken ct);
    Task<string?> TryGetRawServiceSecretAsync(CancellationToken ct);
    Task<(string BranchId, string WarehouseId)?> ResolveDefaultScopeAsync(string tenantId, CancellationToken ct);
    Task<string> GetOrCreateSystemUserIdAsync(string tenantId, CancellationToken ct);
}
