/*
 * Turns an online marketplace order into a restaurant check and sends its lines to the kitchen.
 * AcceptAsync fixes one timestamp and business date and makes sure the placeholder product exists,
 * all outside any transaction. It then runs AcceptOnceAsync through the serialization-retry
 * helper. Inside one serializable transaction that body reads the order and its items, writes the
 * check, its lines, discounts, any prepaid payment, the order link, kitchen print jobs, a status
 * change, an outbox accept command and audit rows. The Committed holder carries the results out of
 * the retried body, so print signals and caller-display work start only after a successful commit.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.CallerDisplay;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Online siparişin restoran adisyonuna aktarılması ve mutfağa gönderimi: kabul + adisyon +
/// mutfak dağıtımı tek transaction içinde. Adisyon `client_request_id` = <c>OMO-CHK-&lt;orderId&gt;</c>.
/// </summary>
public sealed class RestaurantOrderBridge
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly OnlineMarketplaceRepository _repo;
    private readonly IPrinterResolver _resolver;
    /// <summary>
    /// Channel-backed signal that receives print job ids; it is written only after commit so
    /// printers never see jobs from a rolled-back attempt.
    /// </summary>
    private readonly PrintJobQueueSignal _signal;
    private readonly TimeProvider _clock;
    private readonly Microsoft.Extensions.Logging.ILogger<RestaurantOrderBridge> _log;
    private readonly CallerDisplayService _callerDisplay;
    /// <summary>
    /// Optional; may be null and is passed as is to the retry telemetry recorder.
    /// </summary>
    private readonly PgQueryTelemetry? _telemetry;

    public RestaurantOrderBridge(
        IDbConnectionFactory factory, SqlDialect dialect, OnlineMarketplaceRepository repo,
        IPrinterResolver resolver, PrintJobQueueSignal signal, TimeProvider clock,
        Microsoft.Extensions.Logging.ILogger<RestaurantOrderBridge> log,
        CallerDisplayService callerDisplay,
        PgQueryTelemetry? telemetry = null)
    {
        _factory = factory; _dialect = dialect; _repo = repo; _resolver = resolver;
        _signal = signal; _clock = clock; _log = log; _callerDisplay = callerDisplay;
        _telemetry = telemetry;
    }

    public async Task<BridgeAcceptResult> AcceptAsync(
        AuthenticatedScope scope, string onlineOrderId,
        Providers.IOnlineMarketplaceProvider provider, int prepMinutes, string source,
        CancellationToken ct)
    {
        // Taken once before retries, so every replayed attempt uses the same timestamp, business
        // date and ULID time component.
        var now = _clock.GetUtcNow();
        string businessDate;
        // The business date comes from a short-lived connection with no transaction, so it stays
        // fixed across retry attempts.
        using (var dayConn = _factory.Create())
        { dayConn.Open(); businessDate = await BusinessDay.ForBranchAsync(dayConn, null, scope.BranchId, now, ct); }

        // Önce transaction dışında online sistem ürününü garanti et (tekrar eden kabullerde no-op).
        await OnlinePlaceholderProduct.EnsureAsync(_factory, _dialect, scope, now, ct);

        // İş (adisyon + outbox) serileştirilebilir yalıtım altında; 40001 hatasında tüm gövde
        // yeniden oynanır. Gövdenin kendi connection'ı var; provider çağrısı yapılmaz.
        var committed = new Committed();
        // Each attempt calls AcceptOnceAsync from scratch with its own connection and transaction;
        // a serialization failure replays the whole body, and the provider is only asked to build
        // a payload, never called over the network.
        var result = await TransactionRetry.ExecuteWithSerializationRetryAsync(
            () => AcceptOnceAsync(scope, onlineOrderId, provider, prepMinutes, source,
                now, businessDate, committed, ct),
            ct,
            (ex, attempt, delayMs) => TransactionRetry.RecordRetryTelemetry(
                _telemetry, ex, attempt, delayMs),
            20);

        // Only the committed attempt fills the holder; idempotent returns leave JobIds empty, so
        // this loop does nothing for them.
        foreach (var jid in committed.JobIds)
            await _signal.Writer.WriteAsync(jid, ct);
        // Skipped for NotFound, AlreadyAccepted, Conflict and Empty results, and whenever the
        // kitchen dispatch returned no batch id.
        if (committed.BatchId is not null && committed.CheckId is not null)
        {
            await _callerDisplay.EnqueueCreateForCheckBatchAsync(scope, committed.CheckId, committed.BatchId, ct);
        }
        return result;
    }

    /// <summary>
    /// <see cref="AcceptAsync"/>'in transaction gövdesi (id-tabanlı, idempotent): siparişi
    /// yeniden okur; zaten bağlıysa idempotent sonuç döner, değilse her denemede yeni
    /// connection + transaction ile baştan kurar.
    /// </summary>
    private async Task<BridgeAcceptResult> AcceptOnceAsync(
        AuthenticatedScope scope, string onlineOrderId,
        Providers.IOnlineMarketplaceProvider provider, int prepMinutes, string source,
        DateTimeOffset now, string businessDate, Committed committed,
        CancellationToken ct)
    {
        // Local to one attempt; it is copied into the holder only after commit, so ids from a
        // failed attempt are dropped.
        var jobIds = new List<string>();
        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation turns concurrent accepts of the same order, or clashing
        // check-number counts, into serialization failures that the retry helper replays.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {

            // 1) Kabul — aynı siparişe eşzamanlı dokunulduysa ilk commit kazanır; diğeri
            // yeniden oynandığında idempotent sonuca düşer.
            var o = await conn.QuerySingleOrDefaultAsync<OrderCore?>(new CommandDefinition(
                """
                SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, connection_id AS ConnectionId,
                       provider_code AS ProviderCode, provider_order_id AS ProviderOrderId, provider_display_order_id AS DisplayOrderId,
                       customer_name AS CustomerName, customer_phone_masked AS CustomerPhone, delivery_address AS DeliveryAddress,
                       delivery_region AS DeliveryRegion, restaurant_note AS RestaurantNote, customer_note AS CustomerNote,
                       payment_status AS PaymentStatus,
                       discount_minor AS DiscountMinor, delivery_fee_minor AS DeliveryFeeMinor, service_fee_minor AS ServiceFeeMinor,
                       tip_minor AS TipMinor, total_minor AS TotalMinor, normalized_status AS NormalizedStatus,
                       check_id AS CheckId, delivery_owner AS DeliveryOwner, hub_brand_id AS HubBrandId, order_type AS OrderType
                  FROM online_marketplace_orders WHERE id=@Id AND tenant_id=@TenantId
                """, new { Id = onlineOrderId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));
            // The tenant filter in the query means an id owned by another tenant is also reported
            // as NotFound.
            if (o is null)
            {
                TransactionRetry.SafeRollback(tx);
                return new BridgeAcceptResult(BridgeStatus.NotFound, null, 0, null);
            }
            // The order already has a check, for example from an earlier commit that won a race.
            // The read-only transaction is committed and the existing check id is returned with
            // zero jobs, and nothing is signalled.
            if (o.CheckId is not null)
            {
                tx.Commit();
                return new BridgeAcceptResult(BridgeStatus.AlreadyAccepted, o.CheckId, 0, null);
            }
            // Orders in a terminal status are refused with a Conflict whose message names the
            // current status.
            if (OnlineOrderStatus.Terminal.Contains(o.NormalizedStatus))
            {
                TransactionRetry.SafeRollback(tx);
                return new BridgeAcceptResult(BridgeStatus.Conflict, null, 0,
                    $"Sipariş {o.NormalizedStatus} durumunda.");
            }

            var items = (await conn.QueryAsync<ItemCore>(new CommandDefinition(
                """
                SELECT id AS Id, line_no AS LineNo, provider_item_id AS ProviderItemId, provider_name AS ProviderName,
                       mapped_product_id AS MappedProductId, quantity AS Quantity, unit_price_minor AS UnitPriceMinor,
                       total_price_minor AS TotalPriceMinor, customer_note AS CustomerNote, vat_rate_bp AS VatRateBp
                  FROM online_marketplace_order_items WHERE order_id=@OrderId ORDER BY line_no
                """, new { OrderId = onlineOrderId }, transaction: tx, cancellationToken: ct))).ToList();
            // An order with no item rows yields Empty and writes nothing.
            if (items.Count == 0)
            {
                TransactionRetry.SafeRollback(tx);
                return new BridgeAcceptResult(BridgeStatus.Empty, null, 0, "Siparişte kalem yok.");
            }

            // Eşlenmiş ürünler tek IN sorgusuyla okunur.
            var productIds = items.Where(i => !string.IsNullOrEmpty(i.MappedProductId))
                .Select(i => i.MappedProductId!).Distinct(StringComparer.Ordinal).ToArray();
            // The query is skipped when no item has a mapped id. Deleted and placeholder products
            // are filtered out, but inactive ones are returned and treated as unmapped below.
            var products = productIds.Length == 0
                ? new Dictionary<string, ProductCore>(StringComparer.Ordinal)
                : (await conn.QueryAsync<ProductCore>(new CommandDefinition(
                    """
                    SELECT id AS Id, name AS Name, unit AS Unit, vat_rate_bp AS VatRateBp, tax_mode AS TaxMode, is_active AS IsActive
                      FROM products WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL AND is_online_placeholder=0
                    """, new { TenantId = scope.TenantId, Ids = productIds }, transaction: tx, cancellationToken: ct))
                ).ToDictionary(p => p.Id, StringComparer.Ordinal);

            // These settings give the default VAT rate for unmapped items and the kitchen-name
            // rule for mapped ones.
            var ups = await OnlineMarketplaceRepository.GetUnmappedSettingsAsync(
                conn, tx, scope.TenantId, scope.BranchId, ct);

            // Eşlenmemiş ya da pasif ürünlü kalem varsa bu kalemler online sistem ürününe bağlanır.
            string? canonicalPid;
            // An item needs the placeholder if its mapped id is null or empty, if its product was
            // not returned, or if that product is inactive. Only then is the placeholder looked
            // up, and a missing one throws, which rolls back the attempt.
            if (items.Any(i => !products.TryGetValue(i.MappedProductId ?? "", out var p) || p.IsActive == 0))
            {
                canonicalPid = await OnlinePlaceholderProduct.FindIdAsync(conn, tx, scope.TenantId, ct)
                    ?? throw new InvalidOperationException("Online sistem ürünü bulunamadı.");
            }
            else canonicalPid = null;

            var checkId = Ulid.NewUlid(now).ToString();
            // The check number is the count of this branch's checks on the business date plus one.
            var checkCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_checks WHERE branch_id=@BranchId AND business_date=" + _dialect.DateFromText("@BusinessDate"),
                new { BranchId = scope.BranchId, BusinessDate = businessDate }, transaction: tx, cancellationToken: ct));
            // Example: 7 existing checks gives "0008". D4 only pads, so a count of 9999 gives
            // "10000".
            var checkNo = (checkCount + 1).ToString("D4", CultureInfo.InvariantCulture);
            // The check is written as order source ThirdParty with one guest and row_version 1.
            // The OMO-CHK- request id ties it to this online order.
            await conn.ExecuteAsync(new CommandDefinition(
                $"""
                INSERT INTO restaurant_checks
                 (id, tenant_id, branch_id, terminal_id, check_no, business_date, check_type, order_source,
                  opened_by_user_id, customer_name_snapshot, customer_phone_snapshot, delivery_address_snapshot,
                  delivery_region_snapshot, note, guest_count, opened_at, client_request_id, row_version, collection_method)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @CheckNo, @BusinessDate, @CheckType, 'ThirdParty',
                  @UserId, @CustomerName, @CustomerPhone, @DeliveryAddress,
                  @DeliveryRegion, @Note, 1, @Now, @Crid, 1, @CollectionMethod)
                """, new
                {
                    Id = checkId, TenantId = scope.TenantId, BranchId = scope.BranchId, TerminalId = scope.TerminalId,
                    CheckNo = checkNo, BusinessDate = businessDate, CheckType = CheckTypeFor(o.OrderType),
                    UserId = scope.UserId,
                    CustomerName = o.CustomerName, CustomerPhone = o.CustomerPhone, DeliveryAddress = o.DeliveryAddress,
                    DeliveryRegion = o.DeliveryRegion,
                    Note = OrderNotes.Join(o.CustomerNote, o.RestaurantNote),
                    Now = now, Crid = "OMO-CHK-" + onlineOrderId,
                    // Kapıda ödemede tahsilat yöntemi; restoran teslim etmiyorsa NULL.
                    CollectionMethod = OnlineCollectionMethod(o.DeliveryOwner, o.PaymentStatus),
                }, transaction: tx, cancellationToken: ct));

            // Kalem birim fiyatları platform toplamına göre dağıtılır (modifiyer katkısı dahil).
            var mods = await OnlinePlatformTotals.LoadModifiersAsync(
                conn, tx, scope.TenantId, o.ProviderCode, onlineOrderId, ct);
            // Items and their modifiers are passed in list order, so plan.UnitPrices[ix] below
            // lines up with the item at the same index. mods is indexed by item id for every item.
            var plan = OnlinePlatformTotals.Build(
                items.Select(i => new OnlinePlatformTotals.PlatformItem(
                    i.Quantity, i.UnitPriceMinor, i.TotalPriceMinor,
                    mods[i.Id].Select(m => new OnlinePlatformTotals.PlatformModifier(
                        m.Quantity, m.UnitPriceMinor)).ToList())).ToList(),
                new OnlinePlatformTotals.PlatformOrder(
                    o.DiscountMinor, o.DeliveryFeeMinor, o.ServiceFeeMinor, o.TipMinor, o.TotalMinor));

            // Check line numbers are a fresh 1-based sequence and do not reuse the provider's
            // line_no.
            long lineSeq = 0;
            var unmappedLines = 0;
            // Eşlenmemiş kalem, platformdaki adıyla online sistem ürününe yazılır; platform
            // kalem kimliği external_item_ref'te saklanır.
            foreach (var (it, ix) in items.Select((it, ix) => (it, ix)))
            {
                // Uses the same test as the placeholder check above, so canonicalPid is set
                // whenever product is null here.
                var product = products.TryGetValue(it.MappedProductId ?? "", out var p)
                              && p.IsActive != 0 ? p : null;
                // Counts placeholder-backed lines for the BRIDGE_UNMAPPED_LINES audit row.
                unmappedLines += product is null ? 1 : 0;
                var pid = product?.Id ?? canonicalPid;
                // A blank provider name is replaced with a fixed label; a name that is present is
                // stored trimmed.
                var resolvedName = string.IsNullOrWhiteSpace(it.ProviderName) ? "Online ürün (eşlenmemiş)" : it.ProviderName.Trim();
                var productNameLocal = product?.Name ?? resolvedName;
                // Only mapped products get a kitchen name from the settings; unmapped lines store
                // null.
                var kitchenNameLocal = product is null ? null : ups.KitchenNameFor(product.Name, it.ProviderName);
                var line = ++lineSeq;
                var qty = new QuantityScaled(it.Quantity);
                // The unit price comes from the distribution plan, not from the provider's
                // UnitPriceMinor, so line totals follow the platform total.
                var unitPrice = new MoneyMinor(plan.UnitPrices[ix]);

                // Eşlenmemiş kalemde önce kalemin KDV oranı, yoksa ayarlardaki varsayılan oran.
                var lineVat = product is not null
                    ? new VatRateBp((int)product.VatRateBp)
                    : new VatRateBp((int)(it.VatRateBp ?? ups.VatRateBp));
                // Prices are treated as VAT-inclusive: VAT is extracted from gross and net is what
                // remains, so net plus vat always equals gross.
                var gross = MoneyMath.MultiplyByQuantity(unitPrice, qty);
                var vat = MoneyMath.ExtractVatFromGross(gross, lineVat);
                var net = gross - vat;

                var lineId = Ulid.NewUlid(now).ToString();
                // tax_mode is always written as 'inclusive', whatever the product's TaxMode. A
                // line without a product unit gets "ADET".
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO restaurant_check_lines
                     (id, check_id, line_no, product_id, product_name, quantity, unit, unit_price,
                      vat_rate_bp, tax_mode, line_net, vat_amount, line_total, note, added_by_user_id, row_version,
                      external_item_ref, kitchen_name)
                    VALUES
                     (@Id, @CheckId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,
                      @VatRateBp, 'inclusive', @LineNet, @VatAmount, @LineTotal, @Note, @UserId, 1,
                      @ExternalItemRef, @KitchenName)
                    """, new
                    {
                        Id = lineId, CheckId = checkId,
                        LineNo = line, ProductId = product?.Id ?? pid, ProductName = productNameLocal,
                        Quantity = qty.Scaled, Unit = product?.Unit ?? "ADET", UnitPrice = unitPrice.Minor,
                        VatRateBp = lineVat.BasisPoints, LineNet = net.Minor, VatAmount = vat.Minor,
                        LineTotal = gross.Minor, Note = it.CustomerNote, UserId = scope.UserId,
                        // Yalnız eşlenmemiş kalemde platform kalem kimliği.
                        ExternalItemRef = product is null ? it.ProviderItemId : null,
                        KitchenName = kitchenNameLocal,
                    }, transaction: tx, cancellationToken: ct));
                // Kalemin modifiyerleri bu adisyon satırına bağlanır.
                if (!plan.Legacy)
                    await OnlinePlatformTotals.InsertLineModifiersAsync(conn, tx,
                        lineId, mods[it.Id], qty.Scaled, now, ct);
            }

            // Platform iskontosu varsa iskonto kayıtları yüklenip adisyona uygulanır.
            var discounts = plan.PlatformDiscount > 0
                ? await OnlinePlatformTotals.LoadDiscountsAsync(conn, tx, scope.TenantId, onlineOrderId, ct)
                : null;
            await OnlinePlatformTotals.ApplyAsync(conn, tx, scope, _repo,
                onlineOrderId, o.ProviderCode, o.DisplayOrderId, checkId, plan, source, now, ct,
                discounts: discounts);
            // A mismatch is logged as a warning and the accept still commits; it is not treated as
            // an error.
            if (plan.Status == "MISMATCH")
                _log.LogWarning("Online sipariş {OrderId} ({Provider}): platform toplamı adisyonla eşitlenemedi — {Warning} Sipariş düşmez; ön ödeme platform tutarıyla ({Target}) yazılır, adisyon eşitlenene dek kapanmaz.",
                    onlineOrderId, o.ProviderCode, plan.Warning, plan.TargetTotal);

            // Fiyat dağıtımı sonrası başlık toplamı yeniden hesaplanır.
            await Drabeno.LocalCore.Restaurant.RestaurantOrderEndpoints.RecomputeTotalsAsync(
                conn, tx, _dialect, scope, checkId, now, ct);

            // Platformda önceden ödenmiş sipariş: ödeme adisyona harici tahsil edilmiş kart
            // ödemesi olarak yazılır.
            if (o.PaymentStatus == "PLATFORM_PREPAID")
            {
                // Legacy plans prepay the recomputed grand total; other plans prepay the platform
                // target total, which can differ from the check after a mismatch.
                var prepaidAmount = plan.Legacy
                    ? await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT grand_total FROM restaurant_checks WHERE id=@Id",
                        new { Id = checkId }, transaction: tx, cancellationToken: ct))
                    : plan.TargetTotal;
                // Stored as a CARD payment marked externally collected, with no change given. The
                // reference is provider code and provider order id joined by a colon.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO restaurant_check_payments
                     (id, tenant_id, branch_id, check_id, payment_kind, method, tendered_amount, applied_amount,
                      change_amount, received_by_user_id, reference, note, received_at, client_request_id, row_version, externally_collected)
                    VALUES
                     (@Id, @TenantId, @BranchId, @CheckId, 'Payment', 'CARD', @Amount, @Amount,
                      0, @UserId, @Reference, @Note, @Now, @Crid, 1, 1)
                    """, new
                    {
                        Id = Ulid.NewUlid(now).ToString(), TenantId = scope.TenantId, BranchId = scope.BranchId,
                        CheckId = checkId, Amount = prepaidAmount, UserId = scope.UserId,
                        Reference = o.ProviderCode + ":" + o.ProviderOrderId,
                        Note = "Platform ödemesi (önceden ödendi)", Now = now,
                        Crid = OnlineMarketplaceService.PrepaidPaymentRequestId(onlineOrderId),
                    }, transaction: tx, cancellationToken: ct));
                // Recomputed again so the header totals include the payment just inserted.
                await Drabeno.LocalCore.Restaurant.RestaurantOrderEndpoints.RecomputeTotalsAsync(
                    conn, tx, _dialect, scope, checkId, now, ct);
            }

            // Links the order to the new check inside the same transaction, so the link commits or
            // rolls back together with the check.
            await _repo.SetBridgeLinksAsync(conn, tx, scope.TenantId, onlineOrderId, checkId, null, now, ct);

            // Mutfağa gönder: aynı transaction içinde batch + print_jobs.
            var kd = await Drabeno.LocalCore.Restaurant.RestaurantOrderEndpoints.DispatchPendingLinesCoreAsync(
                conn, tx, scope, checkId, "OMO-KIT-" + onlineOrderId,
                _resolver, _dialect, _clock, ct, preMessages: null);
            // Job ids are only collected here; they are signalled by AcceptAsync after commit.
            jobIds.AddRange(kd.JobIds);

            // Aktarım başarılıysa sipariş hazırlanıyor durumuna geçer.
            if (OnlineOrderStateMachine.CanTransition(o.NormalizedStatus, "PREPARING"))
                await _repo.UpdateStatusAsync(conn, tx, scope.TenantId, onlineOrderId, "PREPARING", now, ct);

            // Provider kabul bildirimi → outbox. Sipariş zaten kabul aşamasındaysa platforma
            // tekrar kabul gönderilmez.
            if (!OnlineOrderStateMachine.IsAcceptedStage(o.NormalizedStatus))
            {
                // The row is read again after the status update, so the accept payload sees the
                // status as it now stands in this transaction.
                var ro = await ReloadOrderRowAsync(conn, tx, scope.TenantId, onlineOrderId, ct);
                var cmd = provider.BuildAccept(ro, prepMinutes);
                // The accept command is queued in the outbox rather than sent, so it is only
                // delivered if this transaction commits. Its request id is derived from the order
                // id.
                await _repo.EnqueueOutboxAsync(conn, tx, scope.TenantId, scope.BranchId, onlineOrderId,
                    o.ProviderCode, cmd.Command, cmd.PayloadJson,
                    "OMO-ACC-" + onlineOrderId, now, ct, o.HubBrandId);
            }

            // Orders already in an accepted stage are audited as BRIDGE_HUB_ACCEPTED, all others
            // as ACCEPT, matching whether an outbox accept was queued.
            await _repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, onlineOrderId,
                o.ProviderCode, OnlineOrderStateMachine.IsAcceptedStage(o.NormalizedStatus)
                    ? "BRIDGE_HUB_ACCEPTED" : "ACCEPT",
                null, checkId, source, scope.UserId, scope.TerminalId, now, ct);
            // The unmapped-line count is stored as invariant-culture text in the audit row.
            if (unmappedLines > 0)
                await _repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, onlineOrderId,
                    o.ProviderCode, "BRIDGE_UNMAPPED_LINES", null, unmappedLines.ToString(CultureInfo.InvariantCulture),
                    source, scope.UserId, scope.TerminalId, now, ct);

            tx.Commit();
            // Yan etkiler yalnız commit sonrası yayılır; idempotent dönüşler bunları kurmaz.
            committed.JobIds = jobIds;
            committed.CheckId = checkId;
            committed.BatchId = kd.BatchId;
            return new BridgeAcceptResult(BridgeStatus.Accepted, checkId, jobIds.Count, null);
        }
        catch
        {
            // Any failure rolls back and rethrows, letting the retry helper replay serialization
            // failures and pass other errors to the caller.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// QuerySingleAsync throws if the row is missing; within this transaction the order was already
    /// read above.
    /// </summary>
    private static async Task<OnlineOrderRow> ReloadOrderRowAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string orderId, CancellationToken ct)
        => await conn.QuerySingleAsync<OnlineOrderRow>(new CommandDefinition(
            """
            SELECT id AS "Id", provider_code AS "ProviderCode", provider_order_id AS "ProviderOrderId",
                   provider_store_id AS "ProviderStoreId", normalized_status AS "NormalizedStatus"
              FROM online_marketplace_orders WHERE tenant_id=@TenantId AND id=@Id
            """, new { TenantId = tenantId, Id = orderId }, transaction: tx, cancellationToken: ct));

    /// <summary>Sipariş tipi → adisyon tipi (Gel-Al = Takeaway, diğerleri Delivery).</summary>
    public static string CheckTypeFor(string orderType)
        => orderType == "PICKUP" ? "Takeaway" : "Delivery";

    /// <summary>
    /// Kapıda ödemede tahsilat yöntemi: yalnız teslimatı restoran yapıyorsa nakit/kart;
    /// aksi halde ya da ödeme platformdaysa <c>NULL</c>.
    /// </summary>
    public static string? OnlineCollectionMethod(string deliveryOwner, string paymentStatus)
        => deliveryOwner != "RESTAURANT" ? null
            : paymentStatus switch
            {
                "CASH_ON_DELIVERY" => "CASH",
                "CARD_ON_DELIVERY" => "CARD",
                _ => null,
            };

    /// <summary>
    /// Item row as read in line_no order. Id is the key into the modifier lookup, and Quantity is
    /// passed unchanged to QuantityScaled.
    /// </summary>
    private sealed class ItemCore
    {
        public string Id { get; set; } = "";
        public long LineNo { get; set; }
        public string? ProviderItemId { get; set; }
        public string ProviderName { get; set; } = "";
        public string? MappedProductId { get; set; }
        public long Quantity { get; set; }
        public long UnitPriceMinor { get; set; }
        public long TotalPriceMinor { get; set; }
        public string? CustomerNote { get; set; }
        /// <summary>
        /// Nullable so an unmapped item without its own rate falls back to the settings rate.
        /// </summary>
        public long? VatRateBp { get; set; }
    }

    /// <summary>
    /// Product row for mapped items. IsActive is numeric, with 0 meaning inactive, and TaxMode is
    /// read but not used by the bridge.
    /// </summary>
    private sealed class ProductCore
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "";
        public long VatRateBp { get; set; }
        public string TaxMode { get; set; } = "exclusive";
        public long IsActive { get; set; }
    }

    /// <summary>Transaction dışına taşınan commit sonucu — yeniden denemelerde tek commit kazanır.</summary>
    private sealed class Committed
    {
        /// <summary>
        /// Set only after commit; AcceptAsync needs both this and BatchId before it calls the
        /// caller display.
        /// </summary>
        public string? CheckId { get; set; }
        public string? BatchId { get; set; }
        /// <summary>
        /// Defaults to empty so AcceptAsync's signal loop does nothing when no attempt committed a
        /// new check.
        /// </summary>
        public IReadOnlyList<string> JobIds { get; set; } = [];
    }

    /// <summary>
    /// Order header row. A non-null CheckId means the order is already bridged, and
    /// NormalizedStatus drives the terminal, transition and accepted-stage checks.
    /// </summary>
    private sealed class OrderCore
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string? ConnectionId { get; set; }
        public string ProviderCode { get; set; } = "";
        public string ProviderOrderId { get; set; } = "";
        public string? DisplayOrderId { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? DeliveryAddress { get; set; }
        public string? DeliveryRegion { get; set; }
        public string? RestaurantNote { get; set; }
        public string? CustomerNote { get; set; }
        /// <summary>
        /// Only PLATFORM_PREPAID triggers a payment row; the delivery values feed the collection
        /// method.
        /// </summary>
        public string PaymentStatus { get; set; } = "UNKNOWN";
        public long DiscountMinor { get; set; }
        public long DeliveryFeeMinor { get; set; }
        public long ServiceFeeMinor { get; set; }
        public long TipMinor { get; set; }
        public long TotalMinor { get; set; }
        public string NormalizedStatus { get; set; } = "RECEIVED";
        public string? CheckId { get; set; }
        public string? DeliveryOwner { get; set; }
        public string? HubBrandId { get; set; }
        public string? OrderType { get; set; }
    }
}
