/*
 * Decides how loudly to log sales that go through the mock fiscal driver or the no-device path.
 * Each write first checks, through a per-(tenant, branch) cache refreshed at most once per
 * ProbeTtl, whether a real, non-cloud device profile exists but is disabled; if one does, it warns
 * on every sale. Otherwise a per-(tenant, terminal) cadence yields a first line, then a summary
 * once SummaryInterval has passed since the last logged line, and debug-level lines in between.
 * The mock and no-device paths keep separate cadence objects so their counts never mix, and
 * neither write method lets an exception reach its caller.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Threading;
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Infrastructure.Logging;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>Bir satış kaydının log kararı — <see cref="FiscalMockFallbackLogCadence.Decide"/> sonucu.</summary>
public sealed record MockFallbackLogDecision(MockFallbackLogKind Kind, long Count, TimeSpan Duration);

/// <summary>
/// Mock mali cihaz kararının ilk/özet kadansı: (kiracı, terminal) başına ilk satış uyarıda, ardından
/// <see cref="SummaryInterval"/> geçtikçe bir özet, arada sessiz. Anahtar sayısı <see cref="MaxKeys"/>'e
/// ulaşınca yeni anahtarlar her seferinde ilk kayıt sayılır.
/// </summary>
public sealed class FiscalMockFallbackLogCadence
{
    /// <summary>
    /// This interval is measured from the last First or Summary line, not from the first sale.
    /// </summary>
    public static readonly TimeSpan SummaryInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Bounds memory: once 256 keys exist, an unseen (tenant, terminal) gets First on every call
    /// and nothing is stored for it, so it never reaches Summary.
    /// </summary>
    internal const int MaxKeys = 256;
    private readonly ConcurrentDictionary<(string TenantId, string TerminalId), State> _states = new();

    public MockFallbackLogDecision Decide(string tenantId, string terminalId, TimeSpan nowMonotonic)
    {
        var key = (tenantId, terminalId);
        if (!_states.TryGetValue(key, out var state))
        {
            if (_states.Count >= MaxKeys)
            {
                return new MockFallbackLogDecision(MockFallbackLogKind.First, 1, TimeSpan.Zero);
            }

            // GetOrAdd returns the one stored instance even when two threads race to add the same
            // key, so both lock the same State.
            state = _states.GetOrAdd(key, static _ => new State());
        }

        // The per-key lock keeps the counter and timestamps consistent when sales on one terminal
        // are logged concurrently.
        lock (state)
        {
            if (!state.Announced)
            {
                state.Announced = true;
                state.StartedAt = nowMonotonic;
                state.LastLineAt = nowMonotonic;
                state.SinceLine = 0;
                return new MockFallbackLogDecision(MockFallbackLogKind.First, 1, TimeSpan.Zero);
            }

            // The counter is bumped before the interval test, so a summary count includes the sale
            // that triggers it. Example: First at 0 min, then sales at 10, 20 and 31 min give
            // Quiet(1), Quiet(2), and Summary(3) with a duration of 31 min, after which the
            // counter restarts at 0.
            state.SinceLine++;
            if (nowMonotonic - state.LastLineAt >= SummaryInterval)
            {
                state.LastLineAt = nowMonotonic;
                var count = state.SinceLine;
                state.SinceLine = 0;
                // The duration runs from StartedAt, the first announcement, so it keeps growing
                // across successive summaries.
                return new MockFallbackLogDecision(MockFallbackLogKind.Summary, count, Since(state.StartedAt, nowMonotonic));
            }

            return new MockFallbackLogDecision(MockFallbackLogKind.Quiet, state.SinceLine, Since(state.StartedAt, nowMonotonic));
        }
    }

    /// <summary>
    /// Clamps to zero when the supplied time is earlier than the start.
    /// </summary>
    private static TimeSpan Since(TimeSpan from, TimeSpan now) => now <= from ? TimeSpan.Zero : now - from;

    private sealed class State
    {
        public bool Announced;
        public TimeSpan StartedAt;
        public TimeSpan LastLineAt;
        public long SinceLine;
    }
}

/// <summary>
/// Mock mali cihaz yolu log yazıcısı: <see cref="WriteAsync"/> devre dışı gerçek profil varlığını (kiracı, şube)
/// başına en çok <see cref="ProbeTtl"/>'de bir sorgular; gerçek profil devre dışıysa WARNING <em>her</em> satışta
/// yazılır ve özet sayısına girmez; aksi hâlde kadanslı akış (ilk → 30 dk özet → sessiz). <see cref="WriteNoDeviceAsync"/>
/// profil yokken LC_FISCAL_NO_DEVICE INFORMATION akışı için aynı kadans/devre-dışı profil semantiğidir.
/// </summary>
public sealed class FiscalMockFallbackLog
{
    /// <summary>
    /// A probe result is reused for 60 seconds, so enabling or disabling a profile can take up to
    /// that long to change which log path is taken.
    /// </summary>
    public static readonly TimeSpan ProbeTtl = TimeSpan.FromSeconds(60);
    internal const string FirstTemplate =
        "Mali cihaz profili tanımlı değil; appsettings Fiscal:Driver cihazı kullanılıyor. saleId={SaleId} driver={Driver}";
    internal const string SummaryTemplate =
        "LC_FISCAL_MOCK_FALLBACK_SUMMARY: mock_satis={Count} sure={Duration} driver={Driver} terminal={TerminalId}";
    internal const string DisabledProfileTemplate =
        "LC_FISCAL_MOCK_FALLBACK: neden=PROFIL_DEVRE_DISI saleId={SaleId} driver={Driver} — gerçek mali cihaz profili devre dışı; appsettings Fiscal:Driver cihazı kullanılıyor. Ayarlar ▸ Mali Cihaz'dan profili kontrol edin.";
    internal const string NoDeviceFirstTemplate =
        "LC_FISCAL_NO_DEVICE: Mali cihaz yok → satış NotRequired (NO_FISCAL_DEVICE). saleId={SaleId} terminal={TerminalId}";
    internal const string NoDeviceSummaryTemplate =
        "LC_FISCAL_NO_DEVICE_SUMMARY: Mali cihaz yok → satış NotRequired (NO_FISCAL_DEVICE). satis={Count} sure={Duration} terminal={TerminalId}";
    internal const string NoDeviceDisabledProfileTemplate =
        "LC_FISCAL_NO_DEVICE: neden=PROFIL_DEVRE_DISI saleId={SaleId} — gerçek mali cihaz profili devre dışı; satış mali fişsiz (NotRequired, NO_FISCAL_DEVICE) tamamlandı. Ayarlar ▸ Mali Cihaz'dan profili kontrol edin.";

    internal FiscalMockFallbackLogCadence Cadence { get; } = new();
    internal FiscalMockFallbackLogCadence NoDeviceCadence { get; } = new();
    private readonly TimeProvider _clock;
    /// <summary>
    /// The value holds the probe result and the monotonic time up to which that result stays valid.
    /// </summary>
    private readonly ConcurrentDictionary<(string TenantId, string BranchId), (bool Disabled, TimeSpan AsOf)> _probe = new();

    public FiscalMockFallbackLog(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public async Task WriteAsync(
        IDbConnection conn, ILogger log, string tenantId, string branchId, string terminalId, string saleId,
        string driver, CancellationToken ct)
    {
        try
        {
            // Timestamp 0 gives a monotonic elapsed time from the provider's origin; the cadence
            // and the probe expiry both use this same scale.
            var now = _clock.GetElapsedTime(0);
            // The disabled-profile warning returns before Decide, so those sales never enter the
            // cadence counts.
            if (await HasDisabledRealProfileAsync(conn, log, tenantId, branchId, now, ct))
            {
                log.LogWarning(DisabledProfileTemplate, saleId, driver);
                return;
            }

            var decision = Cadence.Decide(tenantId, terminalId, now);
            switch (decision.Kind)
            {
                case MockFallbackLogKind.First:
                    log.LogWarning(FirstTemplate, saleId, driver);
                    break;
                case MockFallbackLogKind.Summary:
                    log.LogWarning(SummaryTemplate, decision.Count, LifecycleMonitorWorker.Duration(decision.Duration), driver, terminalId);
                    break;
                default:
                    // Quiet sales are still logged, at debug level with the first-line template.
                    log.LogDebug(FirstTemplate, saleId, driver);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The inner try/catch keeps a failing logger from throwing out of this method.
            try { log.LogDebug(ex, "Mock mali cihaz log kararı verilemedi. saleId={SaleId}", saleId); } catch { }
        }
    }

    public async Task WriteNoDeviceAsync(
        IDbConnection conn, ILogger log, string tenantId, string branchId, string terminalId, string saleId,
        CancellationToken ct)
    {
        try
        {
            var now = _clock.GetElapsedTime(0);
            if (await HasDisabledRealProfileAsync(conn, log, tenantId, branchId, now, ct))
            {
                log.LogWarning(NoDeviceDisabledProfileTemplate, saleId);
                return;
            }

            var decision = NoDeviceCadence.Decide(tenantId, terminalId, now);
            switch (decision.Kind)
            {
                case MockFallbackLogKind.First:
                    log.LogInformation(NoDeviceFirstTemplate, saleId, terminalId);
                    break;
                case MockFallbackLogKind.Summary:
                    log.LogInformation(NoDeviceSummaryTemplate, decision.Count, LifecycleMonitorWorker.Duration(decision.Duration), terminalId);
                    break;
                default:
                    log.LogDebug(NoDeviceFirstTemplate, saleId, terminalId);
                    break;
            }
        }
        catch (Exception ex)
        {
            try { log.LogDebug(ex, "Mali cihaz yok log kararı verilemedi. saleId={SaleId}", saleId); } catch { }
        }
    }

    private async Task<bool> HasDisabledRealProfileAsync(
        IDbConnection conn, ILogger log, string tenantId, string branchId, TimeSpan now, CancellationToken ct)
    {
        var key = (tenantId, branchId);
        // A cached result is used only while its stored expiry is still in the future.
        if (_probe.TryGetValue(key, out var cached) && cached.AsOf > now)
        {
            return cached.Disabled;
        }

        bool disabled;
        try
        {
            // Counts this tenant's profiles that are branch-wide (branch_id NULL) or belong to
            // this branch, are disabled and not deleted, and are neither the mock provider nor a
            // Cloud connection.
            const string sql =
                "SELECT COUNT(*) FROM fiscal_device_profiles\n" +
                " WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId)\n" +
                "   AND enabled=0 AND deleted_at IS NULL AND provider <> 'mock-fiscal' AND connection_type <> 'Cloud'";
            var count = await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
            disabled = count > 0;
        }
        catch (Exception ex)
        {
            // A failed query, cancellation included, is not cached, so the next sale queries
            // again; until then the cadenced path is used.
            log.LogDebug(ex, "Devre dışı mali cihaz profili sorgulanamadı; kadanslı mock uyarısına düşüldü.");
            return false;
        }

        // Concurrent misses may each run the query and write here, and the later write wins.
        _probe[key] = (disabled, now + ProbeTtl);
        return disabled;
    }
}
