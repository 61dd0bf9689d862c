/*
 * Runs a background worker that drains the online inbox: it waits on a signal channel for new
 * inbox ids and, at least every 30 seconds, sweeps all pending ids from the repository. Each round
 * is skipped while the database link gate says so or while this terminal is not the queue owner.
 * Each id is claimed first, then routed by provider: courier bridge entries, Hub store events, Hub
 * order status events, or a new order import through the marketplace service. Every path ends by
 * marking the record processed or failed, and a failed record is dead-lettered when the fault is
 * permanent or its attempts are used up.
 */
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Online.Providers;
using Drabeno.LocalCore.TerminalModes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Online;

public sealed class OnlineInboxProcessor : BackgroundService
{
    /// <summary>
    /// Serves two roles: it is the timeout for each channel read and the spacing between sweeps, so
    /// a quiet channel still wakes the loop about every 30 seconds.
    /// </summary>
    private static readonly TimeSpan RetrySweepInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Passed to the sweep's waiting-accepted bridge as its age limit.
    /// </summary>
    internal static readonly TimeSpan WaitingAcceptedMaxAge = TimeSpan.FromHours(2);

    private readonly OnlineMarketplaceRepository _repo;
    private readonly OnlineMarketplaceService _service;
    private readonly ProviderRegistry _providers;
    private readonly OnlineQueueSignal _signal;
    private readonly IConfiguration _config;
    private readonly DegradedModeState _degraded;
    private readonly ILogger<OnlineInboxProcessor> _log;
    private readonly StartupState? _startup;
    private readonly CourierExternalInbound? _courierInbound;
    private readonly OnlineWorkerOwnership? _ownership;
    private readonly OnlineItemsChangeService? _itemsChange;
    private readonly OnlineGatewayOptions? _gateway;
    private readonly DatabaseLinkMonitor? _link;
    private readonly ProductSoldOutService? _soldOut;
    public OnlineInboxProcessor(OnlineMarketplaceRepository repo, OnlineMarketplaceService service,
        ProviderRegistry providers, OnlineQueueSignal signal, IConfiguration config,
        DegradedModeState degraded, ILogger<OnlineInboxProcessor> log, StartupState? startup = null,
        CourierExternalInbound? courierInbound = null, OnlineWorkerOwnership? ownership = null,
        OnlineItemsChangeService? itemsChange = null, OnlineGatewayOptions? gateway = null,
        DatabaseLinkMonitor? link = null, ProductSoldOutService? soldOut = null)
    { _soldOut = soldOut; _link = link; _gateway = gateway; _itemsChange = itemsChange; _courierInbound = courierInbound; _ownership = ownership; _repo = repo; _service = service; _providers = providers; _signal = signal; _config = config; _degraded = degraded; _log = log; _startup = startup; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If startup readiness reports failure, the worker ends without ever reading the queue.
        if (!await StartupReadiness.WaitAsync(_startup, _degraded, _log, "online inbox", stoppingToken)) return;
        // Processes records left pending before the loop starts, so they do not wait for the first
        // signal or sweep.
        if (await IsOwnerAsync(stoppingToken)) await SweepSafeAsync(stoppingToken);
        var nextSweep = DateTimeOffset.UtcNow + RetrySweepInterval;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Okuma zaman aşımına uğrasa da tarama zamanı gelmiş olabilir.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // The linked source ends the read either when the host stops or after 30 seconds,
            // whichever comes first.
            wait.CancelAfter(RetrySweepInterval);
            string? id = null;
            // On the 30-second timeout the first catch swallows the cancellation and id stays
            // null, so the loop can still run a due sweep. On host shutdown the second catch ends
            // the loop.
            try { id = await _signal.InboxReader.ReadAsync(wait.Token); }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }
            catch (OperationCanceledException) { break; }

            // Veritabanı bağlantısı kopuksa bu tur atlanır; gelen kayıt bekleyen olarak kalır,
            // sonraki taramada işlenir.
            if (DatabaseLinkGate.ShouldSkipRound(_link, _log, "Online inbox")) continue;

            // Checked after the read, so a non-owner still drains signals but does nothing with
            // them.
            if (!await IsOwnerAsync(stoppingToken)) continue; // gözcü sıranın sahibi değil
            if (id != null)
            {
                // A failure on one live id is logged and the loop continues. Cancellation still
                // propagates and stops the worker.
                try { await ProcessOneAsync(id, stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _log.LogError(ex, "Online inbox {Id} işlenemedi; canlı kuyruk işlemeye devam ediyor.", id); }
            }
            // The sweep runs only when it is due. After each sweep the deadline is measured from
            // the moment it finished, so a long sweep pushes the next one back.
            if (DateTimeOffset.UtcNow >= nextSweep)
            {
                await SweepSafeAsync(stoppingToken);
                nextSweep = DateTimeOffset.UtcNow + RetrySweepInterval;
            }
        }
    }

    /// <summary>
    /// Turns both null and "" into null, so an unset Terminal:Id reaches the stock call as null.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    // Gözcü ayarlanmamışsa (Kasa dışı bağlamlar/testler) geçer — tek terminal hep gözcüdür.
    private async Task<bool> IsOwnerAsync(CancellationToken ct)
        => _ownership is null || await _ownership.IsOwnerAsync(ct);

    // Tarama asla patlamaz: tekil bir kayıt ya da koordinatör arızası döngüyü sonlandırıp
    // işçiyi durdururdu.
    private async Task SweepSafeAsync(CancellationToken ct)
    {
        try
        {
            // Pending ids are processed one after another. ProcessOneAsync swallows most faults
            // itself, so one bad record does not stop the rest.
            foreach (var pendingId in await _repo.GetPendingInboxIdsAsync(ct)) await ProcessOneAsync(pendingId, ct);
            // Both follow-up steps are skipped in degraded mode. ProcessOneAsync already returns
            // early in that mode, so pending records simply stay pending.
            if (!_degraded.IsDegraded)
            {
                // Here a missing Terminal:Id becomes an empty string, unlike the stock call below,
                // which gets null.
                await _service.BridgeWaitingAcceptedAsync(_config["Terminal:Id"] ?? string.Empty, WaitingAcceptedMaxAge, ct);
                await _service.ApplyMappedUnmappedStockAsync(
                    tenantId: null,
                    providerCode: null,
                    userId: null,
                    terminalId: NullIfEmpty(_config["Terminal:Id"]),
                    ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _log.LogError(ex, "Online inbox taraması başarısız; canlı kuyruk işlemeye devam ediyor."); }
    }

    /// <summary>
    /// Applies a Hub order event to an existing order. lastAttempt decides whether an "order not
    /// yet known" result is dead-lettered. Only the cancel-failure branch returns before the status
    /// mapping. The items-change branch falls through, so its event still has its preparation
    /// minutes and status applied.
    /// </summary>
    private async Task ProcessHubEventAsync(string id, AuthenticatedScope scope, string providerCode,
        HubOrderEvent ev, string rawJson, bool lastAttempt, CancellationToken ct)
    {
        // Sağlayıcı iptali başarısız (Hub raporu): sipariş yalnızca "platforma bildirilmedi" olarak işaretlenir.
        if (ev.EventType == "order.updated" && (ev.ReasonCode?.StartsWith("PROVIDER_CANCEL_FAILED", StringComparison.Ordinal) ?? false))
        {
            // Looks up the local order by tenant, provider and Hub order id. If no order is found,
            // only the inbox record is closed.
            var order = await _repo.GetOrderByProviderAsync(scope.TenantId, providerCode, ev.HubOrderId, ct);
            if (order is not null)
                await _service.MarkPlatformNotNotifiedAsync(scope.TenantId, order.BranchId, order.Id, providerCode,
                    ev.ReasonCode.Length > "PROVIDER_CANCEL_FAILED".Length + 1 ? ev.ReasonCode[("PROVIDER_CANCEL_FAILED".Length + 1)..] : null, ct);
            await _repo.MarkInboxProcessedAsync(id, ct);
            return;
        }

        // Kalem değişikliği: başarısızlık raporu işaretlenir, aksi halde sağlayıcının güncel
        // kalemleri uygulanır.
        if (ev.EventType == "order.updated" && _itemsChange is not null
            && _providers.Resolve(providerCode) is HubCanonicalProvider canonical)
        {
            // A failure report only marks the order, and only if it exists. Any other
            // order.updated from the canonical provider is normalized from the raw JSON and
            // applied as the provider's current items.
            if (ev.ReasonCode?.StartsWith("ITEMS_CHANGE_FAILED", StringComparison.Ordinal) ?? false)
            {
                var order = await _repo.GetOrderByProviderAsync(scope.TenantId, providerCode, ev.HubOrderId, ct);
                if (order is not null)
                    await _itemsChange.MarkFailedAsync(scope.TenantId, order.BranchId, order.Id, providerCode, ev.ReasonCode, ct);
            }
            else
            {
                await _itemsChange.ApplyProviderUpdateAsync(scope, providerCode, canonical.Normalize(new RawProviderOrder(providerCode, rawJson)), ct);
            }
        }

        // Hazırlık süresi yalnız Hub kanonik sağlayıcısının ham gövdesinden okunur.
        int? hubPrepMinutes =
            _providers.Resolve(providerCode) is HubCanonicalProvider ? HubCanonicalProvider.ReadPreparationMinutes(rawJson) : null;
        // Minutes are stored only when the raw body yields a value. The same value is reused below
        // when bridging the Hub acceptance.
        if (hubPrepMinutes is { } hubPrep)
            await _repo.ApplyHubPrepMinutesAsync(scope.TenantId, providerCode, ev.HubOrderId, hubPrep, ct);

        var target = HubCanonicalProvider.MapStatus(ev.CanonicalStatus);
        // A Hub status with no mapping closes the record without touching the order.
        if (target is null) { await _repo.MarkInboxProcessedAsync(id, ct); return; } // kasayı etkilemeyen durum

        var outcome = await _service.ApplyProviderStatusAsync(scope, providerCode, ev.HubOrderId, target, ev.ReasonCode, ct);
        // The record is marked failed rather than processed, so it is retried later. It is
        // dead-lettered only when this was the last attempt.
        if (outcome == ProviderStatusOutcome.OrderUnknown)
        {
            // Hub olayı siparişten önce gelmiş olabilir; yakın denemelerde bekle, sonra çöpe al.
            await _repo.MarkInboxFailedAsync(id, $"Sipariş henüz yok: {ev.HubOrderId}", lastAttempt, ct);
            return;
        }
        // Kabul aşamasına geçen ve dikkat gerektirmeyen durumlarda Hub kabulü köprülenir.
        if (outcome != ProviderStatusOutcome.AppliedNeedsAttention && OnlineOrderStateMachine.IsAcceptedStage(target))
            await _service.BridgeIfHubAcceptedAsync(scope, providerCode, ev.HubOrderId, ct, hubPrepMinutes: hubPrepMinutes);
        // Reached for every applied outcome other than OrderUnknown, including
        // AppliedNeedsAttention, which only skips the bridge.
        await _repo.MarkInboxProcessedAsync(id, ct);
        _log.LogInformation("Online inbox {Id}: Hub olayı {Type} → {Status} ({Outcome}).", id, ev.EventType, target, outcome);
    }

    /// <summary>
    /// Handles Hub events about a store rather than an order. Every recognized or unrecognized
    /// event closes the record as processed. Only an exception thrown here sends the record to the
    /// caller's retry handling.
    /// </summary>
    private async Task ProcessHubStoreEventAsync(string id, AuthenticatedScope scope, string providerCode,
        HubStoreEvent ev, CancellationToken ct)
    {
        // Zarftaki sağlayıcı kodu boşsa inbox kaydının kodu kullanılır.
        var code = string.IsNullOrWhiteSpace(ev.ProviderCode) ? providerCode : ev.ProviderCode;
        // Ürün aç/kapa hatası: sağlayıcı ürün durumu yazısını reddetti; satış dışı servisine uygulanır.
        if (ev.Schema == "drabeno.hub.store-event.v1" && ev.EventType == "integration.error"
            && (ev.ReasonCode?.StartsWith("PRODUCT_AVAILABILITY_FAILED", StringComparison.Ordinal) ?? false)
            && _soldOut is not null)
        {
            // A blank BranchId in the scope is passed as null, so the sold-out service receives no
            // branch.
            var outcome = await _soldOut.ApplyPlatformFailureAsync(scope.TenantId, NullIfEmpty(scope.BranchId), code, ev, ct);
            if (outcome == PlatformFailureOutcome.ProductUnknown)
                // Ürün kasada eşlenmemiş: denetim için uyarı olarak yazılır.
                _log.LogWarning("Online inbox {Id}: {Provider} ürün aç/kapa hatası kasada eşlenmemiş ürün için ({ProductId}/{SentProductId}): {Message}", id, code, ev.ProductId, ev.SentProductId, ev.Message);
            else
                _log.LogInformation("Online inbox {Id}: {Provider} ürün aç/kapa hatası {ProductId} → {Outcome}.", id, code, ev.ProductId, outcome);
        }
        else
        {
            // Tanınmayan mağaza olaylarının işlenecek karşılığı yok; sessizce düşürmek yerine yaz.
            _log.LogInformation("Online inbox {Id}: tanınmayan Hub mağaza olayı ({Schema} / {EventType} / {Reason}) atlandı.", id, ev.Schema, ev.EventType, ev.ReasonCode);
        }

        // Also reached when the sold-out service is not registered, because that case falls into
        // the "unrecognized" log branch.
        await _repo.MarkInboxProcessedAsync(id, ct);
    }

    // Kurye firması olayları ayrıştırılıp kurye işine uygulanır; iş henüz eşlenmediyse
    // deneme hakkı bitene kadar yeniden denenir.
    private async Task ProcessCourierEventAsync(string id, OnlineInboxItem item, CancellationToken ct)
    {
        // Without a registered handler the record can never be processed, so it is dead-lettered
        // at once.
        if (_courierInbound is null)
        {
            await _repo.MarkInboxFailedAsync(id, "Kurye firması işleyicisi kayıtlı değil.", deadLetter: true, ct);
            return;
        }
        try
        {
            // An unparseable payload is permanent, so it is dead-lettered regardless of attempts
            // left.
            if (!CourierExternalInbound.TryParse(item.PayloadJson, out var ev) || ev is null)
            {
                await _repo.MarkInboxFailedAsync(id, "Kurye olayı ayrıştırılamadı.", deadLetter: true, ct);
                _log.LogError("Online inbox {Id}: kurye olayı geçersiz → DeadLetter.", id);
                return;
            }
            var outcome = await _courierInbound.ApplyAsync(item.TenantId, item.BranchId, ev, ct);
            // "İş henüz eşlenmedi" geçici bir durumdur: deneme hakkı bitene kadar yeniden denenir.
            if (outcome == ExternalApplyOutcome.UnknownJob)
            {
                // Max(1, MaxAttempts) treats a zero or negative limit as 1. For example, attempt 3
                // of 5 is retried, while attempt 5 of 5 is dead-lettered.
                await _repo.MarkInboxFailedAsync(id, $"Kurye işi henüz eşlenmedi: {ev.HubJobId}",
                    deadLetter: item.AttemptCount >= Math.Max(1L, item.MaxAttempts), ct);
                return;
            }
            await _repo.MarkInboxProcessedAsync(id, ct);
            _log.LogInformation("Online inbox {Id}: kurye olayı {Status} rev={Revision} ({Outcome}).",
                id, ev.Status, ev.Revision, outcome);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Uses the same attempt rule as the unknown-job case. The exception message is stored
            // as the failure reason.
            var dead = item.AttemptCount >= Math.Max(1L, item.MaxAttempts);
            await _repo.MarkInboxFailedAsync(id, ex.Message, dead, ct);
            _log.LogWarning(ex, "Online inbox {Id}: kurye olayı işlenemedi (deneme {Attempt}/{Max}){Dead}.",
                id, item.AttemptCount, item.MaxAttempts, dead ? " → DeadLetter" : "");
        }
    }

    /// <summary>Bir inbox girdisini işler. Kalıcı hatalar ve deneme sayısını aşan kayıtlar
    /// DeadLetter'a düşer.</summary>
    public async Task ProcessOneAsync(string id, CancellationToken ct)
    {
        // Returns before claiming, so in degraded mode the record is left untouched for a later
        // sweep.
        if (_degraded.IsDegraded) return; // kayıt bekliyor; sonraki taramada işlenir

        OnlineInboxItem? item;
        // A failed claim is only logged. The record is not marked, so a later sweep can try it
        // again.
        try { item = await _repo.ClaimInboxAsync(id, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Online inbox {Id} sahiplenilemedi.", id);
            return;
        }
        if (item is null) return; // başka işçi aldı ya da kayıt yok

        // Courier bridge entries use the fixed pseudo-provider identifier `drabeno-courier`.
        if (string.Equals(item.ProviderCode, "drabeno-courier", StringComparison.Ordinal))
        {
            // Courier entries skip the provider registry, because this code is not a registered
            // provider.
            await ProcessCourierEventAsync(id, item, ct);
            return;
        }

        // Unknown provider is a permanent input fault — dead-letter directly.
        if (!_providers.IsKnown(item.ProviderCode))
        {
            // Dead-lettered on the first attempt, since retrying cannot make the provider known.
            await _repo.MarkInboxFailedAsync(id, $"Bilinmeyen sağlayıcı: {item.ProviderCode}", deadLetter: true, ct);
            _log.LogError("Online inbox {Id}: bilinmeyen sağlayıcı {Provider} → DeadLetter.", id, item.ProviderCode);
            return;
        }
        try
        {
            // Builds the scope from the inbox record. A missing branch or terminal id becomes an
            // empty string, and the last two fields are always empty.
            var scope = new AuthenticatedScope(item.TenantId, item.BranchId ?? string.Empty,
                _config["Terminal:Id"] ?? string.Empty, string.Empty, string.Empty);
            // Mağaza olayı siparişsiz gelir: sipariş işleme değil, mağaza olayı işlenir.
            if (_providers.Resolve(item.ProviderCode) is HubCanonicalProvider && HubCanonicalProvider.TryReadStoreEvent(item.PayloadJson ?? "{}", out var storeEvent) && storeEvent is not null)
            {
                // The store-event check comes first, so a canonical-provider payload that parses
                // as a store event is never treated as an order event.
                await ProcessHubStoreEventAsync(id, scope, item.ProviderCode, storeEvent, ct);
            }
            else if (_providers.Resolve(item.ProviderCode) is IHubEventProvider hubAdapter
                && hubAdapter.TryReadEvent(item.PayloadJson ?? "{}", out var hubEvent) && hubEvent is not null
                && hubEvent.EventType != "order.created")
            {
                // Hub status event: apply it, don't import as a new order.
                await ProcessHubEventAsync(id, scope, item.ProviderCode, hubEvent, item.PayloadJson ?? "{}",
                    item.AttemptCount >= Math.Max(1L, item.MaxAttempts), ct);
            }
            else
            {
                // Hub marka kimliği ve adı siparişle birlikte içe alınır.
                var result = await _service.IngestAsync(scope, item.ProviderCode, item.PayloadJson ?? "{}",
                    "PROVIDER", ct, hubBrandId: item.HubBrandId, brandName: _gateway?.NameOf(item.HubBrandId));
                // Only Created and Duplicate count as success. A duplicate import is closed the
                // same way, so a redelivered order is not retried.
                switch (result.Outcome)
                {
                    case IngestOutcome.Created:
                    case IngestOutcome.Duplicate:
                        await _repo.MarkInboxProcessedAsync(id, ct);
                        _log.LogInformation("Online inbox {Id} işlendi: {Outcome} sipariş={OrderId} otoKabul={Auto}",
                            id, result.Outcome, result.OrderId, result.AutoAccepted);
                        break;
                    default: // kalıcı sonuç — düzeltilmediği sürece yeniden denemek faydasız
                        // The service message is preferred as the failure reason. When it is null,
                        // the outcome name is stored instead.
                        await _repo.MarkInboxFailedAsync(id, result.Message ?? result.Outcome.ToString(), deadLetter: true, ct);
                        _log.LogError("Online inbox {Id}: {Outcome} ({Message}) → DeadLetter.", id, result.Outcome, result.Message);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Unexpected faults are retried until the attempt limit, using the same Max(1,
            // MaxAttempts) rule as the courier path.
            var dead = item.AttemptCount >= Math.Max(1L, item.MaxAttempts);
            await _repo.MarkInboxFailedAsync(id, ex.Message, dead, ct);
            _log.LogWarning(ex, "Online inbox {Id} işlenemedi (deneme {Attempt}/{Max}){Dead}.",
                id, item.AttemptCount, item.MaxAttempts, dead ? " → DeadLetter" : "");
        }
    }
}
