/*
 * Runs in the background and pushes queued loyalty work for each usable tenant to the platform.
 * After startup readiness it polls every PollSeconds (at least 5 s) and skips polling while
 * degraded mode is on. For each tenant a cycle sweeps, may enqueue a catalog sync, then claims
 * outbox batches and dispatches rows by command (COMMIT, REVERSE, CATALOG_SYNC). Each row's
 * outcome is stored as sent, rejected or failed. The optional sale-feed and redemption services
 * run after the outbox. Per-tenant catalog timing is kept in memory only.
 */
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Loyalty.Contract;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// Sadakat gönderim worker'ı.
///
/// Satıştan sonra platformu beklemez, yalnız outbox'a yazılır.
/// Bu servis her <see cref="LoyaltyOptions.PollSeconds"/> saniyede süresi dolan koleksiyonları tarar,
/// outbox'tan vadesi gelen kayıtları platforma ulaştırır.
/// Yapılandırılmamış tenant'a hiç istek atmaz.
/// </summary>
public sealed class LoyaltyOutboxWorker : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase property names; this is used only for the combined
    /// catalog/options body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly LoyaltyOptions _options;
    private readonly LoyaltySettingsRepository _settings;
    private readonly LoyaltyOutboxRepository _outbox;
    private readonly LoyaltySweeper _sweeper;
    private readonly LoyaltySnapshotBuilder _snapshots;
    private readonly LoyaltyCatalogExporter _catalog;
    private readonly ILoyaltyClient _client;
    private readonly DegradedModeState _degraded;
    private readonly TimeProvider _clock;
    private readonly ILogger<LoyaltyOutboxWorker> _log;
    private readonly StartupState? _startup;
    private readonly LoyaltyCatalogImageSync? _images;
    private readonly LoyaltySaleFeedQueue? _saleFeed;
    private readonly LoyaltyRedemptionService? _redemptions;

    /// <summary>
    /// Holds the time of each tenant's last automatic catalog enqueue, kept only in memory, so the
    /// first cycle after a restart enqueues a sync again. Ordinal comparison treats tenant IDs that
    /// differ only in case as separate keys.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastCatalogSync =
        new(StringComparer.Ordinal);

    public LoyaltyOutboxWorker(LoyaltyOptions options, LoyaltySettingsRepository settings,
        LoyaltyOutboxRepository outbox, LoyaltySweeper sweeper, LoyaltySnapshotBuilder snapshots,
        LoyaltyCatalogExporter catalog, ILoyaltyClient client, DegradedModeState degraded,
        TimeProvider clock, ILogger<LoyaltyOutboxWorker> log, StartupState? startup = null,
        LoyaltyCatalogImageSync? images = null, LoyaltySaleFeedQueue? saleFeed = null,
        LoyaltyRedemptionService? redemptions = null)
    {
        _options = options;
        _settings = settings;
        _outbox = outbox;
        _sweeper = sweeper;
        _snapshots = snapshots;
        _catalog = catalog;
        _client = client;
        _degraded = degraded;
        _clock = clock;
        _log = log;
        _startup = startup;
        _images = images;
        _saleFeed = saleFeed;
        _redemptions = redemptions;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the wait reports not ready, the worker returns without ever polling.
        bool ready = await StartupReadiness.WaitAsync(_startup, _degraded, _log, "sadakat outbox", stoppingToken);
        if (!ready) return;

        // Clamps the interval: a PollSeconds of 0 or 2 becomes 5 s, while 30 stays 30 s.
        TimeSpan poll = TimeSpan.FromSeconds(Math.Max(5, _options.PollSeconds));

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // While degraded, no cycle runs but the loop keeps delaying and rechecking, so
                // work resumes on its own once the degraded flag clears.
                if (!_degraded.IsDegraded)
                    await RunOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any non-shutdown exception is only logged, so one failed cycle does not stop the
                // worker; the delay still follows.
                _log.LogError(ex, "Sadakat outbox döngü hatası; bir sonraki turda devam edilecek.");
            }

            // Cancellation during the delay ends the loop cleanly.
            try { await Task.Delay(poll, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Tek tur: her yapılandırılmış tenant için süpürme + vadesi gelen gönderimler.</summary>
    internal async Task<int> RunOnceAsync(CancellationToken ct)
    {
        // Each entry carries its already resolved settings, which are passed on so the tenant
        // cycle does not resolve them again.
        var tenants = await _settings.EnabledTenantSettingsAsync(ct);

        foreach (var (tenantId, resolved) in tenants)
            await RunTenantCycleAsync(tenantId, ct, resolved);

        // Returns the number of tenants visited, not the number of rows sent.
        return tenants.Count;
    }

    /// <summary>Tek tenant için süpürme + outbox turu. Test edilebilir sınır fonksiyonu.</summary>
    public async Task<LoyaltyCycleResult> RunTenantCycleAsync(string tenantId,
        CancellationToken ct, ResolvedLoyaltySettings? resolved = null)
    {
        // Settings are resolved here only when the caller passed none; unusable settings return
        // all zeros without sweeping or calling the platform.
        var effective = resolved ?? await _settings.ResolveAsync(tenantId, ct);
        if (!effective.IsUsable)
            return new LoyaltyCycleResult(0, 0, 0, 0);

        // The sweep's commit, return and cancel counts are copied into the cycle result at the
        // end.
        var sweep = await _sweeper.SweepAsync(tenantId, effective.EnabledSince, ct);
        // May enqueue a CATALOG_SYNC row before the claims below run.
        await ScheduleCatalogSyncAsync(tenantId, ct);

        // Counts only rows of this tenant plus the sale-feed and redemption counts. At most 10
        // batches are claimed; with BatchSize 50 that is up to 500 rows per cycle.
        int processed = 0;
        // Vadesi gelen kayıtları en fazla 10 turda işle.
        for (int round = 0; round < 10; round++)
        {
            // The claim does not filter by tenant; rows of other tenants in the batch are also
            // processed by this call, each under its own tenant. Rows of a tenant whose settings
            // are not usable are left as they are.
            var claimed = await _outbox.ClaimBatchAsync(_options.BatchSize, ct);
            // The loop stops as soon as a batch holds no row at all.
            if (claimed.Count == 0) break;

            foreach (var row in claimed)
            {
                // Rows of the cycle's own tenant skip this check because its settings were already
                // found usable; each foreign row costs one settings lookup.
                if (row.TenantId != tenantId && !(await _settings.ResolveAsync(row.TenantId, ct)).IsUsable) continue;
                await ProcessAsync(row, ct);
                if (row.TenantId == tenantId) processed++;
            }

            // A short batch means no more due rows were available, e.g. BatchSize 50 and 20
            // claimed stops the loop.
            if (claimed.Count < _options.BatchSize) break;
        }

        if (_saleFeed != null)
        {
            try
            {
                // Rows sent by the sale feed add to processed; a failure here is only logged, so
                // the redemption step still runs.
                int sent = await _saleFeed.ProcessAsync(tenantId, ct);
                processed += sent;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Super APP satış akışı gönderilemedi; sonraki turda yeniden denenecek.");
            }
        }

        if (_redemptions != null)
        {
            try
            {
                // Redemption work is counted the same way; its failure is logged and does not
                // change the result.
                int done = await _redemptions.ProcessAsync(tenantId, ct);
                processed += done;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Super APP puan ayırma iptalleri gönderilemedi; sonraki turda yeniden denenecek.");
            }
        }

        return new LoyaltyCycleResult(sweep.Commits, sweep.Returns, sweep.Cancels, processed);
    }

    private async Task ScheduleCatalogSyncAsync(string tenantId, CancellationToken ct)
    {
        // A value of zero or less turns off automatic scheduling; EnqueueCatalogSyncAsync can
        // still be called directly.
        if (_options.CatalogSyncMinutes <= 0) return;

        DateTimeOffset now = _clock.GetUtcNow();
        DateTimeOffset last;
        // Example with 60 minutes: last 10:00, now 10:30 returns early; now 11:00 enqueues again.
        if (_lastCatalogSync.TryGetValue(tenantId, out last)
            && now - last < TimeSpan.FromMinutes(_options.CatalogSyncMinutes)) return;

        // The timestamp is set before enqueueing, so a failing or refused enqueue still waits out
        // the full interval.
        _lastCatalogSync[tenantId] = now;
        await EnqueueCatalogSyncAsync(tenantId, ct);
    }

    /// <summary>
    /// Katalog gönderimini kuyruğa alır.
    /// </summary>
    public async Task<bool> EnqueueCatalogSyncAsync(string tenantId, CancellationToken ct)
    {
        // The stamp has minute resolution, so two enqueues in the same UTC minute get the same
        // reference and the same "catalog:" key; the outbox's bool answer is returned unchanged.
        string stamp = _clock.GetUtcNow().ToString("yyyyMMddHHmm");
        return await _outbox.EnqueueAsync(tenantId, "CATALOG_SYNC", stamp, "{}",
            $"catalog:{stamp}", 3, ct);
    }

    private async Task ProcessAsync(LoyaltyOutboxRow row, CancellationToken ct)
    {
        try
        {
            // An unknown command is turned into a rejection with status 0 rather than an
            // exception. For REVERSE the stored payload is parsed as is; malformed JSON throws and
            // takes the failed path below.
            LoyaltyResult result = row.Command switch
            {
                "COMMIT" => await ProcessCommitAsync(row, ct),
                "REVERSE" => await _client.ReverseAsync(row.TenantId,
                    JsonDocument.Parse(row.PayloadJson).RootElement, ct),
                "CATALOG_SYNC" => await ProcessCatalogSyncAsync(row, ct),
                _ => LoyaltyResult.Rejected(0, "UNKNOWN_COMMAND", $"Bilinmeyen komut: {row.Command}"),
            };

            await ApplyResultAsync(row, result, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Any error except shutdown cancellation marks the row failed with the exception
            // message, passing the options to MarkFailedAsync.
            _log.LogWarning(ex, "Sadakat outbox kaydı işlenemedi ({Command} {Ref}).",
                row.Command, row.ReferenceId);
            await _outbox.MarkFailedAsync(row, ex.Message, _options, ct);
        }
    }

    private async Task ApplyResultAsync(LoyaltyOutboxRow row, LoyaltyResult result, CancellationToken ct)
    {
        // Stores the raw JSON of the response body, or null when the result has none.
        string? body = result.Body is { } b ? b.GetRawText() : null;

        switch (result.Status)
        {
            case LoyaltyStatus.Ok:
                await _outbox.MarkSentAsync(row.Id, body, ct);
                break;

            case LoyaltyStatus.Rejected:
                await _outbox.MarkRejectedAsync(row.Id,
                    $"{result.ErrorCode}: {result.ErrorMessage}", body, ct);
                break;

            case LoyaltyStatus.NotConfigured:
                // Ayar geri alındıysa akış yarıda kalmasın: bir sonraki denemede tekrar bakılır.
                await _outbox.MarkFailedAsync(row, "Platform yapılandırılmamış.", _options, ct);
                break;

            default:
                // Covers every other status; with no error message the text "unavailable" is
                // stored.
                await _outbox.MarkFailedAsync(row, result.ErrorMessage ?? "unavailable", _options, ct);
                break;
        }
    }

    private async Task<LoyaltyResult> ProcessCommitAsync(LoyaltyOutboxRow row, CancellationToken ct)
    {
        // A missing sale or a sale without a customer is rejected before any platform call.
        SaleForLoyalty? sale = await _snapshots.LoadSaleAsync(row.TenantId, row.ReferenceId, ct);
        if (sale is null)
            return LoyaltyResult.Rejected(404, "SALE_NOT_FOUND", "Satış bulunamadı.");
        if (string.IsNullOrWhiteSpace(sale.Sale.CustomerId))
            return LoyaltyResult.Rejected(400, "NO_CUSTOMER", "Satışta müşteri yok.");

        // Every commit first enrolls the customer, using the sale's customer ID as the external
        // ID; a failed enroll result is returned unchanged for ApplyResultAsync.
        var enroll = await _client.EnrollAsync(row.TenantId, new EnrollMemberDto
        {
            ExternalId = sale.Sale.CustomerId!,
            Phone = sale.CustomerPhone,
            Email = sale.CustomerEmail,
            FullName = sale.CustomerName,
            Source = "maydaypos",
        }, ct);

        if (!enroll.IsOk) return enroll;

        // Takes the ID from the typed member view, else from a top-level "id" string in the body.
        string? memberId = enroll.Read<MemberViewDto>()?.Id ?? enroll.GetString("id");
        if (string.IsNullOrWhiteSpace(memberId))
            return LoyaltyResult.Rejected(500, "ENROLL_NO_ID", "Platform üye kimliği dönmedi.", enroll.Body);

        // An applied redemption found for the sale sets the snapshot's loyalty discount and
        // supplies the reservation ID sent with the commit.
        var redemption = _redemptions is null
            ? null
            : await _redemptions.FindAppliedForSaleAsync(row.TenantId, sale.Sale.Id, ct);
        var snapshot = LoyaltySnapshotBuilder.BuildSnapshot(sale, memberId);
        if (redemption is not null)
            snapshot.LoyaltyDiscountKurus = redemption.DiscountKurus;

        var result = await _client.CommitAsync(row.TenantId, new CommitDto
        {
            ExternalSaleId = sale.Sale.Id,
            ReservationId = redemption?.ReservationId,
            FiscalReceiptNo = sale.FiscalReceiptNo,
            Snapshot = snapshot,
        }, ct);

        // The redemption is marked committed only after a successful commit; otherwise it is left
        // as it was.
        if (result.IsOk && redemption is not null)
        {
            // redemption is non-null only when _redemptions was non-null, so the ! holds here.
            await _redemptions!.MarkCommittedAsync(row.TenantId, redemption.Id, ct);

            var warnings = result.Read<CommitResponse>()?.Warnings;
            // Logs a warning when the commit response lists REDEEM_SHORTFALL; the result itself
            // still counts as Ok.
            if (warnings?.Contains("REDEEM_SHORTFALL") == true)
                _log.LogWarning(
                    "Super APP: satış {SaleId} puanı geç kesinleşti ve üyenin bakiyesi yetmedi (platform eksik düzeltme kaydıyla düştü).",
                    sale.Sale.Id);
        }

        return result;
    }

    /// <summary>
    /// Ürün ve opsiyon kataloğunu platforma aktarır, ardından menü görsellerini eşitler.
    /// </summary>
    private async Task<LoyaltyResult> ProcessCatalogSyncAsync(LoyaltyOutboxRow row, CancellationToken ct)
    {
        // The product catalog goes first; if its import fails, that result is returned and options
        // and images are skipped.
        var catalog = await _catalog.BuildCatalogAsync(row.TenantId, ct);
        var import = await _client.ImportCatalogAsync(row.TenantId, catalog, ct);
        if (!import.IsOk) return import;

        var options = await _catalog.BuildOptionsAsync(row.TenantId, ct);

        // Opsiyon kataloğu yoksa ürün kataloğu yine de geçerli kalır.
        if (options is null)
        {
            // With no options catalog the import result alone is returned, after the images are
            // synced.
            await SyncImagesAsync(row.TenantId, ct);
            return import;
        }

        var opts = await _client.ImportOptionsAsync(row.TenantId, options, ct);
        // A failed options import returns its result, so images are not synced.
        if (!opts.IsOk) return opts;

        await SyncImagesAsync(row.TenantId, ct);

        // The stored body combines both responses as {catalog, options}.
        var body = JsonSerializer.SerializeToElement(new { catalog = import.Body, options = opts.Body }, Json);
        return LoyaltyResult.Ok(body);
    }

    private async Task SyncImagesAsync(string tenantId, CancellationToken ct)
    {
        // Without an image sync service this step does nothing.
        if (_images is null) return;
        try
        {
            var result = await _images.RunAsync(tenantId, ct);
            // Logs only when something was uploaded or cleared; skips alone stay silent.
            if (result.Uploaded > 0 || result.Cleared > 0)
                _log.LogInformation(
                    "Super APP menü görselleri: {Uploaded} yüklendi, {Cleared} kaldırıldı, {Skipped} atlandı.",
                    result.Uploaded, result.Cleared, result.Skipped);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Image errors are only logged, so the catalog sync row can still be marked sent.
            _log.LogWarning(ex, "Super APP menü görselleri gönderilemedi; sonraki senkronda yeniden denenecek.");
        }
    }
}

/// <summary>Bir döngü turunun sonucu.</summary>
public sealed record LoyaltyCycleResult(int SweptCommits, int SweptReturns, int SweptCancels, int Processed);
