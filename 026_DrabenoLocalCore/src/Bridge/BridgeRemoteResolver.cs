using System.Data.Common;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Patron;
using Drabeno.LocalCore.Sites;

namespace Drabeno.LocalCore.Bridge;

/// <summary>Uzak erişim yolunu çözer: tünel hostname'i varsa tünel; tünel durumu okunamadıysa hiçbiri; bulut eşitlemesi çalışıyor ve site adresi biliniyorsa bulut köprüsü; yoksa hiçbiri.</summary>
public sealed class BridgeRemoteResolver
{
    /// <summary>
    /// ModeTunnel also serves as the "tunnel" selector in BridgeRemoteRoutes.ForWaiter.
    /// </summary>
    public const string ModeBridge = "bridge";
    public const string ModeTunnel = "tunnel";

    public const string ModeNone = "none";

    private readonly ICloudSyncRuntime _runtime;
    private readonly SiteAddressStore _sites;
    private readonly IPatronInstallationService _patron;
    private readonly ILogger<BridgeRemoteResolver> _log;

    public BridgeRemoteResolver(
        ICloudSyncRuntime runtime,
        SiteAddressStore sites,
        IPatronInstallationService patron,
        ILogger<BridgeRemoteResolver> log)
    {
        _runtime = runtime;
        _sites = sites;
        _patron = patron;
        _log = log;
    }

    /// <summary>Hedef çözümü fail-closed'tur: tünel durumu okunamıyorsa bulut köprüsüne geçilmez.</summary>
    public async Task<BridgeRemoteTarget> ResolveAsync(CancellationToken ct)
    {
        // A serving tunnel hostname wins even when the cloud bridge is also available.
        var tunnel = await LookupTunnelAsync(ct);
        if (tunnel.Hostname is not null)
        {
            return new BridgeRemoteTarget(ModeTunnel, "https://" + tunnel.Hostname);
        }
        // A missing table counts as "no tunnel", not as a failure, so the cloud route is still
        // possible in that case.
        return tunnel.Failed
            ? new BridgeRemoteTarget(ModeNone, null)
            : _sites.Current is not null && IsCloudOperational()
                ? new BridgeRemoteTarget(ModeBridge, _sites.Current.BaseUrl.TrimEnd('/'))
                : new BridgeRemoteTarget(ModeNone, null);
    }

    /// <summary>
    /// Unlike ResolveAsync, this keeps the cloud URL even after a failed tunnel lookup. It passes
    /// the failure along so ForWaiter can decide.
    /// </summary>
    public async Task<BridgeRemoteRoutes> ResolveRoutesAsync(CancellationToken ct)
    {
        var tunnel = await LookupTunnelAsync(ct);
        return new BridgeRemoteRoutes(
            tunnel.Hostname is null ? null : "https://" + tunnel.Hostname,
            _sites.Current is not null && IsCloudOperational() ? _sites.Current.BaseUrl.TrimEnd('/') : null,
            tunnel.Failed);
    }

    /// <summary><c>true</c> tünel etkin, <c>false</c> etkin değil, <c>null</c> tünel durumu okunamadı.</summary>
    public async Task<bool?> IsTunnelActiveAsync(CancellationToken ct)
    {
        var tunnel = await LookupTunnelAsync(ct);
        return tunnel.Failed ? null : tunnel.Hostname is not null;
    }

    /// <summary>Bulut eşitlemesi çalışır durumda ve cihaz sırrı tanımlıysa <c>true</c>.</summary>
    private bool IsCloudOperational()
    {
        try
        {
            var effective = _runtime.Current();
            // Both conditions are required, and a whitespace-only device secret counts as missing.
            return effective.IsOperational && !string.IsNullOrWhiteSpace(effective.DeviceSecret);
        }
        catch (Exception)
        {
            // Bulut durumu okunamazsa köprü hedefi seçilmez.
            return false;
        }
    }

    /// <summary>Patron kurulum bilgisinden hizmet veren tünel hostname'ini okur; tablo yoksa tünel yok sayılır, başka bir hatada arama başarısız işaretlenir.</summary>
    private async Task<TunnelLookup> LookupTunnelAsync(CancellationToken ct)
    {
        try
        {
            var info = await _patron.GetInfoAsync(ct);
            return new TunnelLookup(PatronTunnelState.ServingHostname(info), false);
        }
        catch (DbException ex) when (MigrationRunner.IsMissingTable(ex))
        {
            // A database without the table has no tunnel configured, so this is not treated as a
            // failure.
            return new TunnelLookup(null, false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates. Any other
            // OperationCanceledException falls through to the next catch and is marked as failed.
            throw;
        }
        catch (Exception ex)
        {
            // Marking the lookup as failed stops every automatic fallback to the cloud bridge.
            _log.LogWarning(ex, "Patron tünel durumu okunamadı; uzak erişim yolu seçilmedi.");
            return new TunnelLookup(null, true);
        }
    }

    private readonly record struct TunnelLookup(string? Hostname, bool Failed);
}
