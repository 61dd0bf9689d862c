/*
 * Handles requests to remove or reduce items on an online marketplace order, and reconciles the
 * platform's later reply. RequestAsync validates the change against the order, its stored items
 * and the current change status. It then enqueues a provider command in the outbox, marks the
 * order PENDING and writes an audit row in one transaction. ApplyProviderUpdateAsync matches the
 * platform's updated order to the stored items and writes reductions only while the status is
 * PENDING; MarkFailedAsync turns a PENDING change into FAILED. The items_change_status column is
 * the state that gates all three. Quantities are in thousandths of a unit, so 2000 means 2.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Online.Providers;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Restaurant;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Online siparişte ürün çıkarma (Yemeksepeti partial cancel, Trendyol Go modify) iş parçacığı.
/// </summary>
/// <remarks>
/// Akış: istek → outbox + sipariş üzerinde PENDING → platform cevabı → uygula + fişi iptal et.
/// Komut reddedilirse durum FAILED olur, asla kesinmiş olarak gösterilmez.
/// </remarks>
public sealed class OnlineItemsChangeService
{
    /// <summary>
    /// MarkFailedAsync strips this prefix plus a colon from incoming reason codes and also uses it
    /// as the audit action name for rejections.
    /// </summary>
    public const string FailedReasonPrefix = "ITEMS_CHANGE_FAILED";
    /// <summary>
    /// Passed to ReduceForOnlineChangeAsync as the void reason on check lines removed because of a
    /// platform change.
    /// </summary>
    private const string VoidReason = "Platformda ürün çıkarıldı (tükendi)";

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly OnlineMarketplaceRepository _repo;
    private readonly ProviderRegistry _providers;
    private readonly OnlineOrderEventBus _bus;
    /// <summary>
    /// Print job ids collected during ApplyProviderUpdateAsync are written here only after its
    /// transaction commits.
    /// </summary>
    private readonly PrintJobQueueSignal _printSignal;
    /// <summary>
    /// Every status, audit and outbox timestamp in this class comes from this clock, not from the
    /// system time.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<OnlineItemsChangeService> _log;

    public OnlineItemsChangeService(IDbConnectionFactory factory, SqlDialect dialect, OnlineMarketplaceRepository repo,
        ProviderRegistry providers, OnlineOrderEventBus bus, PrintJobQueueSignal printSignal, TimeProvider clock,
        ILogger<OnlineItemsChangeService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _repo = repo;
        _providers = providers;
        _bus = bus;
        _printSignal = printSignal;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Ordinal comparison, so provider codes must match exactly, including case. RequestAsync also
    /// requires the resolved provider to be a HubCanonicalProvider.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedProviders = new HashSet<string>(
        new[] { "yemeksepeti", "trendyol_go" }, StringComparer.Ordinal);

    public static bool IsSupported(string providerCode) => SupportedProviders.Contains(providerCode);

    public async Task<ItemsChangeRequestResult> RequestAsync(
        AuthenticatedScope scope, string orderId, IReadOnlyList<OnlineItemQuantityChange> changes,
        string? reasonCode, string clientRequestId, CancellationToken ct)
    {
        // An order from another branch gets the same NotFound result as a missing order.
        var order = await _repo.GetOrderAsync(scope.TenantId, orderId, ct);
        if (order is null || order.BranchId != scope.BranchId)
            return new(ItemsChangeRequestOutcome.NotFound, null);
        // Both checks must pass: the provider must build hub commands and be in
        // SupportedProviders.
        if (_providers.Resolve(order.ProviderCode) is not HubCanonicalProvider hub
            || !IsSupported(order.ProviderCode))
            return new(ItemsChangeRequestOutcome.NotAllowed, "Bu platform siparişten ürün çıkarmayı desteklemiyor.");

        // The order must be in an accepted stage and must not yet be picked up, delivered or
        // completed.
        if (!OnlineOrderStateMachine.IsAcceptedStage(order.NormalizedStatus)
            || order.NormalizedStatus is "PICKED_UP" or "DELIVERED" or "COMPLETED")
            return new(ItemsChangeRequestOutcome.NotAllowed,
                "Ürün çıkarma yalnız kabul edilmiş, yola çıkmamış siparişte yapılabilir.");
        // Only one change may wait on the platform at a time. This read runs on its own
        // connection, outside the transaction below.
        var status = await ChangeStatusAsync(scope.TenantId, orderId, ct);
        if (status == "PENDING")
            return new(ItemsChangeRequestOutcome.NotAllowed, "Önceki ürün değişikliği için platform yanıtı bekleniyor.");

        if (changes.Count == 0) return new(ItemsChangeRequestOutcome.Invalid, "En az bir kalem seçin.");
        // Stored items are keyed by id so each requested change can be checked against its current
        // quantity.
        var items = (await _repo.ListOrderItemsAsync(scope.TenantId, orderId, ct)).ToDictionary(i => i.Id, StringComparer.Ordinal);
        var lines = new List<(string LineId, long Quantity)>();
        foreach (var c in changes)
        {
            var item = items.GetValueOrDefault(c.ItemId);
            if (item is null) return new(ItemsChangeRequestOutcome.Invalid, "Kalem bulunamadı.");
            if (string.IsNullOrEmpty(item.ProviderLineId))
                // Satır kimliği olmadan alınmış — platform içerik değişikliğini güvenle yapamayız.
                return new(ItemsChangeRequestOutcome.NotAllowed,
                    "Bu sipariş eski sürümle alındı; ürün çıkarma platform panelinden yapılmalı.");
            // The new quantity must be a whole number of units, at least zero and strictly below
            // the current one. For a stored 3000, the values 0, 1000 and 2000 pass, while 1500 and
            // 3000 are rejected. Zero removes the line.
            if (c.Quantity < 0 || c.Quantity % 1000L != 0 || c.Quantity >= item.Quantity)
                return new(ItemsChangeRequestOutcome.Invalid,
                    $"'{item.ProviderName}': yeni adet mevcut adetten küçük tam sayı olmalı.");
            // The platform command refers to lines by provider line id, not by the local item id.
            lines.Add((item.ProviderLineId, c.Quantity));
        }
        // Duplicates are checked only after every change has passed the per-item checks above, so
        // an earlier error wins.
        if (changes.Select(c => c.ItemId).Distinct(StringComparer.Ordinal).Count() != changes.Count)
            return new(ItemsChangeRequestOutcome.Invalid, "Aynı kalem iki kez.");
        // Sums what would remain: the requested quantity for changed items and the stored quantity
        // for the rest. Setting items of 1000 and 2000 both to 0 gives 0, and the request is
        // rejected in favour of a full cancel.
        var remaining = items.Values.Sum(i => changes.FirstOrDefault(c => c.ItemId == i.Id)?.Quantity ?? i.Quantity);
        if (remaining == 0)
            return new(ItemsChangeRequestOutcome.Invalid, "Tüm ürünler çıkarılamaz; siparişi iptal edin.");

        var now = _clock.GetUtcNow();
        // The command payload is built before any connection is opened, so a build failure leaves
        // nothing written.
        var command = hub.BuildItemsChange(order, lines, reasonCode, clientRequestId);
        using var conn = _factory.Create();
        conn.Open();
        // The outbox entry, the PENDING status and the audit row commit together or not at all, so
        // a PENDING status always has a queued command behind it.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The outbox key is built from clientRequestId, and the hub brand id is passed along
            // with the command.
            await _repo.EnqueueOutboxAsync(conn, tx, scope.TenantId, scope.BranchId, orderId, order.ProviderCode,
                command.Command, command.PayloadJson, $"OMO-ITM-{clientRequestId}", now, ct, order.HubBrandId);
            // The note shows whole units per item, for example "Pizza 3→1" for 3000→1000.
            await SetChangeStatusAsync(conn, tx, scope.TenantId, orderId, "PENDING",
                string.Join(", ", changes.Select(c => $"{items[c.ItemId].ProviderName} {items[c.ItemId].Quantity / 1000L}→{c.Quantity / 1000L}")), now, ct);
            // The audit value lists providerLineId=newQuantity pairs in thousandths, separated by
            // semicolons.
            await _repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, orderId, order.ProviderCode,
                "ITEMS_CHANGE_REQUEST", null, string.Join(';', lines.Select(l => $"{l.LineId}={l.Quantity}")),
                "USER", scope.UserId, scope.TerminalId, now, ct);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }

        // Waking the outbox and publishing happen only after commit, so neither sees uncommitted
        // rows.
        _repo.WakeOutbox();
        await PublishAsync(scope.TenantId, orderId, ct);
        // Queued means only that the command is waiting in the outbox. The platform's answer
        // arrives later through ApplyProviderUpdateAsync or MarkFailedAsync.
        return new(ItemsChangeRequestOutcome.Queued, null);
    }

    /// <summary>
    /// Platformdan gelen güncel sipariş içeriği değiştiyse ve bekleyen bir ürün değişikliği varsa farkı uygular:
    /// çıkarılan/azaltılan kalem → adisyon satırı iptal + iptal baskısı, online fiş tutarı, komisyon.
    /// Ürün artarsa sessizce yazılmaz (denetim kaydı). İçerik değişmediyse yan etkisizdir.
    /// </summary>
    public async Task<bool> ApplyProviderUpdateAsync(
        AuthenticatedScope scope, string providerCode, NormalizedOnlineOrder updated, CancellationToken ct)
    {
        // An update for an unknown provider order id is ignored and returns false.
        var order = await _repo.GetOrderByProviderAsync(scope.TenantId, providerCode, updated.ProviderOrderId, ct);
        if (order is null) return false;
        var oldItems = await _repo.ListOrderItemsAsync(scope.TenantId, order.Id, ct);
        // Every stored item gets one match. A stored item with no counterpart in the update counts
        // as removed, with new quantity 0.
        var matches = Match(oldItems, updated.Items);
        var reductions = matches.Where(m => m.NewQuantity < m.Old.Quantity).ToList();
        // Satır kimliği değişti: sonraki kısmi iptal doğru satırı bulsun diye güncellenir.
        var lineIdChanges = matches.Where(m => m.NewLineId is not null && m.NewLineId != m.Old.ProviderLineId).ToList();
        // If nothing was reduced and no line id changed, nothing is written or published.
        if (reductions.Count == 0 && lineIdChanges.Count == 0) return false;
        var status = await ChangeStatusAsync(scope.TenantId, order.Id, ct);
        // Without a pending request, neither reductions nor line id changes are written.
        // Reductions are only audited and logged, and the method returns false.
        if (status != "PENDING")
        {
            if (reductions.Count > 0)
            {
                // İstenmemiş içerik farkı: içerik ASLA sessizce uygulanmaz (harici veri güven sınırı).
                using var auditConn = _factory.Create();
                auditConn.Open();
                // The audit is written on a separate connection with no transaction, because
                // nothing else is changed in this branch.
                await _repo.AppendAuditAsync(auditConn, null, scope.TenantId, scope.BranchId, order.Id, providerCode,
                    "ITEMS_DIFF_IGNORED", null, string.Join(", ", reductions.Select(
                        r => $"{r.Old.ProviderName} {r.Old.Quantity / 1000L}→{r.NewQuantity / 1000L}")),
                    "PROVIDER", null, null, _clock.GetUtcNow(), ct);
                _log.LogWarning("Online sipariş {OrderId}: istenmemiş içerik farkı yok sayıldı ({Count} kalem).", order.Id, reductions.Count);
            }
            return false;
        }
        var now = _clock.GetUtcNow();
        // Baskı işleri commit sonrasında sinyallenir.
        IReadOnlyList<string> jobIds = [];
        using var conn = _factory.Create();
        conn.Open();
        // Serializable transaction covering item rows, order totals, check voids, status and
        // audit.
        using (var tx = conn.BeginTransaction(IsolationLevel.Serializable))
        {
            try
            {
                // The summary uses whole units, like the request note, and feeds the status note
                // and the audit rows.
                var summary = string.Join(", ", reductions.Select(r => $"{r.Old.ProviderName} {r.Old.Quantity / 1000L}→{r.NewQuantity / 1000L}"));
                // Line ids are updated even when no quantity changed, so a later partial cancel
                // targets the platform's current line.
                foreach (var l in lineIdChanges)
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE online_marketplace_order_items SET provider_line_id=@LineId WHERE id=@Id",
                        new { LineId = l.NewLineId, l.Old.Id }, tx, cancellationToken: ct));
                // If the order already has a sale, quantities and totals stay as stored. The
                // status becomes NEEDS_ATTENTION so staff handle the refund at the till.
                if (reductions.Count > 0 && order.SaleId is not null)
                {
                    // Satış kapanmışsa tutar/ürün kapatılmış satışa yazılamaz — kasada iade edilmesi gerekir.
                    await SetChangeStatusAsync(conn, tx, scope.TenantId, order.Id, "NEEDS_ATTENTION",
                        $"Platform çıkardı: {summary}. Satış kapalı — ürünleri kasada iade edin.", now, ct);
                    await _repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, order.Id, providerCode,
                        "ITEMS_CHANGED_AFTER_SALE", null, summary, "PROVIDER", null, null, now, ct);
                }
                else if (reductions.Count > 0)
                {
                    // When the platform sends no line total, it is derived as unit price × new
                    // quantity / 1000. For example, a unit price of 2500 and a new quantity of
                    // 2000 give 5000.
                    foreach (var r in reductions)
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE online_marketplace_order_items SET quantity=@Quantity, total_price_minor=@Total WHERE id=@Id",
                            new { Quantity = r.NewQuantity, Total = r.NewTotal ?? (r.Old.UnitPriceMinor * r.NewQuantity / 1000L), r.Old.Id }, tx, cancellationToken: ct));
                    // Commission is recomputed from the platform's new total.
                    // RecomputedCommissionAsync keeps the stored value when it cannot compute a
                    // new one.
                    var commission = await RecomputedCommissionAsync(conn, tx, order, updated.TotalMinor, ct);
                    // Order amounts are overwritten with the platform's figures, and row_version
                    // is bumped.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE online_marketplace_orders
                           SET subtotal_minor=@Subtotal, discount_minor=@Discount, delivery_fee_minor=@DeliveryFee,
                               service_fee_minor=@ServiceFee, tip_minor=@Tip, total_minor=@Total, commission_minor=@Commission,
                               updated_at=@Now, row_version=row_version+1
                         WHERE tenant_id=@TenantId AND id=@Id
                        """,
                        new
                        {
                            Subtotal = updated.SubtotalMinor, Discount = updated.DiscountMinor, DeliveryFee = updated.DeliveryFeeMinor,
                            ServiceFee = updated.ServiceFeeMinor, Tip = updated.TipMinor, Total = updated.TotalMinor,
                            Commission = commission, Now = now, TenantId = scope.TenantId, Id = order.Id,
                        }, tx, cancellationToken: ct));
                    // An actor is resolved only when a check exists. Without a user, the check
                    // opener stands in.
                    var actor = order.CheckId is null ? null : await ActorScopeAsync(conn, tx, scope, order.CheckId, ct);
                    // With no check, the result is an empty non-null result. Otherwise each
                    // reduction passes the product id, candidate unit prices, the quantity removed
                    // (old minus new), and the provider item id and name.
                    var applied = order.CheckId is null ? new RestaurantOrderEndpoints.OnlineReductionResult([], [])
                        : await RestaurantOrderEndpoints.ReduceForOnlineChangeAsync(conn, tx, _dialect, actor, order.CheckId,
                            order.Id, reductions.Select(r => new RestaurantOrderEndpoints.OnlineLineReduction(
                                r.Old.MappedProductId, CheckUnitPriceCandidates(r.Old),
                                r.Old.Quantity - r.NewQuantity, NullIfEmpty(r.Old.ProviderItemId),
                                NullIfEmpty(r.Old.ProviderName))).ToList(),
                            VoidReason, now, ct);
                    // Platform totals and discounts are reapplied to the check only when the
                    // reduction returned a result and a check exists.
                    if (applied is not null && order.CheckId is not null)
                        await OnlinePlatformTotals.ReapplyAfterContentChangeAsync(conn, tx, _dialect, actor!, _repo, order.Id,
                            order.CheckId, updated.Discounts, "PROVIDER", now, ct);
                    // Job ids are kept until after commit. A null result means there is nothing to
                    // print.
                    jobIds = applied?.JobIds ?? [];
                    // There are three outcomes. Unmatched lines give NEEDS_ATTENTION naming them.
                    // A null result gives NEEDS_ATTENTION saying the check is not open. Otherwise,
                    // including the no-check case, the status is APPLIED.
                    var (newStatus, note) = applied is not { Unmatched.Count: > 0 } ? (applied is not null ? "APPLIED" : "NEEDS_ATTENTION",
                        applied is not null ? $"Platform onayladı: {summary}." : $"Platform çıkardı: {summary}. Adisyon açık değil — kontrol edin.")
                        : ("NEEDS_ATTENTION", $"Platform onayladı: {summary}. Adisyonda bulunamadı: {string.Join(", ", applied.Unmatched)} — satırı elle iptal edin.");
                    await SetChangeStatusAsync(conn, tx, scope.TenantId, order.Id, newStatus, note, now, ct);
                    // The audit records the order total from before the update as the previous
                    // value.
                    await _repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, order.Id, providerCode,
                        "ITEMS_CHANGED", order.TotalMinor.ToString(CultureInfo.InvariantCulture), summary,
                        "PROVIDER", null, null, now, ct);
                }
                // Increases are never written and are only audited. This runs whether or not a
                // sale exists.
                foreach (var r in matches.Where(m => m.NewQuantity > m.Old.Quantity))
                    // Adet ARTMIŞ: uygulanmaz, yalnız denetim kaydı.
                    await _repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, order.Id, providerCode,
                        "ITEMS_INCREASE_IGNORED", r.Old.Quantity.ToString(CultureInfo.InvariantCulture),
                        r.NewQuantity.ToString(CultureInfo.InvariantCulture), "PROVIDER", null, null, now, ct);
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        // Commit sonrası — baskı işleri açık write tx içinde sinyallenmez.
        foreach (var jobId in jobIds)
            await _printSignal.Writer.WriteAsync(jobId, ct);
        // Logging and publishing happen only for reductions. A commit that only changed line ids
        // returns false and publishes nothing.
        if (reductions.Count > 0)
        {
            _log.LogInformation("Online sipariş {OrderId}: platform içeriği azaldı ({Count} kalem).", order.Id, reductions.Count);
            await PublishAsync(scope.TenantId, order.Id, ct);
        }
        return reductions.Count > 0;
    }

    /// <summary>
    /// Adisyonda aranacak birim fiyat adayları: toplam fiyat yoksa yalnız birim fiyat; varsa önce toplamdan
    /// hesaplanan birim fiyat, sonra platformun birim fiyatı.
    /// </summary>
    private static IReadOnlyList<long> CheckUnitPriceCandidates(OnlineOrderItemRow item) =>
        item.TotalPriceMinor <= 0L
            ? [item.UnitPriceMinor]
            : [OnlinePlatformTotals.CheckUnitPrice(item.TotalPriceMinor, item.Quantity), item.UnitPriceMinor];

    /// <summary>
    /// Bekleyen ürün değişikliğinin platform tarafından reddini kaydeder; bekleyen değişiklik yoksa bir şey yapmaz.
    /// </summary>
    public async Task<bool> MarkFailedAsync(string tenantId, string branchId, string orderId, string providerCode,
        string reasonCode, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // "ITEMS_CHANGE_FAILED:TGO_MODIFY_CONFLICT" becomes "TGO_MODIFY_CONFLICT". Codes without
        // the prefix pass through unchanged, and null stays null.
        string? code = reasonCode?.StartsWith(FailedReasonPrefix + ':', StringComparison.Ordinal) == true
                ? reasonCode[(FailedReasonPrefix.Length + 1)..]
                : reasonCode;
        using (var conn = _factory.Create())
        {
            conn.Open();
            // The status read and the update share one transaction, so only a change that is still
            // PENDING is marked failed.
            using var tx = conn.BeginTransaction();
            var current = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT items_change_status FROM online_marketplace_orders WHERE tenant_id=@TenantId AND id=@Id",
                new { TenantId = tenantId, Id = orderId }, tx, cancellationToken: ct));
            // A late or repeated rejection after the status has left PENDING changes nothing and
            // returns false.
            if (current != "PENDING") { tx.Commit(); return false; }
            await SetChangeStatusAsync(conn, tx, tenantId, orderId, "FAILED", FailureText(code), now, ct);
            await _repo.AppendAuditAsync(conn, tx, tenantId, branchId, orderId, providerCode,
                FailedReasonPrefix, null, code, "PROVIDER", null, null, now, ct);
            tx.Commit();
        }
        // The event is published after the connection is disposed, and only when the status
        // actually changed.
        await PublishAsync(tenantId, orderId, ct);
        return true;
    }

    /// <summary>
    /// Platform kodu → adisyonda gösterilecek Türkçe neden. "Hub 4" ile başlayan kodda Hub'ın hata mesajı
    /// gösterilir; bilinmeyen kodda ham kod gösterilir.
    /// </summary>
    public static string FailureText(string? code)
    {
        // Known codes are compared exactly. The "Hub 4" test comes after the null/empty arm, so
        // code is non-null there, and any other code is shown raw in parentheses.
        return code switch
        {
            null or "" => "Platform ürün değişikliğini uygulamadı.",
            "YS_MODIFY_NOT_ALLOWED" => "Platform bu ürün için çıkarmaya/azaltmaya izin vermiyor (müşteriyi arayın ya da siparişi iptal edin).",
            "INVALID_TOTAL_PRICE_CHANGE" => "Platform yeni sipariş tutarını kabul etmedi.",
            "PARTIAL_REMOVAL_NOT_ALLOWED" => "Platform adet azaltmaya izin vermiyor; ürünü tamamen çıkarmayı deneyin.",
            "MODIFICATION_HAS_NO_EFFECT" => "Değişiklik siparişi değiştirmiyor.",
            "TGO_MODIFY_CONFLICT" => "Paket kısmi iptale uygun değil (teslim edilmiş ya da iptal).",
            _ when code.StartsWith("Hub 4", StringComparison.Ordinal) => $"Hub isteği reddetti: {HubErrorMessage(code)}",
            _ => $"Platform ürün değişikliğini uygulamadı ({code}).",
        };
    }

    /// <summary>Hub hata gövdesindeki mesajı okunaklı biçimde çıkarır.</summary>
    private static string HubErrorMessage(string error)
    {
        // Only the text after the first ": " is treated as the body; for "Hub 400: {…}" that is
        // the JSON part. Without a separator, the whole string is used.
        var separator = error.IndexOf(": ", StringComparison.Ordinal);
        var body = separator >= 0 ? error[(separator + 2)..] : error;
        try
        {
            // Reads error.message from the JSON body. A parse failure or a missing or empty
            // message falls through to the raw body.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err)
                && err.TryGetProperty("message", out var message) && message.GetString() is { Length: > 0 } text)
                return text;
        }
        catch (JsonException) { }
        // Raw bodies are cut to 160 characters so the check note stays short.
        return body.Length <= 160 ? body : body[..160];
    }

    /// <summary>
    /// For an item with no match, NewQuantity is 0, and NewTotal and NewLineId are null.
    /// </summary>
    private sealed record ItemMatch(OnlineOrderItemRow Old, long NewQuantity, long? NewTotal, string? NewLineId);

    /// <summary>
    /// Each new item can match at most one stored item, checked in stored order. For two stored
    /// "Ayran" rows without line ids and one new "Ayran", the first row takes it and the second
    /// counts as removed.
    /// </summary>
    private static List<ItemMatch> Match(IReadOnlyList<OnlineOrderItemRow> oldItems,
        IReadOnlyList<NormalizedOnlineItem> newItems)
    {
        // Reference equality keeps two value-equal new items distinct, so each can still be used
        // once.
        var used = new HashSet<NormalizedOnlineItem>(ReferenceEqualityComparer.Instance);
        var result = new List<ItemMatch>();
        foreach (var o in oldItems)
        {
            // Öncelik: satır kimliği → SKU → ad.
            var match = newItems.FirstOrDefault(x => !used.Contains(x) && o.ProviderLineId is not null && x.ProviderLineId == o.ProviderLineId && IsSameItem(o, x))
                ?? newItems.FirstOrDefault(x => !used.Contains(x) && IsSameItem(o, x) && o.ProviderSku == x.ProviderSku)
                ?? newItems.FirstOrDefault(x => !used.Contains(x) && IsSameItem(o, x));
            if (match is not null) used.Add(match);
            // Platform kalemi artık yoksa çıkarılmış sayılır (yeni adet 0).
            result.Add(new(o, match?.Quantity ?? 0, match?.TotalPriceMinor, match?.ProviderLineId));
        }
        return result;
    }

    /// <summary>Ad eşleşmesi (büyük/küçük harf duyarlı).</summary>
    internal static bool IsSameItem(OnlineOrderItemRow o, NormalizedOnlineItem n) =>
        string.Equals(o.ProviderName, n.ProviderName, StringComparison.Ordinal);

    /// <summary>
    /// Returns the stored commission unchanged when it is null, when the order has no connection,
    /// or when CommissionFor returns null.
    /// </summary>
    private static async Task<long?> RecomputedCommissionAsync(
        IDbConnection conn, IDbTransaction tx, OnlineOrderRow order, long newTotal, CancellationToken ct)
    {
        var current = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT commission_minor FROM online_marketplace_orders WHERE id=@Id",
            new { Id = order.Id }, tx, cancellationToken: ct));
        if (current is null || order.ConnectionId is null) return current;
        var (rateBp, fixedMinor) = await conn.QuerySingleOrDefaultAsync<(long RateBp, long FixedMinor)>(new CommandDefinition(
            "SELECT commission_rate_bp, commission_fixed_minor FROM online_marketplace_connections WHERE id=@Id",
            new { Id = order.ConnectionId }, tx, cancellationToken: ct));
        return OnlineMarketplaceRepository.CommissionFor(newTotal, rateBp, fixedMinor) ?? current;
    }

    /// <summary>
    /// Gerçek kullanıcı yoksa adisyonu açan kişi, o da yoksa boş kullanıcı kimliği.
    /// </summary>
    private static async Task<AuthenticatedScope> ActorScopeAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        // A scope with a real user id is used as is. Only service-driven calls without a user need
        // a substitute.
        if (!string.IsNullOrEmpty(scope.UserId)) return scope;
        var opener = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT opened_by_user_id FROM restaurant_checks WHERE id=@Id",
            new { Id = checkId }, tx, cancellationToken: ct));
        // The check opener becomes the user. If there is none, the user id is an empty string, as
        // the summary states.
        return new AuthenticatedScope(scope.TenantId, scope.BranchId, scope.TerminalId, scope.WarehouseId, opener ?? string.Empty);
    }

    /// <summary>
    /// Whitespace-only values also become null, so they are not used as identifiers.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Reads the status on its own short-lived connection, outside any transaction.
    /// </summary>
    private async Task<string> ChangeStatusAsync(string tenantId, string orderId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT items_change_status FROM online_marketplace_orders WHERE tenant_id=@TenantId AND id=@Id",
            new { TenantId = tenantId, Id = orderId }, cancellationToken: ct));
    }

    /// <summary>
    /// Sets status, note and timestamps inside the caller's transaction, so they commit with the
    /// related writes.
    /// </summary>
    private static Task SetChangeStatusAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string orderId, string status,
        string? note, DateTimeOffset now, CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE online_marketplace_orders SET items_change_status=@Status, items_change_note=@Note, " +
            "items_change_at=@Now, updated_at=@Now WHERE tenant_id=@TenantId AND id=@Id",
            // Not 500 karakterle sınırlanır.
            new { Status = status, Note = note?.Length > 500 ? note[..500] : note, Now = now, TenantId = tenantId, Id = orderId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Re-reads the order so the event carries the state after commit. If the order is missing,
    /// nothing is published.
    /// </summary>
    private async Task PublishAsync(string tenantId, string orderId, CancellationToken ct)
    {
        var order = await _repo.GetOrderAsync(tenantId, orderId, ct);
        if (order is not null) _bus.Publish(OnlineMarketplaceService.EventFor("online.order.updated", order));
    }
}
