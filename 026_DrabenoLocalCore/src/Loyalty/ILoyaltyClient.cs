namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// DrabenoLoyaltyPlatform &lt;-&gt; POS Agent sadakat kanalı: okuma/sipariş uçları, katalog aktarımı ve komut kanalı.
/// İstek gövdeleri <b>ham</b> object olarak gönderilir; tek sınıflandırma sonuçtadır:
/// <see cref="LoyaltyStatus.Rejected"/> &lt;- kural reddi /
/// <see cref="LoyaltyStatus.Unavailable"/> &lt;- ulaşılamama ve yeniden denenebilir hatalar, <see cref="LoyaltyStatus.NotConfigured"/> &lt;- yapılandırma eksik.
/// Kimlik doğrulama <c>x-agent-token</c> ile, token yerel yetki panelinden/config'ten bulunur.
/// </summary>
public interface ILoyaltyClient
{
    Task<LoyaltyResult> IdentifyAsync(string tenantId, object query, CancellationToken ct);
    Task<LoyaltyResult> EnrollAsync(string tenantId, object member, CancellationToken ct);
    Task<LoyaltyResult> QuoteAsync(string tenantId, object snapshot, CancellationToken ct);
    Task<LoyaltyResult> ReserveAsync(string tenantId, object request, CancellationToken ct);
    Task<LoyaltyResult> CommitAsync(string tenantId, object request, CancellationToken ct);
    Task<LoyaltyResult> CancelAsync(string tenantId, object request, CancellationToken ct);
    Task<LoyaltyResult> ReverseAsync(string tenantId, object request, CancellationToken ct);
    Task<LoyaltyResult> ScanPayAsync(string tenantId, object request, CancellationToken ct);
    Task<LoyaltyResult> ImportCatalogAsync(string tenantId, object payload, CancellationToken ct);
    Task<LoyaltyResult> ImportOptionsAsync(string tenantId, object payload, CancellationToken ct);
    /// <summary>
    /// The member stays in the interface despite Obsolete, so every implementer must still provide
    /// it. Callers get a compiler warning.
    /// </summary>
    [Obsolete("Kullanılmıyor: /agents/heartbeat DrabenoPOS sözleşmesinde yok; komut kanalı PosHeartbeatAsync (/pos/heartbeat) kullanır.")]
    Task<LoyaltyResult> HeartbeatAsync(string tenantId, object meta, CancellationToken ct);
    /// <summary>
    /// leaseSeconds is the lease length requested from the platform for the pulled commands. Each
    /// pulled command is later settled through AckCommandAsync or NackCommandAsync with its
    /// commandId.
    /// </summary>
    Task<LoyaltyResult> PullCommandsAsync(string tenantId, int max, int leaseSeconds, CancellationToken ct);
    Task<LoyaltyResult> AckCommandAsync(string tenantId, string commandId, object result, CancellationToken ct);
    Task<LoyaltyResult> NackCommandAsync(string tenantId, string commandId, object error, CancellationToken ct);
    Task<LoyaltyResult> PostOrderEventAsync(string tenantId, string orderId, object evt, CancellationToken ct);
    Task<LoyaltyResult> PostReservationEventAsync(string tenantId, string reservationId, object evt, CancellationToken ct);
    Task<LoyaltyResult> CheckCatalogImagesAsync(string tenantId, object body, CancellationToken ct);
    Task<LoyaltyResult> LinkAppMemberAsync(string tenantId, object body, CancellationToken ct);
    Task<LoyaltyResult> UploadCatalogImageAsync(string tenantId, string productId, object body, CancellationToken ct);
    Task<LoyaltyResult> PosHeartbeatAsync(string tenantId, object body, CancellationToken ct);
    /// <summary>Kapanmış satışı platforma aktarır; varsayılan uygulama yapılandırılmamış sonucu döner.</summary>
    Task<LoyaltyResult> PostClosedSaleAsync(string tenantId, object body, CancellationToken ct) => Task.FromResult(LoyaltyResult.NotConfigured());
    /// <summary>Kapanmış satış iadesi; varsayılan uygulama yapılandırılmamış sonucu döner.</summary>
    Task<LoyaltyResult> ReverseClosedSaleAsync(string tenantId, object body, CancellationToken ct) => Task.FromResult(LoyaltyResult.NotConfigured());
}
