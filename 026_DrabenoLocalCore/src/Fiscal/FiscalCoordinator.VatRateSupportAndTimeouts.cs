/*
 * Reports whether each enabled, non-mock fiscal device of a tenant supports a given VAT rate, and
 * holds timeouts, lock waits and private row types used by the alternative-payment flow.
 * CheckVatRateOnActiveDevicesAsync reads profiles, in-scope ids and device behaviour on one
 * connection, closes it, then probes in-scope devices in parallel through
 * ProbeVatRateSupportAsync. Failed probe outcomes are kept in _vatRateFailureCache per profile,
 * tied to the profile's RowVersion and expiring after VatRateSupportFailureCacheTtl. A success
 * removes the entry, and InvalidateVatRateSupportCache clears all entries. Each probe holds an
 * exclusive device lease and is bounded by VatRateSupportProbeTimeout.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Gives true only when the JSON is an object whose "fiscalTransactionId" is a string equal, by
    /// ordinal comparison, to the given id. Blank input, a non-object root, a missing or non-string
    /// property, or malformed JSON all give false instead of throwing.
    /// </summary>
    private static bool AuditedTransactionIs(string newValueJson, string fiscalTransactionId)
    {
        if (string.IsNullOrWhiteSpace(newValueJson)) return false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(newValueJson);
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("fiscalTransactionId", out var id)
                   && id.ValueKind == System.Text.Json.JsonValueKind.String
                   && string.Equals(id.GetString(), fiscalTransactionId, StringComparison.Ordinal);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Drops every cached failure, so the next check queries the devices again instead of reusing a
    /// result up to 60 seconds old.
    /// </summary>
    internal void InvalidateVatRateSupportCache()
    {
        _vatRateFailureCache.Clear();
    }

    /// <summary>
    /// Returns an empty list when the integration is off or no profile qualifies; otherwise returns
    /// one entry per profile, ordered by name then id. A profile is in scope when it is bound to
    /// this terminal, or bound to no terminal and either to no branch or to this branch.
    /// Out-of-scope devices are never contacted and get "unverified" with reason "other_terminal".
    /// </summary>
    public async Task<IReadOnlyList<FiscalDeviceVatRateSupport>> CheckVatRateOnActiveDevicesAsync(
        string tenantId, string branchId, string terminalId, int vatRateBp, TimeSpan busyWait, CancellationToken ct)
    {
        List<FiscalDeviceProfileRow> profiles;
        HashSet<string> inScopeIds;
        FiscalDeviceBehavior behavior;
        // The connection is disposed before any probe starts, so no database connection stays open
        // while devices are awaited, which can take busyWait plus the probe timeout.
        using (var conn = _factory.Create())
        {
            conn.Open();
            if (!await IsIntegrationEnabledAsync(conn, tenantId, ct))
                return Array.Empty<FiscalDeviceVatRateSupport>();
            profiles = (await Dapper.SqlMapper.QueryAsync<FiscalDeviceProfileRow>(conn, new Dapper.CommandDefinition(
                FiscalDeviceProfileSql.SelectSql(_dialect)
                + " WHERE tenant_id=@TenantId AND enabled=1 AND deleted_at IS NULL " +
                  "AND provider <> 'mock-fiscal' ORDER BY name, id",
                new { TenantId = tenantId }, cancellationToken: ct))).ToList();
            if (profiles.Count == 0) return Array.Empty<FiscalDeviceVatRateSupport>();
            inScopeIds = (await Dapper.SqlMapper.QueryAsync<string>(conn, new Dapper.CommandDefinition(
                "SELECT id FROM fiscal_device_profiles WHERE tenant_id=@TenantId AND enabled=1 " +
                "AND deleted_at IS NULL AND provider <> 'mock-fiscal' AND ((terminal_id=@TerminalId) " +
                "OR (terminal_id IS NULL AND (branch_id IS NULL OR branch_id=@BranchId)))",
                new { TenantId = tenantId, TerminalId = terminalId, BranchId = branchId }, cancellationToken: ct)))
                .ToHashSet(StringComparer.Ordinal);
            behavior = await ReadDeviceBehaviorAsync(conn, tenantId, ct);
        }

        var behaviorRead = behavior;
        // Probes run concurrently, and Task.WhenAll returns results in the same order as profiles.
        return await Task.WhenAll(profiles.Select(p => inScopeIds.Contains(p.Id)
            ? ProbeVatRateSupportAsync(p, behaviorRead, vatRateBp, busyWait, ct)
            : Task.FromResult(new FiscalDeviceVatRateSupport(p.Id, p.Name, p.Provider, "unverified", null,
                "başka kasanın ya da şubenin cihazı; hedef oranı o kasada doğrulayın", "other_terminal"))));
    }

    /// <summary>
    /// Checks run in this order: cloud connection, cached failure, driver creation, exclusive
    /// lease, device query. Only outcomes of the device query are cached, so "cloud",
    /// "driver_error" and "busy" are recomputed on every call.
    /// </summary>
    private async Task<FiscalDeviceVatRateSupport> ProbeVatRateSupportAsync(
        FiscalDeviceProfileRow profile, FiscalDeviceBehavior behavior, int vatRateBp, TimeSpan busyWait, CancellationToken ct)
    {
        if (string.Equals(profile.ConnectionType, "Cloud", StringComparison.Ordinal))
            return Unverified(profile, "Cloud Link cihazı KDV oranlarını bildirmiyor.", "cloud");

        // A cached result is reused only for the same RowVersion and while it is younger than the
        // TTL. Because the comparison is strict, a 59-second-old entry is served and a
        // 60-second-old one is probed again.
        if (_vatRateFailureCache.TryGetValue(profile.Id, out var cached)
            && cached.ProfileRowVersion == profile.RowVersion
            && _clock.GetUtcNow() - cached.At < VatRateSupportFailureCacheTtl)
        {
            return cached.Result;
        }

        IFiscalDevice device;
        try
        {
            // The API key is decrypted only when one is stored. Any failure in decryption or
            // driver creation is logged and reported as "driver_error".
            var apiKey = profile.ApiKeyEncrypted is null ? null : _secretProtector.Unprotect(profile.ApiKeyEncrypted);
            device = _deviceFactory.Create(profile, apiKey, behavior);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Toplu KDV ön kontrolü: mali cihaz sürücüsü üretilemedi. profile={ProfileId}", profile.Id);
            return Unverified(profile, "Cihaz ayarları okunamadı.", "driver_error");
        }

        // Waits up to busyWait for exclusive use of the device. A null lease means another
        // operation holds it.
        var exclusiveLease = await _deviceActivity.TryAcquireExclusiveAsync(profile.Id, busyWait, ct);
        if (exclusiveLease is null)
            return Unverified(profile, "Cihaz şu an başka bir işlemde.", "busy");

        // The hold is released when the method returns, after the cache has been written.
        using var held = exclusiveLease.Hold();
        // Linking the sources lets either caller cancellation or the three-second timeout stop the
        // device call.
        using var probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeTimeout.CancelAfter(VatRateSupportProbeTimeout);
        FiscalDeviceVatRateSupport support;
        try
        {
            var rates = await device.GetSupportedVatRatesAsync(probeTimeout.Token);
            if (!rates.IsSuccess)
            {
                support = Unverified(profile, "Cihaza ulaşılamadı ya da cihaz hata döndü.", "unreachable");
            }
            else if (rates.Value is not { Count: > 0 })
            {
                support = Unverified(profile, "Cihaz KDV oranlarını bildirmiyor ya da cihaza ulaşılamadı.", "not_reported");
            }
            else
            {
                // A success removes any stale failure and is never cached itself, so supported and
                // unsupported results are always fresh. The rate must match exactly; for example,
                // 2000 counts as supported only if the device lists 2000. Rates are returned in
                // ascending order.
                _vatRateFailureCache.TryRemove(profile.Id, out _);
                var what = rates.Value.Contains(vatRateBp) ? "supported" : "unsupported";
                return new FiscalDeviceVatRateSupport(
                    profile.Id, profile.Name, profile.Provider, what, rates.Value.OrderBy(r => r).ToList(), null, null);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Toplu KDV ön kontrolü: cihazdan KDV oranları okunamadı. profile={ProfileId}", profile.Id);
            support = Unverified(profile, "Cihaza ulaşılamadı.", "unreachable");
        }

        // The indexer replaces any earlier entry for the same profile.
        _vatRateFailureCache[profile.Id] = new VatRateFailureCacheEntry(
            support, profile.RowVersion, _clock.GetUtcNow());
        return support;
    }

    internal static readonly TimeSpan EligibilityLockWait = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Completion waits exactly as long as eligibility, three seconds.
    /// </summary>
    internal static readonly TimeSpan CompletionLockWait = EligibilityLockWait;

    private static readonly TimeSpan AlternativeRecheckDelay = TimeSpan.FromSeconds(2);

    private static readonly AltReject ShiftClosedReject = new(
        "SHIFT_CLOSED",
        "Satışın vardiyası kapandı (kasiyer değişimi ya da gün sonu): kasa sayımı dondu, ödeme " +
        "yöntemi artık değiştirilemez. \"Kartla Devam Et\" ile tamamlayın ya da yöneticinize başvurun.");

    /// <summary>
    /// Builds an "unverified" result with no rate list, carrying a Turkish user-facing detail and a
    /// machine-readable reason code.
    /// </summary>
    private static FiscalDeviceVatRateSupport Unverified(FiscalDeviceProfileRow profile, string detail, string reason) =>
        new(profile.Id, profile.Name, profile.Provider, "unverified", null, detail, reason);

    private sealed class AltAuditRow
    {
        public string Action { get; set; } = "";
        public string? OldValue { get; set; }
        public string? NewValue { get; set; }
    }

    public static readonly TimeSpan StuckProcessingAge = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan PendingDraftResidueAge = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan SaleBusyWait = TimeSpan.FromSeconds(30);

    internal static readonly TimeSpan FiscalModeCacheTtl = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan FollowerPollDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// This is the bound on a single GetSupportedVatRatesAsync call inside
    /// ProbeVatRateSupportAsync.
    /// </summary>
    internal static readonly TimeSpan VatRateSupportProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// This is the maximum age at which a cached failed probe is still returned for an unchanged
    /// profile.
    /// </summary>
    internal static readonly TimeSpan VatRateSupportFailureCacheTtl = TimeSpan.FromSeconds(60);

    private sealed record AltReject(string Code, string Message);

    private sealed class AlternativeCandidate
    {
        public AltReject Reject { get; init; }
        public SaleRow Sale { get; init; }
        public string SaleStatus { get; init; }
        public string? ShiftId { get; init; }
        public string TxId { get; init; }
        public string? DeviceTxId { get; init; }
        public string? DeviceDocumentId { get; init; }
        public string DeviceProfileId { get; init; }
        public string? RestaurantCheckId { get; init; }
        public IFiscalDevice Device { get; init; }
        public long AmountMinor { get; init; }
    }

    private sealed record ActiveCheck(AltReject Reject);

    private sealed class AltLegRow
    {
        public long Amount { get; set; }
        public long ChangeGiven { get; set; }
        public string? PaymentMethodKod { get; set; }
        public string Id { get; set; } = "";
    }

    private sealed class AltCheckPaymentRow
    {
        public long Tendered { get; set; }
        public long Change { get; set; }
        public string? PaymentMethodKod { get; set; }
        public string Id { get; set; } = "";
    }

    private sealed record AltKasaTransfer(string CardKasaId, string CashKasaId, long AmountMinor, string ShiftId);

    private sealed record AlternativePaymentSnapshot(
        string SaleId,
        string TenantId,
        string? BranchId,
        string? TerminalId,
        string CorrectionId,
        string Method,
        string? DeviceDocumentId,
        long AmountMinor,
        IReadOnlyList<AltLegRow> Legs,
        string? RestaurantCheckId,
        IReadOnlyList<AltCheckPaymentRow> CheckPayments,
        string? PendingPayloadBefore,
        AltKasaTransfer? KasaTransfer,
        bool EventEmitted,
        string? ShiftId);
}
