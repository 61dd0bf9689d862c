/*
 * Resolves module entitlements from a stored, signed device lease. It loads the lease, derives
 * this device's key fingerprint, has the verifier check signature, binding, expiry and version,
 * then enforces the offline window and keeps only known module keys. Every rejection returns null
 * instead of throwing, so the caller can fall back to the full license path. A monotonic clock,
 * when supplied, stops the evaluation time from moving back below its recorded floor.
 */
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// Device credential lease üzerinden yetki çözme (Block 4 b5).
/// Payload imza + binding + tazelik doğrulamasından sonra modül snapshot'ı üretir;
/// lease geçersizse null döner, böylece çağıran tam `LicenseService` yoluna düşer.
/// Lease yine de bilinen modüllerle kısıtlanır: lease, zayıf kabuğu asla büyütmez.
/// </summary>
public sealed class LeaseEntitlementService : ILeaseEntitlementService
{
    private readonly ILeaseStore _store;
    private readonly ILicenseLeaseVerifier _verifier;
    private readonly IDeviceKeyService _deviceKeys;
    private readonly ILogger<LeaseEntitlementService> _logger;
    private readonly string _appVersion;
    private readonly IMonotonicClock? _monotonic;

    public LeaseEntitlementService(
        ILeaseStore store,
        ILicenseLeaseVerifier verifier,
        IDeviceKeyService deviceKeys,
        ILogger<LeaseEntitlementService> logger,
        string? appVersion = null,
        IMonotonicClock? monotonic = null)
    {
        _store = store;
        _verifier = verifier;
        _deviceKeys = deviceKeys;
        _logger = logger;
        _monotonic = monotonic;
        _appVersion = string.IsNullOrWhiteSpace(appVersion)
            ? typeof(LeaseEntitlementService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"
            : appVersion;
    }

    public async Task<ModuleEntitlementSnapshot?> TryResolveAsync(
        string installationId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var stored = await _store.LoadAsync(ct).ConfigureAwait(false);
        if (stored is null)
        {
            return null;
        }

        var monotonic = _monotonic;
        // The reference time is the later of now and the monotonic floor. For example, a floor of
        // 10:00 and a clock set back to 09:00 evaluate at 10:00, so turning the clock back cannot
        // stretch expiry or the offline window.
        var reference = monotonic is not null && monotonic.MonotonicFloorUtc > now
            ? monotonic.MonotonicFloorUtc
            : now;

        // A missing device key ends resolution before any identity call is made.
        if (!_deviceKeys.DeviceKeyExists())
        {
            return null;
        }

        string fingerprint;
        try
        {
            // The fingerprint ties the lease to this device's public key. The verifier compares it
            // case-insensitively with the payload.
            fingerprint = _deviceKeys.EnsureDeviceIdentity(installationId, now).PublicKeyFingerprint;
        }
        catch (DeviceKeyUnavailableException)
        {
            return null;
        }

        var result = _verifier.Verify(
            stored.PayloadJson,
            stored.SignatureBase64,
            stored.KeyId,
            installationId,
            fingerprint,
            _appVersion,
            reference);

        if (!result.IsValid)
        {
            _logger.LogWarning(
                "Device lease reddedildi ({ReasonCode}); mevcut lisans yolu kullanılacak.",
                result.ReasonCode);
            return null;
        }

        // Payload is set whenever IsValid is true. The offline limit is checked here, apart from
        // expiry, against the same reference time.
        if (reference > result.Payload!.MaxOfflineUntilUtc)
        {
            _logger.LogWarning(
                "Device lease offline penceresi aşıldı (maxOfflineUntil={Max}); yeniden doğrulama gerekiyor.",
                result.Payload.MaxOfflineUntilUtc);
            return null;
        }

        // The ordinal set counts raw entries that normalize to the same key only once. Unknown
        // keys are dropped, so a payload with no known modules still gives an empty snapshot, not
        // null.
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in result.Payload.Modules)
        {
            // Bilinen her modül kabul edilebilir.
            var key = ModuleKeys.Normalize(raw);
            if (ModuleRegistry.IsKnown(key))
            {
                accepted.Add(key);
            }
        }

        // The snapshot is stamped with the caller's now, not the monotonic reference.
        return new ModuleEntitlementSnapshot(accepted, ModuleEntitlementSource.Lease, now);
    }
}
