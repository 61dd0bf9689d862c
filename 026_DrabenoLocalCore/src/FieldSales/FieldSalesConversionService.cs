/*
 * Turns a field sales order into a real sale at checkout and keeps the order's status in step with
 * that sale's fiscal outcome. ConvertAsync checks the order and claims it by moving READY to
 * FISCAL_PENDING on a separate connection. It then builds a sale command from the order lines and
 * the payment, calls SalesService, and links the sale back to the order in one transaction
 * together with an event and an audit entry. ReleaseAbandonedSaleAsync unlinks a sale that the
 * sales service managed to abandon and records FISCAL_NOT_ISSUED, which changes the idempotency
 * key of the next conversion. MarkFiscalOutcomeAsync maps a later fiscal result onto the order.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Saha satış siparişini ödeme ile satışa dönüştürür (kasadaki ödeme akışı).
/// Saha siparişi satırları ProductId + adet + uygulanan fiyat taşıyordu; burada gerçek bir Sale üretilir ve sipariş
/// <c>sale_id</c> ile bu satışa bağlanır, <c>fiscal_status</c> satış akışının mali sonucuna göre güncellenir,
/// durum COMPLETED'a (mali başarı) ya da FISCAL_PENDING'e (mali başarısız) geçer. Sipariş
/// zaten dönüştürülmüşse (sale_id dolu) aynı satışı sade bir sonuç olarak döner, fiş yeniden basmaz/yazmaz.
/// </summary>
public sealed class FieldSalesConversionService
{
    /// <summary>
    /// Result of a conversion. WasAlreadyConverted is true when an existing linked or idempotently
    /// created sale is returned; on the normal path it carries the sales service's own
    /// WasAlreadyCreated flag.
    /// </summary>
    public sealed record ConversionResult(
        string OrderId,
        string SaleId,
        string? DocumentNo,
        long GrandTotal,
        string FiscalStatus,
        bool WasAlreadyConverted);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly SalesService _sales;
    private readonly FieldSalesAuditService _audit;

    public FieldSalesConversionService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        SalesService sales,
        FieldSalesAuditService audit)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _sales = sales;
        _audit = audit;
    }

    /// <summary>
    /// Checks are ordered so that an order that is already linked returns its sale before any
    /// status check. Because of this, a COMPLETED order with a sale_id still gets a result instead
    /// of a 409.
    /// </summary>
    public async Task<ConversionResult> ConvertAsync(
        AuthenticatedScope scope,
        string orderId,
        string method,
        CancellationToken ct)
    {
        // Only these three payment methods get past this check; anything else fails with 400
        // before the database is touched.
        if (method is not ("CASH" or "CARD" or "CREDIT"))
        {
            throw new FieldSalesValidationException("Geçersiz ödeme yöntemi.", "FIELD_SALES_INVALID_PAYMENT_METHOD", 400);
        }

        // A single timestamp is reused for the claim, the event row and updated_at, so all rows
        // written by this call carry the same time.
        DateTimeOffset now = _clock.GetUtcNow();
        // This connection serves the reads and the final linking transaction. The claim and its
        // release open their own connections and commit on their own, before and independently of
        // the sale.
        using (IDbConnection conn = _factory.Create())
        {
            conn.Open();
            // The lookup is filtered by tenant, so an order from another tenant looks like a
            // missing order (404) rather than a forbidden one.
            OrderConvRow? order = await conn.QuerySingleOrDefaultAsync<OrderConvRow>(
                new CommandDefinition(
                    """
SELECT id AS Id, branch_id AS BranchId, status AS Status, customer_id AS CustomerId,
       discount_total AS DiscountTotal, grand_total AS GrandTotal, sale_id AS SaleId
  FROM field_sales_orders WHERE id = @OrderId AND tenant_id = @TenantId
""", new { OrderId = orderId, TenantId = scope.TenantId }, cancellationToken: ct));
            if (order is null)
            {
                throw new FieldSalesValidationException("Sipariş bulunamadı.", "FIELD_SALES_ORDER_NOT_FOUND", 404);
            }
            if (order.BranchId != scope.BranchId)
            {
                throw new FieldSalesValidationException("Sipariş bu şubeye ait değil.", "FIELD_SALES_WRONG_BRANCH", 403);
            }
            // A non-empty sale_id means an earlier call already linked a sale. The stored sale
            // summary is returned and nothing new is created.
            if (!string.IsNullOrEmpty(order.SaleId))
            {
                // zaten dönüştürülmüş, mevcut satışı sade döndür.
                (string? documentNo, long grandTotal, string fiscalStatus) = await LoadSaleSummaryAsync(conn, order.SaleId!, ct);
                return new ConversionResult(orderId, order.SaleId!, documentNo, grandTotal, fiscalStatus, WasAlreadyConverted: true);
            }
            // Only READY (first attempt) and FISCAL_PENDING (a retry after a claim or a failed
            // fiscal step) may proceed.
            if (order.Status != "READY" && order.Status != "FISCAL_PENDING")
            {
                throw new FieldSalesValidationException(
                    $"Sipariş bu durumda satışa dönüştürülemez: {order.Status} (READY olmalı).", "FIELD_SALES_NOT_CONVERTIBLE", 409);
            }
            // CREDIT is the only method that passes a customer into the payment, so it cannot run
            // without one.
            if (method == "CREDIT" && string.IsNullOrEmpty(order.CustomerId))
            {
                throw new FieldSalesValidationException(
                    "Veresiye (CREDIT) satış için müşteri gerekir.", "FIELD_SALES_CREDIT_NEEDS_CUSTOMER", 400);
            }

            // Lines are read in line_no order, so the sale lines keep the order's line sequence.
            var lineData = (await conn.QueryAsync<LineConvRow>(new CommandDefinition(
                """
SELECT product_id AS ProductId, quantity AS Quantity, applied_price AS AppliedPrice,
       manual_discount AS ManualDiscount, barcode AS Barcode
  FROM field_sales_order_lines WHERE order_id = @OrderId ORDER BY line_no
""", new { OrderId = orderId }, cancellationToken: ct))).ToList();
            if (lineData.Count == 0)
            {
                throw new FieldSalesValidationException("Sipariş satırı yok.", "FIELD_SALES_EMPTY_ORDER", 400);
            }

            // Each line carries the price and manual discount that were already applied on the
            // order, passed as overrides instead of being priced again.
            var saleLines = lineData.Select(l => new CreateSaleLine(
                ProductId: l.ProductId,
                Quantity: new QuantityScaled(l.Quantity),
                UnitPriceOverride: new MoneyMinor(l.AppliedPrice),
                DiscountAmount: new MoneyMinor(l.ManualDiscount),
                SourceBarcode: l.Barcode)).ToList();

            long lineDiscountTotal = lineData.Sum(l => l.ManualDiscount);
            // The order-level discount is whatever part of the order's discount total is not
            // explained by line discounts, floored at zero. Example: DiscountTotal 500 with line
            // discounts 200 and 100 gives 200; line discounts totalling 600 give 0, not -100.
            long orderLevelDiscount = Math.Max(0, order.DiscountTotal - lineDiscountTotal);

            // A single payment covers the order's stored grand total, with no change given.
            var payment = new CreateSalePayment(
                Method: method,
                Amount: new MoneyMinor(order.GrandTotal),
                ChangeGiven: MoneyMinor.Zero,
                Reference: null,
                CustomerId: method == "CREDIT" ? order.CustomerId : null);

            bool deferUntilFiscal = await FiscalSaleFlow.IsDeferUntilFiscalEnabledAsync(conn, null, scope.TenantId, ct);

            // FISCAL_NOT_ISSUED events are written only by ReleaseAbandonedSaleAsync, so this
            // count is the number of sales already abandoned for this order.
            long priorFailures = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
SELECT COUNT(*) FROM field_sales_order_events WHERE order_id = @OrderId AND reason = 'FISCAL_NOT_ISSUED'
""", new { OrderId = orderId }, cancellationToken: ct));
            // The first attempt uses the order id itself as the idempotency key. After abandoned
            // sales, the key is derived from "FSRETRY" plus their count and the order id. Example:
            // one abandoned sale gives a key derived from "FSRETRY1", so the retry passes inputs
            // different from the abandoned attempt.
            string idempotencyKey = priorFailures == 0
                ? orderId
                : Ulid.Derive($"FSRETRY{priorFailures}", orderId);

            var saleCmd = new CreateSaleCommand(
                IdempotencyKey: idempotencyKey,
                TenantId: scope.TenantId,
                BranchId: scope.BranchId,
                TerminalId: scope.TerminalId,
                WarehouseId: scope.WarehouseId,
                UserId: scope.UserId,
                ShiftId: null,
                CustomerId: order.CustomerId,
                TotalDiscount: new MoneyMinor(orderLevelDiscount),
                Note: "Saha satış siparişi",
                Lines: saleLines,
                Payments: [payment],
                SaleChannel: "fieldsales",
                ExternalOrderRef: orderId,
                DeferUntilFiscal: deferUntilFiscal);

            // Stays false when the order was already FISCAL_PENDING. In that case no claim was
            // taken and nothing is released on failure.
            bool claimedFromReady = false;
            if (order.Status == "READY")
            {
                // Returns false if the order is already FISCAL_PENDING and throws 409 if it moved
                // to any other status. The committed claim keeps a concurrent call from claiming
                // the same READY order.
                claimedFromReady = await ClaimForFinalizeAsync(scope, orderId, now, ct);
            }

            SaleResult saleResult;
            try
            {
                // The catch filters below run before the stack unwinds. The first filter matching
                // decides which handler runs, so when a sale with the key's id exists, the claim
                // is not released.
                saleResult = await _sales.CreateSaleAsync(saleCmd, ct);
            }
            catch (Exception) when (SaleExists(conn, idempotencyKey, ct))
            {
                (string? documentNo, long grandTotal, string fiscalStatus) = await LoadSaleSummaryAsync(conn, idempotencyKey, ct);
                // A sale stored under the idempotency key means the sale was written despite the
                // exception. Its summary is returned as an existing conversion, and the order is
                // not linked here.
                return new ConversionResult(orderId, idempotencyKey, documentNo, grandTotal, fiscalStatus, WasAlreadyConverted: true);
            }
            catch when (claimedFromReady)
            {
                // The order goes back to READY only when this call made the claim, then the
                // original exception is rethrown.
                await ReleaseClaimAsync(scope, orderId, ct);
                throw;
            }

            // The link, the event and the audit entry commit together, so either all of them are
            // recorded or none are.
            using (IDbTransaction tx = conn.BeginTransaction())
            {
                // The guard requires an unlinked order that is already FISCAL_PENDING, so only one
                // concurrent caller can link a sale. Status stays FISCAL_PENDING whatever the
                // fiscal result; moving to COMPLETED is left to MarkFiscalOutcomeAsync.
                int affected = await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE field_sales_orders
   SET sale_id = @SaleId, fiscal_status = @FiscalStatus, status = @FiscalPending, updated_at = @Now
 WHERE id = @OrderId AND tenant_id = @TenantId AND sale_id IS NULL AND status = @FiscalPending
""",
                    new
                    {
                        SaleId = saleResult.SaleId,
                        FiscalStatus = saleResult.FiscalStatus,
                        FiscalPending = "FISCAL_PENDING",
                        Now = now.ToString("O"),
                        OrderId = orderId,
                        TenantId = scope.TenantId
                    }, transaction: tx, cancellationToken: ct));
                // With zero rows affected (already linked or status changed), no event or audit
                // row is written. The transaction still commits and the sale result is still
                // returned.
                if (affected > 0)
                {
                    // The next sequence number for the order is max(seq)+1, computed inside the
                    // transaction. Example: existing seq 1 and 2 give 3; no events give 1.
                    long eventSeq = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        @"SELECT COALESCE(MAX(seq),0)+1 FROM field_sales_order_events WHERE order_id=@OrderId",
                        new { OrderId = orderId }, transaction: tx, cancellationToken: ct));
                    // from_status is the status read at the start of the call, so after a fresh
                    // claim this event records READY again, even though the claim already logged
                    // READY→FISCAL_PENDING.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
INSERT INTO field_sales_order_events (id, order_id, seq, from_status, to_status, actor_user_id, device_id, reason, payload_json, created_at)
VALUES (@Id, @OrderId, @Seq, @From, @To, @Actor, NULL, NULL, @Payload, @Now)
""", new
                        {
                            Id = Ulid.NewUlid(now),
                            OrderId = orderId,
                            Seq = eventSeq,
                            From = order.Status,
                            To = "FISCAL_PENDING",
                            Actor = scope.UserId,
                            Payload = "{\"saleId\":\"" + saleResult.SaleId + "\"}",
                            Now = now.ToString("O")
                        }, transaction: tx, cancellationToken: ct));
                    await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(
                        scope.TenantId, scope.BranchId, scope.UserId, "ORDER_CONVERTED_TO_SALE", "field_sales_order", orderId,
                        null, "{\"saleId\":\"" + saleResult.SaleId + "\"}", null, null, null, null, null, true, null), ct);
                }
                tx.Commit();
            }

            // The returned values come from the sales service, not re-read from the database.
            return new ConversionResult(orderId, saleResult.SaleId, saleResult.DocumentNo, saleResult.GrandTotal.Minor, saleResult.FiscalStatus, saleResult.WasAlreadyCreated);
        }
    }

    /// <summary>
    /// Finalize claim: READY → FISCAL_PENDING atomik transition. Aynı sipariş için
    /// eşzamanlı ikinci bir convert çağrısı READY'de göremeyeceği için ikisi de mali beyanı tetiklemeden
    /// reddedilir. Başarısız convert (mali başarısızlık) salesservice'in mevcut akışı içinde sürdüğü için
    /// FISCAL_PENDING claim sonrasında durmuş olsa bile fiş hala READY'ye geri çekilmez — mevcut FISCAL_PENDING
    /// çıktısı olay defterine ve review/cancel akışına bırakılır (cancel yalnızca fiş hiç yazılmadıysa
    /// izinli). Bu noktada yalnızca <c>field_sales_orders.sale_id IS NULL</c> bakılır; gate'in gerçek mali durumu
    /// salesservice'in döndürdüğü sonuçta netleşir.
    /// </summary>
    private async Task<bool> ClaimForFinalizeAsync(AuthenticatedScope scope, string orderId, DateTimeOffset now, CancellationToken ct)
    {
        using (IDbConnection conn = _factory.Create())
        {
            conn.Open();
            using (IDbTransaction tx = conn.BeginTransaction())
            {
                // The status and sale_id guards make this a compare-and-set: only one caller can
                // move a given READY, unlinked order to FISCAL_PENDING.
                int affected = await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE field_sales_orders SET status = @FiscalPending, updated_at = @Now
 WHERE id = @OrderId AND tenant_id = @TenantId AND status = @Ready AND sale_id IS NULL
""",
                    new
                    {
                        FiscalPending = "FISCAL_PENDING",
                        Ready = "READY",
                        Now = now.ToString("O"),
                        OrderId = orderId,
                        TenantId = scope.TenantId
                    }, transaction: tx, cancellationToken: ct));
                // Zero rows means the order was not READY and unlinked at update time. The current
                // status is read back to tell a harmless race from a blocking one.
                if (affected == 0)
                {
                    // Başkası claim etmiş veya durum başka bir işlemle değişmiş.
                    string? currentStatus = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT status FROM field_sales_orders WHERE id = @OrderId AND tenant_id = @TenantId",
                        new { OrderId = orderId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));
                    tx.Commit();
                    // A FISCAL_PENDING order can still be converted, so the caller continues but
                    // records that it holds no claim.
                    if (currentStatus == "FISCAL_PENDING")
                    {
                        // Sipariş zaten FISCAL_PENDING — claim edilmeden devam edilir.
                        return false;
                    }
                    throw new FieldSalesValidationException("Sipariş durumu bu sırada başka bir işlemle değişti (iptal ya da red).", "FIELD_SALES_CONCURRENT_TRANSITION", 409);
                }
                // The FINALIZE_STARTED event is written in the same transaction as the status
                // change, so a claim is never committed without its event.
                await InsertEventAsync(conn, tx, orderId, "READY", "FISCAL_PENDING", scope.UserId, "FINALIZE_STARTED", null, now, ct);
                tx.Commit();
                return true;
            }
        }
    }

    /// <summary>
    /// Claim sonrası beklenmedik bir hata oluşursa (ör. ödeme reddi, restoran modu) sipariş READY'ye geri
    /// çekilir — mali olay yoktur, güvenli geri alma.
    /// </summary>
    private async Task ReleaseClaimAsync(AuthenticatedScope scope, string orderId, CancellationToken ct)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        using (IDbConnection conn = _factory.Create())
        {
            conn.Open();
            using (IDbTransaction tx = conn.BeginTransaction())
            {
                // The rollback applies only while the order is still FISCAL_PENDING and unlinked.
                // An order that has since received a sale_id is left alone.
                int affected = await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE field_sales_orders SET status = @Ready, updated_at = @Now
 WHERE id = @OrderId AND tenant_id = @TenantId AND status = @FiscalPending AND sale_id IS NULL
""",
                    new
                    {
                        FiscalPending = "FISCAL_PENDING",
                        Ready = "READY",
                        Now = now.ToString("O"),
                        OrderId = orderId,
                        TenantId = scope.TenantId
                    }, transaction: tx, cancellationToken: ct));
                // The FINALIZE_FAILED event is written only when the status was actually reverted.
                if (affected > 0)
                {
                    await InsertEventAsync(conn, tx, orderId, "FISCAL_PENDING", "READY",
                        scope.UserId, "FINALIZE_FAILED", null, now, ct);
                }
                tx.Commit();
            }
        }
    }

    /// <summary>
    /// Shared event writer for claim and release. The sequence is max(seq)+1 per order, read in the
    /// caller's transaction, and device_id is always NULL.
    /// </summary>
    private static async Task InsertEventAsync(
        IDbConnection conn,
        IDbTransaction tx,
        string orderId,
        string from,
        string to,
        string actor,
        string? reason,
        string? payload,
        DateTimeOffset now,
        CancellationToken ct)
    {
        long eventSeq = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COALESCE(MAX(seq),0)+1 FROM field_sales_order_events WHERE order_id=@OrderId",
            new { OrderId = orderId }, transaction: tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            """
INSERT INTO field_sales_order_events (id, order_id, seq, from_status, to_status, actor_user_id, device_id, reason, payload_json, created_at)
VALUES (@Id, @OrderId, @Seq, @From, @To, @Actor, NULL, @Reason, @Payload, @Now)
""", new
            {
                Id = Ulid.NewUlid(now),
                OrderId = orderId,
                Seq = eventSeq,
                From = from,
                To = to,
                Actor = actor,
                Reason = reason,
                Payload = payload,
                Now = now.ToString("O")
            }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Fiş gerçekten hiç yazılmadıysa satış terk edilir: sipariş FISCAL_PENDING öncesindeki durumuna
    /// (bulunamazsa READY) geri döner, FISCAL_NOT_ISSUED olayı yazılır. Kullanıcı iptal veya "tekrar dene"
    /// ile akışı yönetebilir. Satış terk edilemezse sipariş değişmez.
    /// </summary>
    public async Task<bool> ReleaseAbandonedSaleAsync(AuthenticatedScope scope, string orderId, string saleId, CancellationToken ct)
    {
        // The sales service decides first. When it refuses, the order is not touched and false is
        // returned.
        bool abandoned = await _sales.AbandonUnfiscalizedSaleAsync(saleId, ct);
        if (!abandoned)
        {
            return false;
        }

        DateTimeOffset now = _clock.GetUtcNow();
        using (IDbConnection conn = _factory.Create())
        {
            conn.Open();
            using (IDbTransaction tx = conn.BeginTransaction())
            {
                // FISCAL_PENDING'e geçmeden önceki durumu event defterinden okur — hardcoded READY yerine.
                string? previousStatus = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    @"SELECT from_status FROM field_sales_order_events
 WHERE order_id = @OrderId AND to_status = @FiscalPending
 ORDER BY seq DESC LIMIT 1",
                    new { OrderId = orderId, FiscalPending = "FISCAL_PENDING" }, transaction: tx, cancellationToken: ct));
                // Falls back to READY when no event ever moved the order to FISCAL_PENDING.
                // Example: a latest such event with from_status READY also gives READY.
                string toStatus = previousStatus ?? "READY";

                // Matching on sale_id changes only the order still linked to this exact sale.
                // Clearing sale_id lets a later ConvertAsync build a new sale.
                int affected = await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE field_sales_orders
   SET sale_id = NULL, fiscal_status = NULL, status = @ToStatus, updated_at = @Now
 WHERE id = @OrderId AND tenant_id = @TenantId AND sale_id = @SaleId
""",
                    new { ToStatus = toStatus, Now = now.ToString("O"), OrderId = orderId, TenantId = scope.TenantId, SaleId = saleId }, transaction: tx, cancellationToken: ct));
                // Without a matching order no event is written. The sale stays abandoned by the
                // earlier call, and the method returns false.
                if (affected > 0)
                {
                    long eventSeq = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        @"SELECT COALESCE(MAX(seq),0)+1 FROM field_sales_order_events WHERE order_id=@OrderId",
                        new { OrderId = orderId }, transaction: tx, cancellationToken: ct));
                    // The FISCAL_NOT_ISSUED reason written here is what ConvertAsync counts to
                    // derive its next idempotency key.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
INSERT INTO field_sales_order_events (id, order_id, seq, from_status, to_status, actor_user_id, device_id, reason, payload_json, created_at)
VALUES (@Id, @OrderId, @Seq, @From, @To, @Actor, NULL, @Reason, @Payload, @Now)
""", new
                        {
                            Id = Ulid.NewUlid(now),
                            OrderId = orderId,
                            Seq = eventSeq,
                            From = "FISCAL_PENDING",
                            To = toStatus,
                            Actor = scope.UserId,
                            Reason = "FISCAL_NOT_ISSUED",
                            Payload = "{\"abandonedSaleId\":\"" + saleId + "\"}",
                            Now = now.ToString("O")
                        }, transaction: tx, cancellationToken: ct));
                    await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(
                        scope.TenantId, scope.BranchId, scope.UserId, "SALE_ABANDONED_NO_FISCAL", "field_sales_order", orderId,
                        null, "{\"abandonedSaleId\":\"" + saleId + "\"}", null, null, null, null, null, false, null), ct);
                }
                tx.Commit();
                return affected > 0;
            }
        }
    }

    /// <summary>FiscalDelivery akışı gerçek fiş sonucunu söylediğinde sipariş durumunu eşler.</summary>
    public async Task MarkFiscalOutcomeAsync(AuthenticatedScope scope, string orderId, string fiscalStatus, bool completed, CancellationToken ct)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        using (IDbConnection conn = _factory.Create())
        {
            conn.Open();
            using (IDbTransaction tx = conn.BeginTransaction())
            {
                // A completed outcome also stamps fiscalized_at and completed_at. Otherwise the
                // order is only kept at FISCAL_PENDING with the new fiscal status.
                string newStatus = completed ? "COMPLETED" : "FISCAL_PENDING";
                string fiscalizedAt = completed ? ", fiscalized_at = @Now, completed_at = @Now" : "";
                // The update has no status or sale guard, so any order of the tenant with this id
                // takes the given outcome.
                await conn.ExecuteAsync(new CommandDefinition(
                    $"UPDATE field_sales_orders SET fiscal_status = @FiscalStatus, status = @ToStatus, updated_at = @Now{fiscalizedAt} WHERE id = @OrderId AND tenant_id = @TenantId",
                    new { FiscalStatus = fiscalStatus, ToStatus = newStatus, Now = now.ToString("O"), OrderId = orderId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));
                // The audit entry is written even if the update matched no row, and its success
                // flag equals completed.
                await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(
                    scope.TenantId, scope.BranchId, scope.UserId, completed ? "FISCAL_SUCCEEDED" : "FISCAL_FAILED", "field_sales_order", orderId,
                    null, "{\"fiscalStatus\":\"" + fiscalStatus + "\"}", null, null, null, null, null, completed, null), ct);
                tx.Commit();
            }
        }
    }

    /// <summary>
    /// Used inside an exception filter, so it runs synchronously. Any query failure returns false,
    /// which lets the exception fall through to the next handler.
    /// </summary>
    private static bool SaleExists(IDbConnection conn, string saleId, CancellationToken ct)
    {
        try
        {
            long n = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM sales WHERE id=@Id", new { Id = saleId });
            return n > 0;
        }
        catch
        {
            return false;
        }
    }

    private async Task<(string? DocumentNo, long GrandTotal, string FiscalStatus)> LoadSaleSummaryAsync(
        IDbConnection conn, string saleId, CancellationToken ct)
    {
        SaleSummaryRow? row = await conn.QuerySingleOrDefaultAsync<SaleSummaryRow>(new CommandDefinition(
            """
SELECT document_no AS DocumentNo, grand_total AS GrandTotal, fiscal_status AS FiscalStatus FROM sales WHERE id = @Id
""", new { Id = saleId }, cancellationToken: ct));
        // A missing sale gives no document number, a total of zero and "NotRequired" as the fiscal
        // status.
        return (row?.DocumentNo, row?.GrandTotal ?? 0, row?.FiscalStatus ?? "NotRequired");
    }

    /// <summary>
    /// Dapper fills these rows through the column aliases in the SELECT statements above; the
    /// property names must match those aliases.
    /// </summary>
    private sealed class OrderConvRow
    {
        public string Id { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string Status { get; set; } = "";
        public string? CustomerId { get; set; }
        public long DiscountTotal { get; set; }
        public long GrandTotal { get; set; }
        public string? SaleId { get; set; }
    }

    private sealed class LineConvRow
    {
        public string ProductId { get; set; } = "";
        public long Quantity { get; set; }
        public long AppliedPrice { get; set; }
        public long ManualDiscount { get; set; }
        public string? Barcode { get; set; }
    }

    private sealed class SaleSummaryRow
    {
        public string? DocumentNo { get; set; }
        public long GrandTotal { get; set; }
        /// <summary>
        /// Starts with the same "NotRequired" value that LoadSaleSummaryAsync uses when no row is
        /// found.
        /// </summary>
        public string FiscalStatus { get; set; } = "NotRequired";
    }
}
