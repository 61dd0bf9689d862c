/*
 * Takes marketplace orders from raw provider JSON through normalization, product mapping, storage
 * and optional auto-acceptance into a restaurant check, and then handles later accept, reject,
 * cancel, status and store-status changes. Each state change runs in its own serializable
 * transaction. That transaction updates the order row, queues any provider command in the outbox,
 * appends an audit entry and may emit an order event. After commit, most paths wake the outbox
 * sender, re-read the order and publish it on the in-process event bus. Provider-specific
 * behaviour comes from the registry by provider code, and acceptance itself is delegated to
 * RestaurantOrderBridge. The internal InTx methods run inside a caller's check-cancellation
 * transaction and share its connection and transaction.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Online.Providers;
using Drabeno.LocalCore.Patron;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Online pazaryeri iş akışı: ham sipariş → NormalizedOrder → eşleme → adisyon → sağlayıcıya
/// giden komutlar → restoran olayları. Adisyon tarafı
/// <see cref="RestaurantOrderBridge"/> üzerinden açılır.
/// </summary>
public sealed class OnlineMarketplaceService
{
    private readonly IDbConnectionFactory _factory;
    private readonly OnlineMarketplaceRepository _repo;
    private readonly ProviderRegistry _providers;
    private readonly RestaurantOrderBridge _bridge;
    private readonly OnlineOrderEventBus _bus;
    private readonly TimeProvider _clock;
    private readonly ILogger<OnlineMarketplaceService> _log;
    /// <summary>
    /// Optional; when null, TryAutoBridgeAsync cannot create or look up a tenant system user and
    /// skips orders that have neither a caller user nor a connection service user.
    /// </summary>
    private readonly IPatronInstallationService? _installations;
    /// <summary>
    /// Renders database-specific SQL fragments (BoolAsInt, AsLong) in the inline queries and is
    /// handed to order event emission.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Adisyon kapanınca sipariş durumu güncellemesine yazılan denetim eylemi adı
    /// (<see cref="CompleteForClosedCheckAsync"/>).
    /// </summary>
    public const string CheckClosedAuditAction = "CHECK_CLOSED";
    /// <summary>
    /// Optional; when null, DefaultPrepMinutesAsync never asks the hub and goes straight to the
    /// connection default.
    /// </summary>
    private readonly OnlineHubChannelsClient? _hubChannels;
    /// <summary>
    /// Optional; when null, ApplyMappedUnmappedStockAsync returns an empty result instead of
    /// adjusting stock.
    /// </summary>
    private readonly OnlineUnmappedStockService? _unmappedStock;

    /// <summary>Çoklu marka tenantı: gün sonu kapatması her marka için ayrı yapılır.</summary>
    private readonly OnlineGatewayOptions? _gateway;

    /// <summary>
    /// The trailing dependencies default to null so hosts without hub channels, unmapped-stock
    /// handling, installation services or brand configuration can still build the service; each
    /// feature then falls back as described on its field.
    /// </summary>
    public OnlineMarketplaceService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        OnlineMarketplaceRepository repo,
        ProviderRegistry providers,
        RestaurantOrderBridge bridge,
        OnlineOrderEventBus bus,
        TimeProvider clock,
        ILogger<OnlineMarketplaceService> log,
        IPatronInstallationService? installations = null,
        OnlineGatewayOptions? gateway = null,
        OnlineUnmappedStockService? unmappedStock = null,
        OnlineHubChannelsClient? hubChannels = null)
    {
        _factory = factory;
        _dialect = dialect;
        _repo = repo;
        _providers = providers;
        _bridge = bridge;
        _bus = bus;
        _clock = clock;
        _log = log;
        _installations = installations;
        _gateway = gateway;
        _unmappedStock = unmappedStock;
        _hubChannels = hubChannels;
    }

    /// <summary>
    /// Kabul için varsayılan hazırlık süresi (dk).
    /// </summary>
    /// <remarks>
    /// Hub kanalının etkin süresi okunabiliyorsa onu, yoksa bağlantının varsayılanını
    /// (1–240 arası), o da yoksa 20 dk döndürür.
    /// </remarks>
    public async Task<int> DefaultPrepMinutesAsync(
        OnlineConnectionRow? connection, OnlineOrderRow order, CancellationToken ct)
    {
        // The hub is consulted only when a hub client exists and the order's provider resolves to
        // the hub-canonical provider; other providers always use the connection value.
        if (_hubChannels != null
            && _providers.Resolve(order.ProviderCode) is HubCanonicalProvider)
        {
            try
            {
                // A null result from the hub means no effective value is set there, so control
                // falls through to the connection default below.
                var effective = await _hubChannels.EffectivePrepMinutesAsync(
                    order.ProviderCode, order.HubBrandId, ct);
                if (effective is int e)
                {
                    return e;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                                       || !ct.IsCancellationRequested)
            {
                // Değer okunamayınca yerel varsayılan korunur; sipariş akışı DURMAZ.
                _log.LogDebug(ex, "Hub etkin hazırlık süresi okunamadı; bağlantı varsayılanı kullanılıyor.");
            }
        }

        // Worked values: no connection or a default of 0 gives 20; a default of 45 gives 45; a
        // default of 300 is clamped to 240.
        return connection is null || connection.DefaultPrepMinutes <= 0
            ? 20
            : (int)Math.Clamp(connection.DefaultPrepMinutes, 1, 240);
    }

    /// <summary>
    /// Eşlemesi yeni tamamlanan barkodlar için stok düzeltmesini (siparişsiz) uygular.
    /// Servis yoksa sessizce sıfır sonuç döner.
    /// </summary>
    public async Task<OnlineUnmappedStockService.Result> ApplyMappedUnmappedStockAsync(
        string? tenantId, string? providerCode, string? userId, string? terminalId, CancellationToken ct)
    {
        // The zero/zero result lets callers such as RemapAndBridgeAsync call this unconditionally
        // without checking whether the service was registered.
        return _unmappedStock is null
            ? new OnlineUnmappedStockService.Result(0, 0)
            : await _unmappedStock.ApplyAsync(tenantId, providerCode, userId, terminalId, ct);
    }

    /// <summary>Sağlayıcıdan gelen ham JSON'u içeri alır; eşleme + adisyon + bildirimler.</summary>
    public async Task<IngestResult> IngestAsync(
        AuthenticatedScope scope, string providerCode, string rawJson,
        string source, CancellationToken ct,
        string? hubBrandId = null, string? brandName = null)
    {
        // Holds the post-bridge re-read of a new order, used only to publish the created event
        // with its current status.
        OnlineOrderRow? created = null;
        var provider = _providers.Resolve(providerCode);
        // An unknown provider code is rejected before any database access, so nothing is stored or
        // audited for it.
        if (provider is null)
        {
            return new IngestResult(IngestOutcome.UnknownProvider, null, false, null,
                $"Bilinmeyen sağlayıcı: {providerCode}");
        }
        NormalizedOnlineOrder normalized;
        // Any exception thrown by the provider's normalizer becomes an Invalid result carrying the
        // exception message; no row or event is written.
        try
        {
            var raw = new RawProviderOrder(providerCode, rawJson);
            normalized = provider.Normalize(raw);
        }
        catch (Exception ex)
        {
            return new IngestResult(IngestOutcome.Invalid, null, false, null, ex.Message);
        }

        // Both an order id and at least one item are required; for example, an order with an id
        // but an empty item list is Invalid and is not stored.
        if (string.IsNullOrWhiteSpace(normalized.ProviderOrderId) || normalized.Items.Count == 0)
        {
            return new IngestResult(IngestOutcome.Invalid, null, false, null,
                "Sipariş kimliği/kalemi eksik.");
        }

        // One timestamp is shared by every row this ingest writes, so the event, audit and
        // discount entries line up exactly.
        var now = _clock.GetUtcNow();
        // Read outside the transaction. It may be null, and then the order is stored with no
        // connection id and cannot be auto-accepted unless its status is already an accepted
        // stage.
        var connection = await _repo.GetConnectionAsync(scope.TenantId, scope.BranchId, providerCode, ct);
        var connectionId = connection?.Id;

        string orderId;
        bool wasNew;

        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation keeps mapping resolution, the insert, the inbound event, the
        // audit and the discounts atomic; any failure rolls all of them back and rethrows to the
        // caller.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Only items with a provider item id are mapped, and duplicates are collapsed with
            // ordinal comparison. For example, items "A", "A", "a" and one with no id give the
            // lookup list ["A", "a"].
            var skus = normalized.Items
                .Where(i => !string.IsNullOrEmpty(i.ProviderItemId))
                .Select(i => i.ProviderItemId!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            var map = await _repo.ResolveProductMapAsync(conn, tx, scope.TenantId, providerCode, skus, ct);

            // isNew is false when this provider order was already stored, and the outcome then
            // becomes Duplicate instead of Created.
            var (id, isNew) = await _repo.InsertOrderAsync(
                conn, tx, scope.TenantId, scope.BranchId, connectionId, normalized, map, now, ct,
                hubBrandId, brandName);
            orderId = id;
            wasNew = isNew;

            // The inbound event is appended on every delivery, including duplicates, keyed as
            // providerCode:providerOrderId, and the body is passed through Redact first.
            await _repo.AppendEventAsync(
                conn, tx, scope.TenantId, scope.BranchId, providerCode, normalized.ProviderOrderId,
                "order.received", $"{providerCode}:{normalized.ProviderOrderId}", "INBOUND",
                Redact(rawJson), now, ct);

            // The RECEIVED audit and the platform discount records are written only on first
            // receipt, so a re-delivered payload cannot record its discounts twice.
            if (wasNew)
            {
                await _repo.AppendAuditAsync(
                    conn, tx, scope.TenantId, scope.BranchId, orderId, providerCode,
                    "RECEIVED", null, normalized.ProviderOrderId, source,
                    scope.UserId, scope.TerminalId, now, ct);

                // Platform indirim kayıtları RECEIVED ile aynı transaction'da.
                await OnlinePlatformTotals.RecordDiscountsAsync(
                    conn, tx, _repo, scope, orderId, providerCode, normalized.Discounts,
                    source, now, ct);
            }

            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }

        // Re-read after commit; if the order cannot be read, no bridge attempt, prep update or
        // created event follows, but the outcome is still returned.
        var order = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
        var outcome = wasNew ? IngestOutcome.Created : IngestOutcome.Duplicate;

        // Otomatik kabul + adisyona çevirme; sipariş okunamadıysa adisyon açılmaz.
        BridgeAcceptResult? accept = order is null
            ? null
            : await TryAutoBridgeAsync(scope, connection, order, wasNew, now, ct, normalized.PreparationMinutes);

        // Hub'ın bildirdiği hazırlık süresi siparişe yazılır.
        if (order is not null && normalized.PreparationMinutes is { } hubPrep)
        {
            // Runs for duplicates too, so a re-delivery carrying a new hub preparation time still
            // updates the stored order after the bridge attempt.
            await _repo.ApplyHubPrepMinutesAsync(scope.TenantId, providerCode,
                normalized.ProviderOrderId, hubPrep, ct);
        }

        // The created event is published only for new orders, and from a fresh read, so listeners
        // see the status after any auto-accept instead of RECEIVED.
        if (wasNew)
        {
            // Otomatik kabul/adisyon sonrası GÜNCEL durumla yayınla.
            created = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
            if (created is not null)
            {
                _bus.Publish(EventFor("online.order.created", created));
            }
        }

        // The result reports a check, with its id, only when the bridge accepted now or reported
        // the order as already accepted; every other bridge status, or no attempt, reports no
        // check.
        return accept?.Status is BridgeStatus.Accepted or BridgeStatus.Idempotent
            ? new IngestResult(outcome, orderId, true, accept!.CheckId, null)
            : new IngestResult(outcome, orderId, false, null, null);
    }

    /// <summary>
    /// Siparişi (ilk gelişte veya sonradan) otomatik kabul edip adisyona çevirmeyi dener.
    /// </summary>
    /// <remarks>
    /// Adisyonu olan sipariş atlanır. Hub'da kabul edilmiş siparişler ya da otomatik kabulü
    /// açık bağlantıda RECEIVED/AWAITING_ACCEPTANCE durumundakiler işlenir.
    /// <paramref name="writeSkipAudit"/> doğruysa atlama denetime yazılır.
    /// </remarks>
    private async Task<BridgeAcceptResult?> TryAutoBridgeAsync(
        AuthenticatedScope scope, OnlineConnectionRow? connection, OnlineOrderRow order,
        bool writeSkipAudit, DateTimeOffset now, CancellationToken ct,
        int? hubPrepMinutes = null)
    {
        // An order that already has a check is never bridged again, and no skip audit is written
        // for it.
        if (order.CheckId is not null)
        {
            return null;
        }
        // Two independent gates. An order already in an accepted stage (accepted on the hub) is
        // bridged even without a connection. Otherwise an enabled connection with auto-accept on
        // is required, and the status must be RECEIVED or AWAITING_ACCEPTANCE.
        var bridgeStage = OnlineOrderStateMachine.IsAcceptedStage(order.NormalizedStatus);
        var autoAcceptable = connection is { IsEnabled: true, AutoAccept: true }
            && order.NormalizedStatus is "RECEIVED" or "AWAITING_ACCEPTANCE";
        if (!bridgeStage && !autoAcceptable)
        {
            return null;
        }

        // Çağıranın kullanıcısı yoksa bağlantının servis kullanıcısı kullanılır; terminal korunur.
        AuthenticatedScope bridgeScope = string.IsNullOrEmpty(scope.UserId)
            && !string.IsNullOrEmpty(connection?.ServiceUserId)
                ? scope with { UserId = connection!.ServiceUserId! }
                : scope;

        // Servis kullanıcısı da yoksa tenant'ın sistem kullanıcısı bulunur ya da oluşturulur.
        if (string.IsNullOrEmpty(bridgeScope.UserId) && _installations is not null)
        {
            // An existing system user is looked up first, and the installation service is asked to
            // get or create one only when none is found.
            var systemUserId = await CommandScopeResolver.FindSystemUserIdAsync(_factory, scope.TenantId, ct)
                ?? await _installations.GetOrCreateSystemUserIdAsync(scope.TenantId, ct);
            bridgeScope = bridgeScope with { UserId = systemUserId };
        }

        // Both ids are required to open a check. The terminal has no fallback, so an empty
        // terminal always ends here even when a user was found.
        if (string.IsNullOrEmpty(bridgeScope.UserId) || string.IsNullOrEmpty(bridgeScope.TerminalId))
        {
            if (writeSkipAudit)
            {
                // A separate connection without a transaction is used because no transaction is
                // open at this point. The skip is audited under the AUTO_RULE source only when the
                // caller asked for it.
                using var c2 = _factory.Create();
                c2.Open();
                await _repo.AppendAuditAsync(
                    c2, null, scope.TenantId, scope.BranchId, order.Id, order.ProviderCode,
                    "AUTO_ACCEPT_SKIPPED", null, "kullanıcı/terminal yok", "AUTO_RULE", null, null,
                    now, ct);
            }
            _log.LogError(
                "Online sipariş {OrderId} adisyona çevrilemedi: kullanıcı/terminal kimliği yok " +
                "(Terminal:Id yapılandırmasını kontrol edin).", order.Id);
            return null;
        }

        // A preparation time reported by the hub takes precedence over the hub-channel or
        // connection default.
        var prepMinutes = hubPrepMinutes ?? await DefaultPrepMinutesAsync(connection, order, ct);

        // Goes through the public AcceptAsync, so a successful bridge also wakes the outbox,
        // stores the prep minutes and publishes an updated event.
        var accept = await AcceptAsync(bridgeScope, order.Id, prepMinutes, source: "AUTO_RULE", ct);

        // Only hub-accepted orders log a warning on failure; a failed auto-accept of a RECEIVED
        // order is just returned to the caller.
        if (bridgeStage && accept.Status is not (BridgeStatus.Accepted or BridgeStatus.Idempotent))
        {
            _log.LogWarning(
                "Hub'da kabul edilmiş online sipariş {OrderId} adisyona çevrilemedi: {Status} {Message}",
                order.Id, accept.Status, accept.Message);
        }
        return accept;
    }

    /// <summary>
    /// Yeniden eşleme: artık tüm kalemleri eşli olan siparişlerin eşlenmemiş işareti
    /// temizlenir ve bu siparişler otomatik kabul/adisyon kurallarından geçirilir.
    /// </summary>
    public async Task<(int Cleared, int Bridged)> RemapAndBridgeAsync(
        AuthenticatedScope scope, string providerCode, CancellationToken ct)
    {
        // Returns the ids of orders whose unmapped flag was cleared; those ids drive the bridge
        // loop below.
        var cleared = await _repo.RemapUnmappedOrdersAsync(scope.TenantId, providerCode, ct);
        // Eşlemesi tamamlanan barkodların stok düzeltmesi (sipariş beklemeden).
        await ApplyMappedUnmappedStockAsync(scope.TenantId, providerCode,
            NullIfEmpty(scope.UserId), NullIfEmpty(scope.TerminalId), ct);
        if (cleared.Count == 0)
        {
            return (0, 0);
        }

        // Fetched once, for the caller's branch, and reused for every cleared order.
        var connection = await _repo.GetConnectionAsync(scope.TenantId, scope.BranchId, providerCode, ct);
        var bridged = 0;
        foreach (var id in cleared)
        {
            var order = await _repo.GetOrderAsync(scope.TenantId, id, ct);
            if (order is null)
            {
                continue;
            }
            // Skips are audited here, and each order gets its own timestamp because bridging can
            // take time between iterations.
            var accept = await TryAutoBridgeAsync(scope, connection, order, writeSkipAudit: true, _clock.GetUtcNow(), ct);
            if (accept?.Status is BridgeStatus.Accepted or BridgeStatus.Idempotent)
            {
                bridged++;
            }
            // An updated event is published for every cleared order, bridged or not, because its
            // unmapped flag changed either way.
            var updated = await _repo.GetOrderAsync(scope.TenantId, id, ct);
            if (updated is not null)
            {
                _bus.Publish(EventFor("online.order.updated", updated));
            }
        }
        // For example, three cleared orders of which two were accepted give (3, 2).
        return (cleared.Count, bridged);
    }

    /// <summary>
    /// Kabul edilmiş ama adisyonu olmayan siparişleri periyodik olarak adisyona çevirir.
    /// </summary>
    /// <param name="terminalId">Adisyonların açılacağı restoran terminali.</param>
    /// <param name="maxAge">Bu süreden eski siparişler adisyona çevrilmez.</param>
    public async Task<int> BridgeWaitingAcceptedAsync(string terminalId, TimeSpan maxAge, CancellationToken ct)
    {
        var bridged = 0;
        // Cutoff for stale orders. For example, with maxAge of 2 hours at 12:00 UTC, orders
        // received before 10:00 UTC are left alone.
        var since = _clock.GetUtcNow() - maxAge;
        var stuck = await _repo.ListAcceptedWithoutCheckAsync(ct);
        foreach (var o in stuck)
        {
            // Orders whose ReceivedAt does not parse are skipped. A timestamp without an offset is
            // read as UTC.
            if (!DateTimeOffset.TryParse(o.ReceivedAt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var rx) || rx < since)
            {
                continue;
            }

            // A scope is rebuilt per order from the order's own tenant and branch with the
            // supplied terminal. The empty values leave no caller user, so TryAutoBridgeAsync
            // falls back to the service or system user.
            var scope = new AuthenticatedScope(o.TenantId, o.BranchId, terminalId, string.Empty, string.Empty);
            var order = await _repo.GetOrderAsync(o.TenantId, o.Id, ct);
            if (order is null)
            {
                continue;
            }
            // The connection is looked up per order, because the stuck list can span tenants,
            // branches and providers.
            var connection = await _repo.GetConnectionAsync(o.TenantId, o.BranchId, order.ProviderCode, ct);
            var accept = await TryAutoBridgeAsync(scope, connection, order, writeSkipAudit: false, _clock.GetUtcNow(), ct);
            // Only a fresh Accepted counts and publishes here. An Idempotent result is neither
            // counted nor re-published by this loop.
            if (accept?.Status == BridgeStatus.Accepted)
            {
                bridged++;
                var updated = await _repo.GetOrderAsync(o.TenantId, o.Id, ct);
                if (updated is not null)
                {
                    _bus.Publish(EventFor("online.order.updated", updated));
                }
            }
        }
        return bridged;
    }

    /// <summary>
    /// Hub'ın otomatik kabul bildirimi: sipariş kabul aşamasındaysa adisyona çevirmeyi dener.
    /// Adisyonu zaten olan sipariş için tekrar adisyon açılmaz.
    /// </summary>
    public async Task<BridgeAcceptResult?> BridgeIfHubAcceptedAsync(
        AuthenticatedScope scope, string providerCode, string providerOrderId, CancellationToken ct,
        int? hubPrepMinutes = null)
    {
        var order = await _repo.GetOrderByProviderAsync(scope.TenantId, providerCode, providerOrderId, ct);
        // An unknown order, or one not in an accepted stage, returns null before the connection is
        // looked up.
        if (order is null || !OnlineOrderStateMachine.IsAcceptedStage(order.NormalizedStatus))
        {
            return null;
        }
        var connection = await _repo.GetConnectionAsync(scope.TenantId, scope.BranchId, providerCode, ct);
        // Skips are audited, and the hub's preparation time, when given, overrides the default.
        return await TryAutoBridgeAsync(scope, connection, order, writeSkipAudit: true, _clock.GetUtcNow(), ct, hubPrepMinutes);
    }

    /// <summary>Sipariş ekranından AYNI çekirdeğe giden kabul yolu.</summary>
    public async Task<BridgeAcceptResult> AcceptAsync(
        AuthenticatedScope scope, string orderId, int prepMinutes, string source, CancellationToken ct)
    {
        var order = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
        if (order is null)
        {
            // NotFound carries no check id and zero in the numeric slot, matching the bridge
            // result shape.
            return new BridgeAcceptResult(BridgeStatus.NotFound, null, 0, null);
        }

        var provider = _providers.Resolve(order.ProviderCode);
        if (provider is null)
        {
            // An order whose provider is no longer registered cannot be accepted, because the
            // bridge needs the provider to build its outbound command.
            return new BridgeAcceptResult(BridgeStatus.Conflict, null, 0,
                $"Sağlayıcı desteklenmiyor: {order.ProviderCode}");
        }

        // The bridge runs its own transaction; everything after this line happens after that work
        // is done.
        var result = await _bridge.AcceptAsync(scope, orderId, provider, prepMinutes, source, ct);

        // Only a fresh acceptance wakes the outbox and records the prep minutes. An Idempotent
        // repeat leaves the originally stored minutes unchanged.
        if (result.Status == BridgeStatus.Accepted)
        {
            // Commit sonrası: bekleyen outbox kayıtları için gönderici uyandırılır.
            _repo.WakeOutbox();
            // Kabulde kullanılan hazırlık süresi siparişe yazılır.
            await _repo.SetOrderPrepMinutesAsync(scope.TenantId, orderId, prepMinutes, ct);
        }

        // Both Accepted and Idempotent publish, so a screen that retried an accept still receives
        // the current order.
        if (result.Status is BridgeStatus.Accepted or BridgeStatus.Idempotent)
        {
            var updated = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
            if (updated is not null)
            {
                _bus.Publish(EventFor("online.order.updated", updated));
            }
        }
        return result;
    }

    /// <summary>Sipariş ekranından AYNI çekirdeğe giden red yolu.</summary>
    public async Task<bool> RejectAsync(
        AuthenticatedScope scope, string orderId, string? reasonCode, string source, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var order = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
        if (order is null)
        {
            return false;
        }
        // Son durumdaki (kapanmış) sipariş reddedilemez.
        if (OnlineOrderStatus.Terminal.Contains(order.NormalizedStatus))
        {
            return false;
        }

        // The provider may be unresolved; the reject is then recorded locally with no outbound
        // command.
        var provider = _providers.Resolve(order.ProviderCode);
        var reason = OnlineCancelReason.Normalize(reasonCode);

        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await _repo.UpdateStatusAsync(conn, tx, scope.TenantId, orderId, "REJECTED", now, ct);
            // Red nedeni normalize edilmiş olarak saklanır.
            await _repo.SetRejectReasonAsync(conn, tx, scope.TenantId, orderId, reason, now, ct);
            // The outbox key is fixed per order as OMO-REJ-{orderId}, so an order has a single
            // reject command key.
            if (provider is not null)
            {
                var cmd = provider.BuildReject(order, reason);
                await _repo.EnqueueOutboxAsync(
                    conn, tx, scope.TenantId, scope.BranchId, orderId, order.ProviderCode,
                    cmd.Command, cmd.PayloadJson, $"OMO-REJ-{orderId}", now, ct, hubBrandId: order.HubBrandId);
            }
            // The audit keeps the status before the reject as its from-value and the normalized
            // reason as its to-value.
            await _repo.AppendAuditAsync(
                conn, tx, scope.TenantId, scope.BranchId, orderId, order.ProviderCode,
                "REJECT", order.NormalizedStatus, reason, source,
                scope.UserId, scope.TerminalId, now, ct);
            // Durum yazıldı → sipariş olayı üretilir.
            await OnlineOrderEvents.EmitForOrderAsync(conn, tx, _dialect, scope.TenantId, Terminal(scope), orderId, now, ct);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }

        // Runs after commit: it wakes the outbox so the queued reject goes out and publishes the
        // updated order.
        await PublishUpdatedAsync(scope.TenantId, orderId, ct);
        return true;
    }

    /// <summary>Sipariş ekranından iptal.</summary>
    public async Task<CancelOutcome> CancelAsync(
        AuthenticatedScope scope, string orderId, string? reasonCode, string source, CancellationToken ct)
    {
        var order = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
        if (order is null)
        {
            return CancelOutcome.NotFound;
        }
        // Durum geçiş matrisi iptale izin vermiyorsa reddedilir.
        if (!OnlineOrderStateMachine.CanTransition(order.NormalizedStatus, "CANCELLED"))
        {
            return CancelOutcome.NotAllowed;
        }
        // Satışı kesinleşmiş sipariş iptal edilemez.
        if (order.SaleId is not null)
        {
            return CancelOutcome.NotAllowed;
        }

        // Adisyon hâlâ açıksa sipariş doğrudan iptal edilmez; iptal adisyon üzerinden yapılmalıdır.
        IDbConnection preCheckConn;
        // A linked check that is still Open sends the caller to cancel the check instead, because
        // the check cancellation calls CancelForCheckInTxAsync in its own transaction. A closed
        // check, or a missing check row (null lifecycle), lets the order cancel proceed here.
        if (order.CheckId is not null)
        {
            preCheckConn = _factory.Create();
            try
            {
                preCheckConn.Open();
                var lifecycle = await preCheckConn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT lifecycle_status FROM restaurant_checks WHERE id=@Id",
                    new { Id = order.CheckId }, flags: CommandFlags.Buffered, cancellationToken: ct));
                if (string.Equals(lifecycle, "Open", StringComparison.Ordinal))
                {
                    return CancelOutcome.CancelCheckInstead;
                }
            }
            finally
            {
                preCheckConn?.Dispose();
            }
        }

        var now = _clock.GetUtcNow();
        // A fresh connection is opened for the write, because the pre-check connection was already
        // disposed.
        preCheckConn = _factory.Create();
        try
        {
            preCheckConn.Open();
            using var tx = preCheckConn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Rolls back and rethrows on any failure, so the status, reason, outbox command,
                // audit and event are written together or not at all.
                await CancelInTxAsync(preCheckConn, tx, scope, order, reasonCode, source, now, ct);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
        finally
        {
            preCheckConn?.Dispose();
        }

        await PublishUpdatedAsync(scope.TenantId, orderId, ct);
        return CancelOutcome.Cancelled;
    }

    /// <summary>
    /// Adisyon iptali sırasında, adisyonu iptal eden AYNI transaction içinden çağrılır:
    /// adisyona bağlı en yeni sipariş iptal edilebilir durumdaysa iptal çekirdeği uygulanır.
    /// İptal edilen siparişin id'sini, yoksa null döndürür.
    /// </summary>
    internal async Task<string?> CancelForCheckInTxAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string checkId,
        string? reasonCode, string source, DateTimeOffset now, CancellationToken ct)
    {
        // Picks the newest order linked to the check. Only id, provider code, provider order id,
        // status and hub brand are loaded, so the cancel core and the provider's BuildCancel see
        // other properties at their defaults.
        var order = (await conn.QueryAsync<OnlineOrderRow>(new CommandDefinition(
            "SELECT id AS \"Id\", provider_code AS \"ProviderCode\", provider_order_id AS \"ProviderOrderId\",\r\n       normalized_status AS \"NormalizedStatus\", hub_brand_id AS \"HubBrandId\"\r\n  FROM online_marketplace_orders WHERE tenant_id=@TenantId AND check_id=@CheckId\r\n ORDER BY created_at DESC",
            new { TenantId = scope.TenantId, CheckId = checkId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .FirstOrDefault();
        // No linked order, or one that cannot move to CANCELLED, returns null. The caller's check
        // cancellation then goes on without touching any online order.
        if (order is null || !OnlineOrderStateMachine.CanTransition(
                order.NormalizedStatus, "CANCELLED"))
        {
            return null;
        }
        await CancelInTxAsync(conn, tx, scope, order, reasonCode, source, now, ct);
        return order.Id;
    }


    /// <summary>
    /// Adisyon iptalinde platform ön ödemesi kontrolü: adisyona bağlı sipariş satışlaşmamışsa
    /// ve adisyonun tüm iptal edilmemiş ödemeleri bu siparişin platform ön ödemesiyse
    /// (Posted, Payment, dışarıda tahsil edilmiş, bridge'in istek kimliğiyle) ödeme id'lerini
    /// döndürür; aksi halde null.
    /// </summary>
    internal async Task<IReadOnlyList<string>?> PlatformPrepaidOnlyPaymentsInTxAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string checkId,
        string? checkSaleId, CancellationToken ct)
    {
        // A check with a sale id is already settled as a sale, so its payments are never treated
        // as platform prepayments.
        if (checkSaleId is not null)
        {
            return null; // kesinleşmiş satış
        }

        // Only the newest order linked to the check is considered. A missing order or one with a
        // sale id stops the check.
        var prepOrders = (await conn.QueryAsync<PrepaidOrderRow>(new CommandDefinition(
            "SELECT id AS \"Id\", sale_id AS \"SaleId\" FROM online_marketplace_orders\r\n WHERE tenant_id=@TenantId AND check_id=@CheckId ORDER BY created_at DESC",
            new { TenantId = scope.TenantId, CheckId = checkId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .FirstOrDefault();
        if (prepOrders is null || prepOrders.SaleId is not null)
        {
            return null; // bağlı sipariş yok / satışlaşmış sipariş
        }

        var payments = (await conn.QueryAsync<PrepaidPaymentRow>(new CommandDefinition(
            "SELECT id AS \"Id\", status AS \"Status\", payment_kind AS \"Kind\",\r\n       " + _dialect.BoolAsInt("externally_collected") + " AS \"ExternallyCollected\", client_request_id AS \"ClientRequestId\"\r\n  FROM restaurant_check_payments WHERE check_id=@CheckId AND status<>'Cancelled'",
            new { CheckId = checkId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        // Yalnız BU siparişin platform ödemeleri: istek kimliği "OMO-PAY-{orderId}".
        var prepaidCrid = PrepaidPaymentRequestId(prepOrders.Id);
        // Every non-cancelled payment must be a Posted, externally collected Payment carrying this
        // order's prepaid request id. For example, one prepaid payment plus one cash payment
        // returns null, as does a check with no payments.
        if (payments.Count == 0
            || !payments.All(p => p.Status == "Posted" && p.Kind == "Payment"
                && p.ExternallyCollected == 1 && string.Equals(p.ClientRequestId, prepaidCrid, StringComparison.Ordinal)))
        {
            return null;
        }

        // The returned ids are the input for VoidPlatformPrepaidInTxAsync in the same transaction.
        return payments.Select(p => p.Id).ToList();
    }

    /// <summary>
    /// Platform ön ödemesinin iptali: ödeme satırları iptal edilir ve bağlı online siparişe
    /// denetim kaydı yazılır.
    /// </summary>
    internal async Task VoidPlatformPrepaidInTxAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string checkId,
        IReadOnlyList<string> paymentIds, string? reason, DateTimeOffset now, CancellationToken ct)
    {
        // An empty list is a no-op, so no order audit is written either.
        if (paymentIds.Count == 0)
        {
            return;
        }
        // Only rows still Posted are cancelled, so an id cancelled in the meantime is left
        // untouched. row_version is bumped for callers that use it for concurrency checks.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_check_payments\r\n   SET status='Cancelled', cancelled_at=@Now, cancelled_by_user_id=@UserId, cancellation_reason=@Reason,\r\n       row_version=row_version+1\r\n WHERE id IN @Ids AND status='Posted'",
            new
            {
                Ids = paymentIds.ToArray(),
                Now = now,
                UserId = NullIfEmpty(scope.UserId),
                Reason = "Online sipariş iptali (platform ön ödemesi): " + (reason ?? string.Empty),
            }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // The audit is attached to the newest order on the check; if none exists, the payments are
        // still cancelled but no audit is written.
        var order = (await conn.QueryAsync<OnlineOrderRow>(new CommandDefinition(
            "SELECT id AS \"Id\", provider_code AS \"ProviderCode\" FROM online_marketplace_orders\r\n WHERE tenant_id=@TenantId AND check_id=@CheckId ORDER BY created_at DESC",
            new { TenantId = scope.TenantId, CheckId = checkId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .FirstOrDefault();
        if (order is not null)
        {
            // The audit detail lists the cancelled payment ids joined with commas, for example
            // "p1,p2".
            await _repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, order.Id,
                order.ProviderCode, "PREPAID_PAYMENT_VOIDED", null,
                string.Join(",", paymentIds), "USER", NullIfEmpty(scope.UserId),
                Terminal(scope), now, ct);
        }
    }

    /// <summary>
    /// Platform ön ödemesinin deterministik istek kimliği; ödemeyi yazan bridge ile iptal
    /// tarafı aynı üreticiyi kullanır.
    /// </summary>
    internal static string PrepaidPaymentRequestId(string onlineOrderId)
    {
        // For example, order id "01ABC" gives "OMO-PAY-01ABC";
        // PlatformPrepaidOnlyPaymentsInTxAsync compares against this value ordinally.
        return "OMO-PAY-" + onlineOrderId;
    }

    /// <summary>Ortak iptal çekirdeği (durum + neden + sağlayıcı komutu + denetim + olay).</summary>
    private async Task CancelInTxAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        OnlineOrderRow order, string? reasonCode, string source, DateTimeOffset now, CancellationToken ct)
    {
        // Shared by the screen cancel and the check-cancel paths; it neither commits nor
        // publishes, which is left to whoever owns the transaction.
        var provider = _providers.Resolve(order.ProviderCode);
        var reason = OnlineCancelReason.Normalize(reasonCode);
        await _repo.UpdateStatusAsync(conn, tx, scope.TenantId, order.Id, "CANCELLED", now, ct);
        // The cancel reason is stored through the same reject-reason setter that RejectAsync uses.
        await _repo.SetRejectReasonAsync(conn, tx, scope.TenantId, order.Id, reason, now, ct);
        if (provider is not null)
        {
            var cmd = provider.BuildCancel(order, reason);
            // The outbox key is fixed per order as OMO-CXL-{orderId}, and the order's hub brand is
            // passed along for multi-brand routing.
            await _repo.EnqueueOutboxAsync(
                conn, tx, scope.TenantId, scope.BranchId, order.Id, order.ProviderCode,
                cmd.Command, cmd.PayloadJson, $"OMO-CXL-{order.Id}", now, ct,
                hubBrandId: order.HubBrandId);
        }
        // The from-status in the audit is the status loaded before the update, because the
        // in-memory order row is not refreshed.
        await _repo.AppendAuditAsync(
            conn, tx, scope.TenantId, scope.BranchId, order.Id, order.ProviderCode,
            "CANCEL", order.NormalizedStatus, reason, source,
            scope.UserId, scope.TerminalId, now, ct);
        // Durum yazıldı → sipariş olayı üretilir.
        if (OnlineOrderEvents.MayEmitOn("CANCELLED"))
        {
            await OnlineOrderEvents.EmitForOrderAsync(conn, tx, _dialect, scope.TenantId, Terminal(scope), order.Id, now, ct);
        }
    }

    /// <summary>Platforma iletilemeyen red/iptal: siparişe neden + denetim kaydı yazılır ve
    /// kasiyer uyarılır. Sipariş REJECTED/CANCELLED değilse hiçbir şey yazılmaz ve false döner.</summary>
    public async Task<bool> MarkPlatformNotNotifiedAsync(
        string tenantId, string branchId, string orderId, string providerCode, string? code, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // A blank code is recorded as "?"; otherwise it is trimmed, so " 503 " is stored as
        // PLATFORM_NOT_NOTIFIED:503.
        var detail = string.IsNullOrWhiteSpace(code) ? "?" : code.Trim();
        using (var conn = _factory.Create())
        {
            conn.Open();
            // The status is read inside the transaction, and when it is neither REJECTED nor
            // CANCELLED the empty transaction is committed and false is returned.
            using var tx = conn.BeginTransaction();
            var nowState = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT normalized_status FROM online_marketplace_orders WHERE tenant_id=@TenantId AND id=@Id",
                new { TenantId = tenantId, Id = orderId }, tx,
                flags: CommandFlags.Buffered, cancellationToken: ct));
            if (nowState is not ("REJECTED" or "CANCELLED"))
            {
                tx.Commit();
                return false;
            }
            // Overwrites the earlier normalized reason with the platform-not-notified marker, so
            // the cashier screen sees why the cancel did not reach the platform.
            await _repo.SetRejectReasonAsync(conn, tx, tenantId, orderId, $"PLATFORM_NOT_NOTIFIED:{detail}", now, ct);
            await _repo.AppendAuditAsync(
                conn, tx, tenantId, branchId, orderId, providerCode,
                "PLATFORM_NOT_NOTIFIED", null, detail, "PROVIDER",
                null, null, now, ct);
            tx.Commit();
        }
        // The log and the publish happen only after commit, so an exception during the writes
        // produces neither.
        _log.LogWarning(
            "Online sipariş {OrderId}: red/iptal platforma iletilemedi ({Code}); kasiyer uyarıldı.",
            orderId, detail);
        await PublishUpdatedAsync(tenantId, orderId, ct);
        return true;
    }

    /// <summary>
    /// Used after commits that may have queued outbox rows. It always wakes the sender, and
    /// publishes only if the order can still be read.
    /// </summary>
    public async Task PublishUpdatedAsync(string tenantId, string orderId, CancellationToken ct)
    {
        // Commit sonrası: bekleyen outbox kaydı gecikmesin diye gönderici uyandırılır.
        _repo.WakeOutbox();
        var order = await _repo.GetOrderAsync(tenantId, orderId, ct);
        if (order is not null)
        {
            _bus.Publish(EventFor("online.order.updated", order));
        }
    }

    /// <summary>
    /// Sipariş durumunu değiştirir; bağlı adisyonun fulfillment durumunu günceller ve
    /// READY/READY_FOR_PICKUP/PICKED_UP/DELIVERED geçişlerini sağlayıcıya kuyruklar.
    /// </summary>
    public async Task<bool> UpdateStatusAsync(
        AuthenticatedScope scope, string orderId, string targetStatus,
        string source, CancellationToken ct, string auditAction = "STATUS")
    {
        // Shared by screen status changes and CompleteForClosedCheckAsync; auditAction lets the
        // latter tag its audit entries.
        var now = _clock.GetUtcNow();
        var order = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
        if (order is null)
        {
            return false;
        }
        // Geçiş matrisi izin vermiyorsa değişiklik yapılmaz.
        if (!OnlineOrderStateMachine.CanTransition(order.NormalizedStatus, targetStatus))
        {
            return false;
        }

        var provider = _providers.Resolve(order.ProviderCode);
        // A null mapping means the target status has no check-side fulfillment, and the linked
        // check is then left unchanged.
        var fulfillment = OnlineOrderStateMachine.ToFulfillmentStatus(targetStatus);

        using (var conn = _factory.Create())
        {
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                await _repo.UpdateStatusAsync(conn, tx, scope.TenantId, orderId, targetStatus, now, ct);

                // Bağlı adisyonun fulfillment durumu.
                if (fulfillment is not null && order.CheckId is not null)
                {
                    // The check update is scoped by tenant as well as id and bumps row_version
                    // alongside the new fulfillment status.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE restaurant_checks SET fulfillment_status=@F, row_version=row_version+1 WHERE id=@Id AND tenant_id=@T",
                        new { F = fulfillment, Id = order.CheckId, T = scope.TenantId }, tx,
                        flags: CommandFlags.Buffered, cancellationToken: ct));
                }

                // Only READY, READY_FOR_PICKUP, PICKED_UP and DELIVERED are sent to the provider.
                // Other transitions change local state only, and so does any transition when the
                // provider is unresolved.
                var hasProvider = provider is not null;
                if (hasProvider)
                {
                    var st = targetStatus;
                    hasProvider = st == "READY" || st == "READY_FOR_PICKUP" || st == "PICKED_UP" || st == "DELIVERED";
                }

                if (hasProvider)
                {
                    var cmd = provider!.BuildStatusUpdate(order, targetStatus);
                    await _repo.EnqueueOutboxAsync(
                        conn, tx, scope.TenantId, scope.BranchId, orderId, order.ProviderCode,
                        cmd.Command, cmd.PayloadJson,
                        $"OMO-ST-{orderId}-{targetStatus}", now, ct,
                        hubBrandId: order.HubBrandId);
                }

                await _repo.AppendAuditAsync(
                    conn, tx, scope.TenantId, scope.BranchId, orderId, order.ProviderCode,
                    auditAction, order.NormalizedStatus, targetStatus, source,
                    scope.UserId, scope.TerminalId, now, ct);

                // Durum yazıldı → sipariş olayı üretilir.
                if (OnlineOrderEvents.MayEmitOn(targetStatus))
                {
                    await OnlineOrderEvents.EmitForOrderAsync(conn, tx, _dialect, scope.TenantId, Terminal(scope), orderId, now, ct);
                }
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        // Commit sonrası: uyandır + olay yayınla.
        _repo.WakeOutbox();
        var updated = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
        if (updated is not null)
        {
            _bus.Publish(EventFor("online.order.updated", updated));
        }
        return true;
    }

    /// <summary>
    /// Bağlı adisyon kapanınca online sipariş DELIVERED durumuna çekilir. Adisyon kapalı
    /// değilse, geçiş izinli değilse ya da restoran kuryesinin teslimatı henüz
    /// tamamlanmamışsa dokunulmaz. Hata durumunda false döner; tarama yeniden dener.
    /// </summary>
    public async Task<bool> CompleteForClosedCheckAsync(
        AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        // Any failure other than the caller's own cancellation is logged and turned into false, so
        // a periodic scan can retry the same check later.
        try
        {
            ClosedCheckOrderRow? row;
            using (var conn = _factory.Create())
            {
                conn.Open();
                // Joins the newest linked order to its check. Courier settings are left-joined by
                // branch, so CourierTracking is null when the branch has no settings row, and
                // CourierDelivered counts the delivered dispatches for this check.
                row = (await conn.QueryAsync<ClosedCheckOrderRow>(new CommandDefinition(
                    $@"SELECT o.id AS ""OrderId"", o.normalized_status AS ""Status"", o.order_type AS ""OrderType"", o.delivery_owner AS ""DeliveryOwner"",
       c.lifecycle_status AS ""Lifecycle"", {_dialect.BoolAsInt("c.settled_at_order")} AS ""SettledAtOrder"",
       c.fulfillment_status AS ""Fulfillment"",
       {_dialect.AsLong("(SELECT COUNT(*) FROM courier_dispatches d WHERE d.tenant_id = o.tenant_id AND d.source_type = 'RestaurantCheck' AND d.source_id = c.id AND d.delivery_status = 'Delivered')")} AS ""CourierDelivered"",
       {_dialect.BoolAsInt("cs.dispatch_enabled")} AS ""CourierTracking""
  FROM online_marketplace_orders o
  JOIN restaurant_checks c ON c.id = o.check_id
  LEFT JOIN courier_settings cs ON cs.branch_id = o.branch_id
 WHERE o.tenant_id = @TenantId AND o.check_id = @CheckId
 ORDER BY o.created_at DESC",
                    new { TenantId = scope.TenantId, CheckId = checkId },
                    flags: CommandFlags.Buffered, cancellationToken: ct))).FirstOrDefault();
            }
            // No linked order, or a check that is not Closed, returns false without writing
            // anything.
            if (row is null || row.Lifecycle != "Closed")
            {
                return false;
            }

            if (!OnlineOrderStateMachine.CanTransition(row.Status, "DELIVERED"))
            {
                return false;
            }

            // Restoran kuryesi takipliyse teslimat tamamlanana kadar beklenir.
            if (AwaitingCourierDelivery(row))
            {
                return false;
            }

            // Recorded with the SYSTEM source and the CHECK_CLOSED audit action. For a provider
            // that takes DELIVERED, this also queues the provider command.
            var updated = await UpdateStatusAsync(scope, row.OrderId, "DELIVERED",
                "SYSTEM", ct, auditAction: CheckClosedAuditAction);
            return updated;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex,
                "Adisyon {CheckId} kapandı ama bağlı online sipariş teslim edildi olarak işaretlenemedi; tarama yeniden deneyecek.",
                checkId);
            return false;
        }
    }

    /// <summary>
    /// Row shape for the prepaid lookup; only the id and sale id are needed.
    /// </summary>
    private sealed class PrepaidOrderRow
    {
        public string Id { get; set; } = "";
        public string? SaleId { get; set; }
    }

    private sealed class PrepaidPaymentRow
    {
        public string Id { get; set; } = "";
        public string Status { get; set; } = "";
        public string Kind { get; set; } = "";
        /// <summary>
        /// Read as a long because the dialect renders the boolean column as an integer, so 1 means
        /// collected outside the till.
        /// </summary>
        public long ExternallyCollected { get; set; }
        public string? ClientRequestId { get; set; }
    }

    private sealed class ClosedCheckOrderRow
    {
        public string OrderId { get; set; } = "";
        public string Status { get; set; } = "";
        public string Lifecycle { get; set; } = "";
        public string? OrderType { get; set; }
        public string? DeliveryOwner { get; set; }
        public long SettledAtOrder { get; set; }
        public string? Fulfillment { get; set; }
        public long CourierDelivered { get; set; }
        /// <summary>
        /// Nullable because courier settings are left-joined; a branch with no settings row yields
        /// null, which counts as not tracked.
        /// </summary>
        public long? CourierTracking { get; set; }
    }

    /// <summary>
    /// Mağaza durumunu (açık/kapalı/duraklatıldı) sağlayıcıya kuyruklar; bekleyen eski mağaza
    /// komutları önce geçersiz kılınır.
    /// </summary>
    public async Task<bool> SetStoreStatusAsync(
        AuthenticatedScope scope, string providerCode, string status,
        int? pauseMinutes, string source, CancellationToken ct, string? hubBrandId = null)
    {
        var provider = _providers.Resolve(providerCode);
        if (provider is null)
        {
            return false;
        }

        var now = _clock.GetUtcNow();
        // The command is built before the transaction, so a provider exception leaves no rows
        // behind.
        var cmd = provider.BuildStoreStatus(status, pauseMinutes);

        using (var conn = _factory.Create())
        {
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Pending store commands for the same tenant, branch, provider and brand are
                // superseded first, so only the newest open/closed/paused state is sent.
                await _repo.SupersedePendingStoreCommandsAsync(conn, tx, scope.TenantId, scope.BranchId, providerCode, ct, hubBrandId);
                await _repo.EnqueueOutboxAsync(
                    conn, tx, scope.TenantId, scope.BranchId, null, providerCode,
                    cmd.Command, cmd.PayloadJson,
                    $"OMO-STORE-{providerCode}-{Ulid.NewUlid(now)}", now, ct, hubBrandId);
                await _repo.AppendAuditAsync(
                    conn, tx, scope.TenantId, scope.BranchId, null, providerCode,
                    "STORE_STATUS", null, status, source, scope.UserId, scope.TerminalId, now, ct);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
        // Commit sonrası: kuyruklanan komut için gönderici uyandırılır.
        _repo.WakeOutbox();
        return true;
    }

    /// <summary>Gün sonunda kapatılması işaretli, etkin ve mağaza durumunu destekleyen
    /// bağlantıların mağazalarını kapatır (çoklu markada her marka için ayrı).
    /// Dönen: kapatılan sağlayıcı kodları.
    /// </summary>
    public async Task<IReadOnlyList<string>> CloseOnEndOfDayAsync(
        AuthenticatedScope scope, CancellationToken ct)
    {
        var connections = await _repo.ListConnectionsAsync(scope.TenantId, scope.BranchId, ct);
        // A connection qualifies only when it is enabled, flagged for end-of-day closing and its
        // provider reports store-status support. A provider with unknown capabilities is excluded.
        // Codes are deduplicated case-insensitively.
        var providers = connections
            .Where(c => c.IsEnabled && c.CloseOnEndOfDay
                        && (_providers.Capabilities(c.ProviderCode)?.StoreStatus ?? false))
            .Select(c => c.ProviderCode)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Marka yapılandırması yoksa tek, markasız kapatma.
        List<string?> brandIds = _gateway?.AllBrands.Select(b => (string?)b.Id).ToList()
            ?? new List<string?> { null };
        foreach (var providerCode in providers)
        {
            foreach (var brandId in brandIds)
            {
                // For example, two providers and three brands give six store-status commands, each
                // in its own transaction. The returned list holds the qualifying providers whether
                // or not each call succeeded.
                await SetStoreStatusAsync(scope, providerCode, "OFFLINE", null, source: "SYSTEM", ct, brandId);
            }
        }
        return providers;
    }

    /// <summary>
    /// Sağlayıcının bildirdiği sipariş durumunu uygular: durum + bağlı adisyonun fulfillment
    /// durumu + denetim + olay. Bilinmeyen sipariş ve izinsiz geçişler yok sayılır; adisyonu
    /// olan siparişin sağlayıcıda iptal/reddi kasiyer müdahalesi için ayrıca işaretlenir.
    /// Sağlayıcıya komut gönderilmez.
    /// </summary>
    public async Task<ProviderStatusOutcome> ApplyProviderStatusAsync(
        AuthenticatedScope scope, string providerCode, string providerOrderId,
        string targetStatus, string? reasonCode, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var order = await _repo.GetOrderByProviderAsync(scope.TenantId, providerCode, providerOrderId, ct);
        if (order is null)
        {
            return ProviderStatusOutcome.OrderUnknown;
        }
        // Teslim edilmiş, adisyonlu siparişe geç gelen iptal yine de uygulanır.
        var lateCancel = order.NormalizedStatus == "DELIVERED" && targetStatus == "CANCELLED"
                         && order.CheckId is not null;
        // A repeat of the current status, or a disallowed transition other than the late cancel,
        // returns Ignored with no writes.
        if (order.NormalizedStatus == targetStatus
            || (!OnlineOrderStateMachine.CanTransition(order.NormalizedStatus, targetStatus) && !lateCancel))
        {
            return ProviderStatusOutcome.Ignored;
        }

        // Adisyonu olan siparişin sağlayıcıda iptali/reddi: adisyona dokunulmaz, kasiyer uyarılır.
        var cashierServed = order.CheckId is not null
                            && targetStatus is "CANCELLED" or "REJECTED";
        var fulfillment = OnlineOrderStateMachine.ToFulfillmentStatus(targetStatus);

        using (var conn = _factory.Create())
        {
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                await _repo.UpdateStatusAsync(conn, tx, scope.TenantId, order.Id, targetStatus, now, ct);

                // Bağlı adisyonun fulfillment durumu (kabul sonrası iptalde dokunulmaz).
                if (fulfillment is not null && order.CheckId is not null && !cashierServed)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE restaurant_checks SET fulfillment_status=@F, row_version=row_version+1 WHERE id=@Id AND tenant_id=@T",
                        new { F = fulfillment, Id = order.CheckId, T = scope.TenantId }, tx,
                        flags: CommandFlags.Buffered, cancellationToken: ct));
                }

                // Recorded under the PROVIDER source with no user or terminal. The action name
                // separates post-acceptance cancels from ordinary status updates.
                await _repo.AppendAuditAsync(
                    conn, tx, scope.TenantId, scope.BranchId, order.Id, providerCode,
                    cashierServed ? "PROVIDER_CANCELLED_AFTER_ACCEPT" : "STATUS",
                    order.NormalizedStatus, targetStatus, "PROVIDER", null, null, now, ct);

                // Durum yazıldı → sipariş olayı üretilir.
                if (OnlineOrderEvents.MayEmitOn(targetStatus))
                {
                    await OnlineOrderEvents.EmitForOrderAsync(conn, tx, _dialect, scope.TenantId, Terminal(scope), order.Id, now, ct);
                }
                // No outbox command is queued here, because the status came from the provider.
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        var updated = await _repo.GetOrderAsync(scope.TenantId, order.Id, ct);
        if (updated is not null)
        {
            // Post-acceptance cancels use their own event type so cashier screens can raise an
            // alert.
            _bus.Publish(EventFor(cashierServed ? "online.order.cancelled_after_accept" : "online.order.updated", updated));
        }

        if (cashierServed)
        {
            _log.LogWarning(
                "Online sipariş {OrderId} kabul sonrası sağlayıcıda {Status}; adisyon {CheckId} kasiyer müdahalesi bekliyor.",
                order.Id, targetStatus, order.CheckId);
        }
        return cashierServed ? ProviderStatusOutcome.CancelledAfterAccept : ProviderStatusOutcome.Applied;
    }

    /// <summary>
    /// Maps a stored order to the bus event; the four trailing fields are always left null here.
    /// </summary>
    internal static OnlineOrderEventDto EventFor(string type, OnlineOrderRow o)
    {
        return new OnlineOrderEventDto(
            type, o.TenantId, o.BranchId, o.Id, o.ProviderCode, o.ProviderOrderId,
            o.NormalizedStatus, o.TotalMinor, o.HasUnmappedItems, null, null, null, null);
    }

    /// <summary>Ham JSON'u geçerliyse en fazla 8000 karakter olarak saklar.</summary>
    private static string Redact(string rawJson)
    {
        // Parsing only checks that the body is JSON. A valid 10,000-character body is stored as
        // its first 8,000 characters, and a body that fails to parse is stored as the placeholder.
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            return rawJson.Length > 8000 ? rawJson.Substring(0, 8000) : rawJson;
        }
        catch
        {
            return "<invalid-json>";
        }
    }

    /// <summary>
    /// Turns an empty terminal id into null for event emission and audit columns.
    /// </summary>
    private static string? Terminal(AuthenticatedScope scope)
    {
        return string.IsNullOrEmpty(scope.TerminalId) ? null : scope.TerminalId;
    }

    /// <summary>
    /// Keeps empty identifiers out of nullable database columns and downstream calls.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Restoran kuryesiyle teslim edilen, kuryesi takip edilen ve teslimatı henüz
    /// tamamlanmamış sipariş için true döner.
    /// </summary>
    private static bool AwaitingCourierDelivery(ClosedCheckOrderRow row)
    {
        // An order counts as pickup if either its order type or its delivery owner says PICKUP,
        // compared case-insensitively.
        var pickup = string.Equals(row.OrderType, "PICKUP", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(row.DeliveryOwner, "PICKUP", StringComparison.OrdinalIgnoreCase);
        // Waiting applies only to checks settled at order time, non-pickup orders,
        // restaurant-owned delivery, courier tracking turned on for the branch and no delivered
        // dispatch yet.
        var restaurantCourierTracking = row.SettledAtOrder == 1
                                        && !pickup
                                        && string.Equals(row.DeliveryOwner, "RESTAURANT",
                                            StringComparison.OrdinalIgnoreCase)
                                        && row.CourierTracking == 1
                                        && row.CourierDelivered == 0;
        // A check whose fulfillment is already Delivered or Completed never waits, even without a
        // delivered dispatch. For example, tracking on, zero dispatches and fulfillment Ready
        // returns true.
        return restaurantCourierTracking
               && row.Fulfillment is not ("Delivered" or "Completed");
    }

    public enum CancelOutcome
    {
        Cancelled = 0,
        NotFound = 1,
        NotAllowed = 2,
        /// <summary>
        /// Returned when the linked check is still open, so the caller should cancel the check,
        /// which in turn cancels the order.
        /// </summary>
        CancelCheckInstead = 3,
    }
}
