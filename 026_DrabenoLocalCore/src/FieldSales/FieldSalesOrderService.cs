/*
 * Creates, edits, moves through statuses and reads field sales orders, with each public call
 * opening its own connection from the factory. Creation validates the input, loads effective
 * prices and a customer snapshot, builds the priced lines and totals, and applies the tenant
 * policy checks. It then writes the order header, its lines, status events and an audit entry in
 * one transaction. Three concurrency rules apply: a caller-chosen ULID makes creates idempotent, a
 * revision number guards draft edits, and each status change is an UPDATE that only succeeds from
 * the status that was read. Money is integer kuruş, quantities are thousandths of a unit, and tax
 * rates are basis points.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Holds only its injected dependencies and keeps no per-order state, so one instance can serve
/// concurrent calls. Every timestamp it writes comes from the injected clock, formatted as an
/// ISO-8601 "O" string.
/// </summary>
public sealed class FieldSalesOrderService
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies database-specific SQL fragments for boolean-to-int, long casts and timestamp/text
    /// conversion, which are spliced into the query text.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// The only time source here: order dates, event times, update stamps and new ULIDs are all
    /// derived from it.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Audit rows are written through this service on the caller's connection and transaction, so
    /// they commit or roll back together with the order change.
    /// </summary>
    private readonly FieldSalesAuditService _audit;

    public FieldSalesOrderService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        FieldSalesAuditService audit)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _audit = audit;
    }

    // --- tenant satış politikası ----------------------------------------------

    /// <summary>Tenant satış politikası: iskonto tavanı (<c>MaxPercent</c>, 0–100),
    /// birim fiyat değiştirme yetkisi, stok/kredi limiti politikası (WARN/BLOCK),
    /// mağaza onayı gerekliliği ve aracın depo kimliği.</summary>
    public sealed record DiscountPolicy(
        long MaxPercent,
        bool CanOverride,
        bool CanOverridePrice = false,
        string StockPolicy = "WARN",
        string CreditLimitPolicy = "WARN",
        bool RequireStoreApproval = true,
        string? WarehouseId = null);

    /// <summary>İskonto tavanı kontrolü — <c>CanOverride</c> true ise sınır yok.
    /// Toplam iskonto = liste toplamı − genel toplam; matrah = tüm satırların
    /// liste fiyatı × miktar toplamı. Pay → yüzde, tam sayı.</summary>
    private static void EnsureDiscountWithinPolicy(
        IReadOnlyList<ComputedLine> lines, Totals totals, DiscountPolicy? policy)
    {
        // No policy, a MaxPercent of zero or below, or CanOverride all mean no ceiling at all, so
        // MaxPercent 0 disables the check rather than forbidding discounts.
        if (policy is null || policy.MaxPercent <= 0 || policy.CanOverride) return;
        // The base is each line at list price, not applied price, so an override below list counts
        // as discount. Example: list 1000 kuruş × 2500 (2.5 units) gives 2500.
        long listTotal = lines.Sum(l => l.ListPrice * l.Quantity / 1000);
        long discount = listTotal - totals.GrandTotal;
        // This avoids dividing by zero. It also skips the check when the grand total is at or
        // above list value, for example when overrides raise the price.
        if (listTotal <= 0 || discount <= 0) return;
        // Integer division truncates: a discount of 500 on a list total of 2500 gives 20; 499
        // gives 19, which passes a MaxPercent of 19.
        long percent = discount * 100 / listTotal;
        if (percent > policy.MaxPercent)
            throw new FieldSalesValidationException(
                $"İskonto tavanı aşıldı (%{percent} > %{policy.MaxPercent}). Yönetici onayı gerekir.",
                "FIELD_SALES_DISCOUNT_LIMIT", StatusCodes.Status403Forbidden);
    }

    /// <summary>Birim fiyat override'ı (<c>applied_price</c> ≠ <c>list_price</c>) satışçının
    /// <c>CanOverridePrice</c> yetkisine tabi — yetki yoksa reddet.</summary>
    private static void EnsurePriceOverrideAllowed(IReadOnlyList<ComputedLine> lines,
        DiscountPolicy? policy)
    {
        // A null policy or CanOverridePrice lets any applied price through; this runs before the
        // discount check, so a forbidden override is reported first.
        if (policy is null || policy.CanOverridePrice) return;
        // Any difference counts, above or below list; the applied price is UnitPriceOverride when
        // given, otherwise the effective price used as list price.
        if (lines.Any(l => l.AppliedPrice != l.ListPrice))
            throw new FieldSalesValidationException(
                "Birim fiyatı değiştirme yetkiniz yok; liste fiyatı uygulanır.",
                "FIELD_SALES_PRICE_OVERRIDE_FORBIDDEN", StatusCodes.Status403Forbidden);
    }

    // --- stok + kredi limiti politikası ---------------------------------------

    /// <summary>Stok + kredi limiti kontrolü. Tenant politikası
    /// (<c>StockPolicy</c>/<c>CreditLimitPolicy</c>): WARN uyarı döner,
    /// BLOCK 409 ile engeller.
    /// N+1 kaçınılır: tüm ürünlerin stok toplamı tek sorguda.</summary>
    private async Task<List<string>> CheckStockAndCreditAsync(
        IDbConnection conn, AuthenticatedScope scope, string? warehouseId, string? customerId,
        IReadOnlyList<ComputedLine> lines, Totals totals, DiscountPolicy? policy, CancellationToken ct)
    {
        var warnings = new List<string>();
        // Without a policy neither stock nor credit is checked, and the caller gets an empty
        // warning list.
        if (policy is null) return warnings;

        // Stok: izlenen ürünlerin ilgili depodaki toplam stoğu.
        string stockPolicy = policy.StockPolicy;
        // Any StockPolicy other than exactly "BLOCK" or "WARN" skips the stock check.
        if (stockPolicy is "BLOCK" or "WARN")
        {
            // One query for all distinct products. Each row carries its summed stock for the scope
            // branch and the chosen warehouse, or 0 when there are no snapshots.
            var ids = lines.Select(l => l.ProductId).Distinct().ToList();
            var stockRows = await conn.QueryAsync<StockRow>(new CommandDefinition(
                $@"SELECT p.id AS ProductId, p.name AS Name, {_dialect.BoolAsInt("p.track_stock")} AS TrackStock,
       {_dialect.AsLong("COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss WHERE ss.tenant_id = p.tenant_id AND ss.branch_id = @BranchId AND ss.warehouse_id = @WarehouseId AND ss.product_id = p.id), 0)")} AS Stock
  FROM products p
 WHERE p.tenant_id = @TenantId AND p.id IN @Ids",
                new { scope.TenantId, scope.BranchId, WarehouseId = warehouseId, Ids = ids },
                cancellationToken: ct));
            var stockMap = stockRows.ToDictionary(r => r.ProductId);
            // Grouping sums quantities when the same product appears on several lines. Example:
            // lines of 1500 and 1000 request 2500 against stock 2000, which is short.
            foreach (var group in lines.GroupBy(l => l.ProductId))
            {
                // Products the query did not return are skipped here; BuildLines has already
                // rejected unknown products before this runs.
                if (!stockMap.TryGetValue(group.Key, out var row)) continue;
                if (row.TrackStock == 0) continue; // izlenmeyen ürünün stoğu güvenilir değil
                long requested = group.Sum(l => l.Quantity);
                // Both sides are in thousandths; the message divides by 1000 to show units with up
                // to three decimals.
                if (requested > row.Stock)
                {
                    string message =
                        $"Yetersiz stok: {row.Name} (istenen {requested / 1000m:0.###}, mevcut {row.Stock / 1000m:0.###}).";
                    // BLOCK stops at the first short product with a 409; WARN keeps going and
                    // collects one message per short product.
                    if (policy.StockPolicy == "BLOCK")
                        throw new FieldSalesValidationException(message,
                            "FIELD_SALES_INSUFFICIENT_STOCK", StatusCodes.Status409Conflict);
                    warnings.Add(message);
                }
            }
        }

        // Kredi limiti: hesaplanan bakiye (CariLedger.GetBakiyeKurusAsync) + sipariş
        // genel toplamı, cari_hesap.credit_limit_kurus ile karşılaştırılır.
        string creditPolicy = policy.CreditLimitPolicy;
        // Needs both a recognised policy and a customer id; orders without a customer are never
        // credit-checked.
        if ((creditPolicy is "BLOCK" or "WARN") && !string.IsNullOrWhiteSpace(customerId))
        {
            long? limit = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT credit_limit_kurus FROM cari_hesap WHERE id = @Id AND tenant_id = @TenantId",
                new { Id = customerId, scope.TenantId },
                cancellationToken: ct));
            // A missing row, a NULL limit or a limit of zero or less means no limit.
            if (limit is > 0)
            {
                // The ledger balance is read on this connection without a transaction. Example:
                // balance 50000 + order 20000 = 70000 > limit 60000 kuruş, so it is reported.
                long balance = await CariLedger.GetBakiyeKurusAsync(conn, null, customerId, ct);
                // Only the new order's grand total is added; other open orders that have not
                // reached the ledger are not counted here.
                if (balance + totals.GrandTotal > limit.Value)
                {
                    string message =
                        $"Kredi limiti aşılıyor (bakiye {balance / 100m:0.00} ₺ + sipariş {totals.GrandTotal / 100m:0.00} ₺ > limit {limit.Value / 100m:0.00} ₺).";
                    if (policy.CreditLimitPolicy == "BLOCK")
                        throw new FieldSalesValidationException(message,
                            "FIELD_SALES_CREDIT_LIMIT", StatusCodes.Status409Conflict);
                    warnings.Add(message);
                }
            }
        }

        // Warnings are returned only to CreateAsync's caller. They are not stored on the order.
        return warnings;
    }

    // --- create ---------------------------------------------------------------

    public async Task<CreateResult> CreateAsync(AuthenticatedScope scope, CreateFieldSalesOrderCommand cmd,
        DiscountPolicy? discountPolicy, CancellationToken ct)
    {
        // All input validation happens before a connection is opened, so malformed requests cost
        // no database work.
        if (cmd.Lines.Count == 0)
            throw new FieldSalesValidationException("Sipariş en az bir satır içermelidir.",
                "FIELD_SALES_EMPTY_ORDER", StatusCodes.Status400BadRequest);
        // A null UnitPriceOverride passes, because the "is < 0" pattern only matches a non-null
        // negative value; zero quantity is rejected.
        if (cmd.Lines.Any(l => l.Quantity <= 0 || l.ManualDiscount < 0 || l.UnitPriceOverride is < 0))
            throw new FieldSalesValidationException("Geçersiz satır miktarı/fiyatı/iskontosu.",
                "FIELD_SALES_INVALID_LINE", StatusCodes.Status400BadRequest);
        if (cmd.OrderDiscount < 0)
            throw new FieldSalesValidationException("Sipariş iskontosu negatif olamaz.",
                "FIELD_SALES_INVALID_DISCOUNT", StatusCodes.Status400BadRequest);

        // One instant serves as order date, created/updated/submitted stamps, the generated ULID
        // and every event row of this create.
        var now = _clock.GetUtcNow();
        string orderId;
        // A caller-supplied id is what makes retries idempotent: a resend with the same ULID finds
        // the stored order instead of creating a second one.
        if (cmd.OrderId is not null)
        {
            if (!Ulid.IsValid(cmd.OrderId))
                throw new FieldSalesValidationException("Sipariş kimliği geçerli bir ULID olmalıdır.",
                    "FIELD_SALES_INVALID_ORDER_ID", StatusCodes.Status400BadRequest);
            orderId = cmd.OrderId;
        }
        else orderId = Ulid.NewUlid(now);

        using var conn = _factory.Create();
        conn.Open();

        // A replay returns the stored order before prices, policy or stock are evaluated again, so
        // later price changes do not alter it.
        var existing = await ReadOrderAsync(conn, null, scope.TenantId, orderId, ct);
        if (existing is not null) return ExistingForCreate(existing, scope);

        // Product prices depend on the customer through its price list, so they are loaded per
        // customer.
        var products = await LoadProductsAsync(conn, null, scope.TenantId, scope.BranchId, cmd.CustomerId,
            cmd.Lines.Select(l => l.ProductId).Distinct().ToList(), ct);
        var customer = await LoadCustomerSnapshotAsync(conn, scope.TenantId, cmd.CustomerId, ct);
        var (customerName, customerAddress) = customer;

        // BuildLines throws for any product not returned, including deleted ones, before totals or
        // policy checks run.
        var lines = BuildLines(cmd.Lines, products);
        var totals = ComputeTotals(lines, cmd.OrderDiscount);
        EnsurePriceOverrideAllowed(lines, discountPolicy);
        EnsureDiscountWithinPolicy(lines, totals, discountPolicy);
        // Aracın deposu (policy.WarehouseId) doluysa stok kontrolü onu kullanır.
        string? warehouseId = discountPolicy?.WarehouseId ?? scope.WarehouseId;
        // Stock and credit are checked only for orders submitted right away; drafts are saved
        // without these checks or warnings.
        var warnings = cmd.SubmitImmediately
            ? await CheckStockAndCreditAsync(conn, scope, warehouseId, cmd.CustomerId, lines, totals, discountPolicy, ct)
            : new List<string>();

        // Takes the first non-null price list id among the loaded products; it is NULL when no
        // line was priced from a customer price list.
        string? priceListId = products.Values.Select(p => p.PriceListId).FirstOrDefault(id => id is not null);
        // Politika mağaza onayı istemiyorsa hemen gönderilen sipariş doğrudan
        // ACCEPTED olarak kaydedilir.
        bool autoAccept = cmd.SubmitImmediately && discountPolicy is not null
            && !discountPolicy.RequireStoreApproval;
        // Example: SubmitImmediately with a policy whose RequireStoreApproval is false gives
        // ACCEPTED. Without a policy it gives SUBMITTED, and a non-immediate create gives DRAFT.
        var status = autoAccept ? "ACCEPTED"
            : cmd.SubmitImmediately ? "SUBMITTED"
            : "DRAFT";
        // Takes the last six characters of the ULID, which come from its random part, e.g. "SF-"
        // plus those six characters.
        string orderNo = "SF-" + orderId[^6..];

        try
        {
            // Header, lines, events and audit commit together; an exception disposes the
            // transaction uncommitted and nothing of the order remains.
            using var tx = conn.BeginTransaction();

            // revision starts at 1 and idempotency_key repeats the order id. Submitted_at is set
            // only for an immediate submit, and sale/fiscal columns start NULL.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO field_sales_orders
    (id, tenant_id, branch_id, warehouse_id, salesperson_user_id, field_device_id,
     customer_id, customer_name_snapshot, customer_address_snapshot, price_list_id, currency,
     order_no, order_date, requested_delivery_date, status, subtotal, discount_total, tax_total,
     grand_total, customer_note, internal_note, credit_limit_approved_by, revision, idempotency_key,
     sale_id, fiscal_status, fiscalized_at, sale_channel, source, payload_version,
     created_at, updated_at, submitted_at)
VALUES
    (@Id, @TenantId, @BranchId, @WarehouseId, @UserId, @FieldDeviceId,
     @CustomerId, @CustomerName, @CustomerAddress, @PriceListId, @Currency,
     @OrderNo, @OrderDate, @RequestedDeliveryDate, @Status, @Subtotal, @DiscountTotal, @TaxTotal,
     @GrandTotal, @CustomerNote, @InternalNote, NULL, 1, @Id,
     NULL, NULL, NULL, 'fieldsales', @Source, 1,
     @Now, @Now, @SubmittedAt)",
                new
                {
                    Id = orderId,
                    scope.TenantId, scope.BranchId, WarehouseId = warehouseId,
                    UserId = scope.UserId, cmd.FieldDeviceId,
                    CustomerId = cmd.CustomerId, CustomerName = customerName, CustomerAddress = customerAddress,
                    PriceListId = priceListId, Currency = "TRY", OrderNo = orderNo,
                    OrderDate = now.ToString("O"), RequestedDeliveryDate = cmd.RequestedDeliveryDate,
                    Status = status,
                    totals.Subtotal, totals.DiscountTotal, TaxTotal = totals.TaxTotal, totals.GrandTotal,
                    CustomerNote = cmd.CustomerNote, InternalNote = cmd.InternalNote,
                    Source = cmd.Source,
                    Now = now.ToString("O"),
                    SubmittedAt = cmd.SubmitImmediately ? now.ToString("O") : null,
                },
                transaction: tx, cancellationToken: ct));

            // The INSERT has no accepted_at column, so an auto-accepted order gets its accepted_at
            // stamp by this second statement in the same transaction.
            if (autoAccept)
            {
                // Otomatik kabulde accepted_at da yazılır.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE field_sales_orders SET accepted_at = @Now WHERE id = @Id",
                    new { Now = now.ToString("O"), Id = orderId },
                    transaction: tx, cancellationToken: ct));
            }

            // Lines are numbered from 1 in request order.
            await InsertLinesAsync(conn, tx, orderId, lines, ct);

            // The event history always records the full path, DRAFT first, then SUBMITTED (seq 2),
            // then ACCEPTED (seq 3). This holds even when the header is written straight into a
            // later status, so a later transition continues from seq 2, 3 or 4.
            await InsertEventAsync(conn, tx, orderId, 1, null, "DRAFT", scope.UserId, cmd.FieldDeviceId, null, now, ct);
            if (cmd.SubmitImmediately)
                await InsertEventAsync(conn, tx, orderId, 2, "DRAFT", "SUBMITTED", scope.UserId, cmd.FieldDeviceId, null, now, ct);
            if (autoAccept)
                await InsertEventAsync(conn, tx, orderId, 3, "SUBMITTED", "ACCEPTED", scope.UserId, cmd.FieldDeviceId, "AUTO_ACCEPT", now, ct);

            // The audit entry's RequestId is the order id, tying repeated requests for one order
            // to the same id.
            await _audit.WriteWithinAsync(conn, tx,
                new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId,
                    cmd.SubmitImmediately ? "ORDER_SUBMITTED" : "ORDER_CREATED",
                    EntityType: "field_sales_order", EntityId: orderId,
                    DeviceId: cmd.FieldDeviceId, RequestId: orderId),
                ct);

            // Validation exceptions were all thrown before the try, so the catch below only sees
            // database or audit failures.
            tx.Commit();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Eşzamanlı çift gönderimde ikincisi PK ihlaliyle düşerse mevcut
            // kayıt idempotent olarak döner.
            using var check = _factory.Create();
            // A separate connection is used to look for an order another request may have
            // committed with the same id.
            check.Open();
            var racer = await ReadOrderAsync(check, null, scope.TenantId, orderId, ct);
            // No competing order means the failure was genuine, so the original exception is
            // rethrown unchanged.
            if (racer is null) throw;
            // The losing request returns the winner's order marked as already created, with no
            // warnings.
            return ExistingForCreate(racer, scope);
        }

        // The order is re-read after commit, so the returned view holds stored values such as the
        // formatted timestamps and line ids.
        var order = await ReadOrderAsync(conn, null, scope.TenantId, orderId, ct)
            ?? throw new InvalidOperationException("Sipariş oluşturuldu ama okunamadı.");
        // WasAlreadyCreated is false only on this path; both replay paths return true with a null
        // Warnings list.
        return new CreateResult(order, false, warnings);
    }

    /// <summary>
    /// Shared by the pre-check replay and the race fallback in CreateAsync.
    /// </summary>
    private static CreateResult ExistingForCreate(FieldSalesOrderView existing, AuthenticatedScope scope)
    {
        // Idempotent yineleme: aynı orderId aynı şube+plasiyerle gelir; farklı
        // şube/plasiyerle çakışıyorsa açık hata.
        EnsureOwnerOrThrow(existing, scope, requireOwner: false);
        if (existing.SalespersonUserId != scope.UserId)
            throw new FieldSalesValidationException("Bu sipariş kimliği başka bir plasiyere ait.",
                "FIELD_SALES_ORDER_ID_CONFLICT", StatusCodes.Status409Conflict);
        return new CreateResult(existing, true);
    }

    // --- update (DRAFT only, optimistic on revision) --------------------------

    public async Task<FieldSalesOrderView> UpdateAsync(AuthenticatedScope scope, string orderId,
        UpdateFieldSalesOrderCommand cmd, DiscountPolicy? discountPolicy, CancellationToken ct)
    {
        // Same line and discount rules as CreateAsync, applied before any database work.
        if (cmd.Lines.Count == 0)
            throw new FieldSalesValidationException("Sipariş en az bir satır içermelidir.",
                "FIELD_SALES_EMPTY_ORDER", StatusCodes.Status400BadRequest);
        if (cmd.Lines.Any(l => l.Quantity <= 0 || l.ManualDiscount < 0 || l.UnitPriceOverride is < 0))
            throw new FieldSalesValidationException("Geçersiz satır miktarı/fiyatı/iskontosu.",
                "FIELD_SALES_INVALID_LINE", StatusCodes.Status400BadRequest);
        if (cmd.OrderDiscount < 0)
            throw new FieldSalesValidationException("Sipariş iskontosu negatif olamaz.",
                "FIELD_SALES_INVALID_DISCOUNT", StatusCodes.Status400BadRequest);
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // The customer snapshot is read before the transaction starts, outside it.
        var customer = await LoadCustomerSnapshotAsync(conn, scope.TenantId, cmd.CustomerId, ct);
        using var tx = conn.BeginTransaction();

        // The order is read inside the transaction, so the checks below see the same state the
        // writes build on.
        var current = await ReadOrderAsync(conn, tx, scope.TenantId, orderId, ct)
            ?? throw new FieldSalesValidationException("Sipariş bulunamadı.", "FIELD_SALES_ORDER_NOT_FOUND", StatusCodes.Status404NotFound);
        // Only the owning salesperson in the same branch may edit.
        EnsureOwnerOrThrow(current, scope, requireOwner: true);
        // The state machine decides which statuses count as editable; the error text names DRAFT.
        if (!FieldSalesOrderStateMachine.IsEditable(current.Status))
            throw new FieldSalesValidationException("Yalnızca taslak (DRAFT) sipariş düzenlenebilir.",
                "FIELD_SALES_NOT_EDITABLE", StatusCodes.Status409Conflict);
        // Early check against the revision the client last saw. Example: a client holding revision
        // 3 against a stored revision 4 gets a 409 that names both.
        if (current.Revision != cmd.ExpectedRevision)
            throw new FieldSalesValidationException(
                $"Sipariş başka bir cihazda değişti (beklenen revizyon {cmd.ExpectedRevision}, güncel {current.Revision}).",
                "FIELD_SALES_REVISION_CONFLICT", StatusCodes.Status409Conflict);

        // Prices are reloaded for the possibly new customer, so an edit re-prices every line at
        // current prices.
        var products = await LoadProductsAsync(conn, tx, scope.TenantId, scope.BranchId, cmd.CustomerId,
            cmd.Lines.Select(l => l.ProductId).Distinct().ToList(), ct);
        var (customerName, customerAddress) = customer;
        var lines = BuildLines(cmd.Lines, products);
        var totals = ComputeTotals(lines, cmd.OrderDiscount);
        EnsurePriceOverrideAllowed(lines, discountPolicy);
        EnsureDiscountWithinPolicy(lines, totals, discountPolicy);

        // The new revision is always one above the value read, e.g. 3 becomes 4.
        long newRevision = current.Revision + 1;
        // Lines are replaced wholesale; if the conditional UPDATE below matches nothing, the
        // transaction is not committed and the deleted lines come back.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM field_sales_order_lines WHERE order_id = @OrderId",
            new { OrderId = orderId }, transaction: tx, cancellationToken: ct));
        await InsertLinesAsync(conn, tx, orderId, lines, ct);

        // The revision condition in the WHERE clause catches an edit that slipped in after the
        // read. Status, warehouse and price list id are left as they were.
        int affected = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE field_sales_orders SET
    customer_id = @CustomerId, customer_name_snapshot = @CustomerName,
    customer_address_snapshot = @CustomerAddress, requested_delivery_date = @RequestedDeliveryDate,
    subtotal = @Subtotal, discount_total = @DiscountTotal, tax_total = @TaxTotal, grand_total = @GrandTotal,
    customer_note = @CustomerNote, internal_note = @InternalNote,
    revision = @NewRevision, updated_at = @Now
WHERE id = @OrderId AND tenant_id = @TenantId AND revision = @ExpectedRevision",
            new
            {
                CustomerId = cmd.CustomerId, CustomerName = customerName, CustomerAddress = customerAddress,
                RequestedDeliveryDate = cmd.RequestedDeliveryDate,
                totals.Subtotal, totals.DiscountTotal, TaxTotal = totals.TaxTotal, totals.GrandTotal,
                CustomerNote = cmd.CustomerNote, InternalNote = cmd.InternalNote,
                NewRevision = newRevision, Now = now.ToString("O"),
                OrderId = orderId, scope.TenantId, cmd.ExpectedRevision,
            },
            transaction: tx, cancellationToken: ct));
        // Zero rows means another writer changed the revision first; throwing before Commit
        // discards the line rewrite.
        if (affected == 0)
            throw new FieldSalesValidationException(
                "Sipariş başka bir cihazda değişti.",
                "FIELD_SALES_REVISION_CONFLICT", StatusCodes.Status409Conflict);

        // Edits write an audit row but no status event, because the status does not change.
        await _audit.WriteWithinAsync(conn, tx,
            new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId,
                "ORDER_UPDATED", EntityType: "field_sales_order", EntityId: orderId),
            ct);

        tx.Commit();
        // The read uses no transaction because the transaction has already committed.
        return await ReadOrderAsync(conn, null, scope.TenantId, orderId, ct)
               ?? throw new InvalidOperationException("Güncellenen sipariş okunamadı.");
    }

    // --- state transitions ----------------------------------------------------

    public Task<FieldSalesOrderView> SubmitAsync(AuthenticatedScope scope, string orderId, CancellationToken ct)
        => TransitionAsync(scope, orderId, "SUBMITTED", null,
            requireOwner: true, auditAction: "ORDER_SUBMITTED", ct);

    /// <summary>
    /// A store manager may cancel any order in the branch in any status the state machine allows. A
    /// salesperson may cancel only their own order, and only while its status is rep-cancellable.
    /// </summary>
    public Task<FieldSalesOrderView> CancelAsync(AuthenticatedScope scope, string orderId, string? reason,
        bool storeManager, CancellationToken ct)
        => TransitionAsync(scope, orderId, "CANCELLED", reason,
            requireOwner: !storeManager, auditAction: "ORDER_CANCELLED", ct, guard: storeManager ? null
            : new Action<FieldSalesOrderView>(current =>
            {
                // Mağaza işleme aldıktan sonra satışçı iptal edemez; mağaza iptal eder.
                if (!FieldSalesOrderStateMachine.IsRepCancellable(current.Status))
                    throw new FieldSalesValidationException(
                        "Mağaza siparişi işleme aldı; iptal için mağazayla görüşün.",
                        "FIELD_SALES_CANCEL_NOT_ALLOWED", StatusCodes.Status409Conflict);
            }));

    /// <summary>
    /// Accept, reject, prepare, ready and hold are branch-wide actions: any user in the order's
    /// branch passes the ownership check.
    /// </summary>
    public Task<FieldSalesOrderView> AcceptAsync(AuthenticatedScope scope, string orderId, CancellationToken ct)
        => TransitionAsync(scope, orderId, "ACCEPTED", null,
            requireOwner: false, auditAction: "ORDER_ACCEPTED", ct);

    public Task<FieldSalesOrderView> RejectAsync(AuthenticatedScope scope, string orderId, string? reason, CancellationToken ct)
        => TransitionAsync(scope, orderId, "REJECTED", reason,
            requireOwner: false, auditAction: "ORDER_REJECTED", ct);

    public Task<FieldSalesOrderView> PrepareAsync(AuthenticatedScope scope, string orderId, CancellationToken ct)
        => TransitionAsync(scope, orderId, "PREPARING", null,
            requireOwner: false, auditAction: "ORDER_PREPARING", ct);

    public Task<FieldSalesOrderView> ReadyAsync(AuthenticatedScope scope, string orderId, CancellationToken ct)
        => TransitionAsync(scope, orderId, "READY", null,
            requireOwner: false, auditAction: "ORDER_READY", ct);

    public Task<FieldSalesOrderView> HoldAsync(AuthenticatedScope scope, string orderId, string? reason, CancellationToken ct)
        => TransitionAsync(scope, orderId, "ON_HOLD", reason,
            requireOwner: false, auditAction: "ORDER_ON_HOLD", ct);

    /// <summary>
    /// Shared path for every status change. It reads the order under a transaction, checks
    /// ownership and status, updates it only from the status that was read, then appends an event
    /// and an audit row.
    /// </summary>
    private async Task<FieldSalesOrderView> TransitionAsync(AuthenticatedScope scope, string orderId,
        string toStatus, string? reason, bool requireOwner, string auditAction, CancellationToken ct,
        Action<FieldSalesOrderView>? guard = null)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var current = await ReadOrderAsync(conn, tx, scope.TenantId, orderId, ct)
            ?? throw new FieldSalesValidationException("Sipariş bulunamadı.", "FIELD_SALES_ORDER_NOT_FOUND", StatusCodes.Status404NotFound);
        EnsureOwnerOrThrow(current, scope, requireOwner);
        // A repeated request for the status already held returns the current view before the guard
        // and transition checks. No event or audit row is written in that case.
        if (current.Status == toStatus)
        {
            // Çift gönderim / replay idempotent — tablo satırı değişmez.
            tx.Commit();
            return current;
        }
        // The guard runs before the state machine, so a salesperson cancelling an order the store
        // has taken gets the more specific cancel error.
        guard?.Invoke(current);
        FieldSalesOrderStateMachine.EnsureTransition(current.Status, toStatus);

        // event seq: sipariş başına MAX(seq) + 1.
        long seq = await NextEventSeqAsync(conn, tx, orderId, ct);

        // Statuses without a mapped column, such as REJECTED or ON_HOLD, change only status and
        // updated_at.
        string? timestampColumn = TimestampColumnForStatus(toStatus);
        string tsSet = timestampColumn is null ? "" : $", {timestampColumn} = @Now";
        // Only cancel and reject store the reason on the header; a hold reason goes only to the
        // event and the audit entry.
        string reasonSet = toStatus switch
        {
            "CANCELLED" => ", cancel_reason = @Reason",
            "REJECTED" => ", reject_reason = @Reason",
            _ => "",
        };

        // Check-then-update yarışı: UPDATE, başta okunan current.Status'u koşul
        // olarak kullanır; eşzamanlı geçişte etkilenen satır 0 → 409.
        int affected = await conn.ExecuteAsync(new CommandDefinition(
            $@"UPDATE field_sales_orders
   SET status = @ToStatus, updated_at = @Now{tsSet}{reasonSet}
 WHERE id = @OrderId AND tenant_id = @TenantId AND status = @FromStatus",
            new { ToStatus = toStatus, Now = now.ToString("O"), Reason = reason, OrderId = orderId,
                  scope.TenantId, FromStatus = current.Status }, transaction: tx, cancellationToken: ct));
        // Zero rows means another transition moved the order after it was read; the event and
        // audit are not written.
        if (affected == 0)
            throw new FieldSalesValidationException(
                "Sipariş durumu bu sırada başka bir işlemle değişti (eşzamanlı geçiş).",
                "FIELD_SALES_CONCURRENT_TRANSITION", StatusCodes.Status409Conflict);

        // Transition events carry no device id, unlike the events written at create.
        await InsertEventAsync(conn, tx, orderId, seq, current.Status, toStatus,
            scope.UserId, null, reason, now, ct);

        // The reason is stored in the audit entry as JSON of the form {"reason": ...} only when
        // one was given.
        await _audit.WriteWithinAsync(conn, tx,
            new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId,
                auditAction, EntityType: "field_sales_order", EntityId: orderId,
                NewValuesJson: reason is null ? null : JsonSerializer.Serialize(new { reason })),
            ct);

        tx.Commit();
        return await ReadOrderAsync(conn, null, scope.TenantId, orderId, ct)
               ?? throw new InvalidOperationException("Geçiş sonrası sipariş okunamadı.");
    }

    // --- reads ----------------------------------------------------------------

    public async Task<IReadOnlyList<FieldSalesOrderListItem>> ListAsync(AuthenticatedScope scope,
        ListFilter filter, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Always limited to the caller's tenant and branch; the optional filters below only narrow
        // this.
        var where = new List<string> { "o.tenant_id = @TenantId", "o.branch_id = @BranchId" };
        // Satışçı kendi siparişlerini; mağaza (store_manager) tüm plasiyerleri görür.
        if (!filter.AllReps) where.Add("o.salesperson_user_id = @UserId");
        // Blank or whitespace status and customer filters are treated as absent.
        if (!string.IsNullOrWhiteSpace(filter.Status)) where.Add("o.status = @Status");
        if (!string.IsNullOrWhiteSpace(filter.CustomerId)) where.Add("o.customer_id = @CustomerId");
        // Strictly greater than, so an order updated exactly at UpdatedSince is not returned again
        // when that value is used as the next cursor.
        if (!string.IsNullOrWhiteSpace(filter.UpdatedSince))
            where.Add($"o.updated_at > {_dialect.TimestampFromText("@UpdatedSince")}");

        // Clamps any requested limit into 1..500, e.g. 0 becomes 1 and 10000 becomes 500; the
        // value is an int and is inlined into the SQL as a number.
        int limit = Math.Clamp(filter.Limit, 1, 500);
        // Newest updates come first; LineCount is counted per order by a subquery rather than by
        // loading the lines.
        var rows = await conn.QueryAsync<OrderListRow>(new CommandDefinition(
            $@"SELECT o.id AS Id, o.order_no AS OrderNo, o.status AS Status, o.customer_id AS CustomerId,
       o.customer_name_snapshot AS CustomerName, o.salesperson_user_id AS SalespersonUserId,
       o.grand_total AS GrandTotal,
       (SELECT COUNT(*) FROM field_sales_order_lines l WHERE l.order_id = o.id) AS LineCount,
       {_dialect.TimestampAsText("o.created_at")} AS CreatedAt,
       {_dialect.TimestampAsText("o.updated_at")} AS UpdatedAt
  FROM field_sales_orders o
 WHERE {string.Join(" AND ", where)}
 ORDER BY o.updated_at DESC
 LIMIT {limit}",
            new { scope.TenantId, scope.BranchId, scope.UserId, filter.Status, filter.CustomerId,
                  filter.UpdatedSince }, cancellationToken: ct));

        return rows.Select(r => new FieldSalesOrderListItem(r.Id, r.OrderNo, r.Status, r.CustomerId, r.CustomerName,
            r.SalespersonUserId, r.GrandTotal, r.LineCount, r.CreatedAt, r.UpdatedAt)).ToList();
    }

    /// <summary>
    /// Returns null for an unknown id, an order in another branch, or, unless allReps, another
    /// salesperson's order. A missing order and a forbidden one look the same to the caller.
    /// </summary>
    public async Task<FieldSalesOrderView?> GetAsync(AuthenticatedScope scope, string orderId, bool allReps,
        CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var order = await ReadOrderAsync(conn, null, scope.TenantId, orderId, ct);
        if (order is null) return null;
        // Başka şubenin/başkasının siparişi için de null döner; kimliğin varlığı sızdırılmaz.
        if (order.BranchId != scope.BranchId) return null;
        if (!allReps && order.SalespersonUserId != scope.UserId) return null;
        return order;
    }

    /// <summary>
    /// Branch mismatch always fails; the salesperson match is enforced only when requireOwner is
    /// true. Both failures are 403.
    /// </summary>
    private static void EnsureOwnerOrThrow(FieldSalesOrderView order, AuthenticatedScope scope, bool requireOwner)
    {
        if (order.BranchId != scope.BranchId)
            throw new FieldSalesValidationException("Sipariş bu şubeye ait değil.",
                "FIELD_SALES_WRONG_BRANCH", StatusCodes.Status403Forbidden);
        if (requireOwner && order.SalespersonUserId != scope.UserId)
            throw new FieldSalesValidationException("Bu sipariş üzerinde yetkiniz yok.",
                "FIELD_SALES_NOT_OWNER", StatusCodes.Status403Forbidden);
    }

    // --- totals & lines -------------------------------------------------------

    private static List<ComputedLine> BuildLines(IReadOnlyList<FieldSalesOrderLineInput> inputs,
        IReadOnlyDictionary<string, ProductPriceRow> products)
    {
        // Output lines keep input order, and the same product may appear on several lines.
        var lines = new List<ComputedLine>(inputs.Count);
        foreach (var input in inputs)
        {
            if (!products.TryGetValue(input.ProductId, out var product))
                throw new FieldSalesValidationException("Ürün bulunamadı: " + input.ProductId,
                    "FIELD_SALES_PRODUCT_NOT_FOUND", StatusCodes.Status400BadRequest);
            // The override wins when present; otherwise the effective price (price list, branch or
            // product price) is charged.
            long appliedPrice = input.UnitPriceOverride ?? product.EffectivePrice;
            // Quantity is in thousandths, and integer division truncates. Example: 1250 kuruş ×
            // 3000 (3 units) gives 3750, and 333 × 500 gives 166.
            long gross = appliedPrice * input.Quantity / 1000;
            // A manual discount larger than the line gross clamps the line total to 0 rather than
            // going negative; e.g. 3750 − 5000 gives 0.
            long lineTotal = Math.Max(0, gross - input.ManualDiscount);
            // ListPrice is recorded as the effective price, which is the baseline the override and
            // discount checks compare against.
            lines.Add(new ComputedLine(
                input.ProductId, input.VariantId, input.Barcode, product.Name, input.Quantity, product.Unit,
                product.EffectivePrice, appliedPrice, input.ManualDiscount, product.VatRateBp, lineTotal,
                input.StockSnapshot, input.StockSnapshotAt, input.Note));
        }
        return lines;
    }

    /// <summary>
    /// Subtotal is gross before any discount. Discount adds all manual line discounts plus the
    /// order discount, and the grand total is subtotal minus discount, floored at 0.
    /// </summary>
    private static Totals ComputeTotals(IReadOnlyList<ComputedLine> lines, long orderDiscount)
    {
        long subtotal = 0;
        long discount = 0;
        long tax = 0;
        foreach (var line in lines)
        {
            // Recomputed with the same truncating formula as BuildLines, so each line's gross
            // matches the value used there.
            long gross = line.AppliedPrice * line.Quantity / 1000;
            subtotal += gross;
            // Manual discounts are added at face value even where BuildLines clamped the line
            // total to 0, so the discount total can exceed what a line actually lost.
            discount += line.ManualDiscount;
            // KDV dahil, iskonto sonrası satır tutarından geriye doğru hesaplanır.
            if (line.TaxRateBp > 0)
                tax += line.LineTotal * line.TaxRateBp / (10000 + line.TaxRateBp);
        }
        discount += orderDiscount;
        long grand = Math.Max(0, subtotal - discount);
        return new Totals(subtotal, discount, tax, grand);
    }

    private async Task<IReadOnlyDictionary<string, ProductPriceRow>> LoadProductsAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string? customerId,
        IReadOnlyList<string> productIds, CancellationToken ct)
    {
        // An empty id list returns at once, so the IN clause never receives an empty list.
        if (productIds.Count == 0)
            return new Dictionary<string, ProductPriceRow>();

        // Price precedence is the customer's active price list item, then the branch price, then
        // the product's own sale price. PriceListId is filled only when the price-list price was
        // used.
        var rows = await conn.QueryAsync<ProductPriceRow>(new CommandDefinition(
            @"SELECT p.id AS Id, p.name AS Name, p.unit AS Unit, p.vat_rate_bp AS VatRateBp, p.tax_mode AS TaxMode,
       COALESCE(pli.price_kurus, bp.sale_price, p.sale_price) AS EffectivePrice,
       CASE WHEN pli.price_kurus IS NULL THEN NULL ELSE pli.price_list_id END AS PriceListId
  FROM products p
  LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
  LEFT JOIN field_sales_customer_price_lists cpl ON cpl.tenant_id = p.tenant_id AND cpl.customer_id = @CustomerId
  LEFT JOIN field_sales_price_lists pl ON pl.id = cpl.price_list_id AND pl.is_active = 1
  LEFT JOIN field_sales_price_list_items pli ON pli.price_list_id = pl.id AND pli.product_id = p.id
 WHERE p.tenant_id = @TenantId AND p.deleted_at IS NULL AND p.id IN @Ids",
            new { TenantId = tenantId, BranchId = branchId, CustomerId = customerId, Ids = productIds },
            transaction: tx, cancellationToken: ct));

        // Deleted products and products of other tenants are absent from the result, so BuildLines
        // reports them as not found.
        return rows.ToDictionary(r => r.Id);
    }

    /// <summary>
    /// A blank customer id gives (null, null). An id with no matching row also gives nulls, because
    /// the default tuple is returned, so an unknown customer is not rejected here.
    /// </summary>
    private static async Task<(string? Name, string? Address)> LoadCustomerSnapshotAsync(IDbConnection conn,
        string tenantId, string? customerId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(customerId)) return (null, null);
        var row = await conn.QuerySingleOrDefaultAsync<(string? Name, string? Address)>(new CommandDefinition(
            "SELECT unvan AS Name, adres AS Address FROM cari_hesap WHERE id = @Id AND tenant_id = @TenantId",
            new { Id = customerId, TenantId = tenantId }, cancellationToken: ct));
        return (row.Name, row.Address);
    }

    /// <summary>
    /// Must run inside the caller's transaction; UpdateAsync relies on that to make its
    /// delete-and-reinsert atomic.
    /// </summary>
    private async Task InsertLinesAsync(IDbConnection conn, IDbTransaction tx, string orderId,
        IReadOnlyList<ComputedLine> lines, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // Numbering restarts at 1 on every call; UpdateAsync deletes old lines first, so numbers
        // stay unique per order.
        long lineNo = 1;
        foreach (var line in lines)
        {
            // Each line gets a fresh ULID, so an edit gives every line a new id; the line's
            // warehouse is left NULL.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO field_sales_order_lines
    (id, order_id, line_no, product_id, variant_id, barcode, product_name_snapshot,
     quantity, unit, list_price, applied_price, manual_discount, tax_rate_bp, line_total,
     warehouse_id, stock_snapshot, stock_snapshot_at, note)
VALUES
    (@Id, @OrderId, @LineNo, @ProductId, @VariantId, @Barcode, @ProductName,
     @Quantity, @Unit, @ListPrice, @AppliedPrice, @ManualDiscount, @TaxRateBp, @LineTotal,
     NULL, @StockSnapshot, @StockSnapshotAt, @Note)",
                new
                {
                    Id = Ulid.NewUlid(now), OrderId = orderId, LineNo = lineNo++,
                    line.ProductId, line.VariantId, line.Barcode, line.ProductName,
                    line.Quantity, line.Unit, line.ListPrice, line.AppliedPrice, line.ManualDiscount,
                    line.TaxRateBp, line.LineTotal, line.StockSnapshot, line.StockSnapshotAt, line.Note,
                },
                transaction: tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// The event row stores the transition, the actor and an optional device and reason;
    /// payload_json is always NULL here.
    /// </summary>
    private async Task InsertEventAsync(IDbConnection conn, IDbTransaction tx, string orderId, long seq,
        string? from, string to, string actor, string? deviceId, string? reason, DateTimeOffset now,
        CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO field_sales_order_events
    (id, order_id, seq, from_status, to_status, actor_user_id, device_id, reason, payload_json, created_at)
VALUES
    (@Id, @OrderId, @Seq, @From, @To, @Actor, @DeviceId, @Reason, NULL, @Now)",
            new
            {
                Id = Ulid.NewUlid(now), OrderId = orderId, Seq = seq, From = from, To = to,
                Actor = actor, DeviceId = deviceId, Reason = reason, Now = now.ToString("O"),
            },
            transaction: tx, cancellationToken: ct));
    }

    private async Task<long> NextEventSeqAsync(IDbConnection conn, IDbTransaction tx, string orderId,
        CancellationToken ct)
    {
        // COALESCE turns "no events yet" into 0, so the first event gets seq 1.
        long max = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(MAX(seq), 0) FROM field_sales_order_events WHERE order_id = @OrderId",
            new { OrderId = orderId }, transaction: tx, cancellationToken: ct));
        return max + 1;
    }

    /// <summary>
    /// Maps a target status to its header timestamp column; DRAFT, REJECTED, ON_HOLD and any other
    /// status return null.
    /// </summary>
    private static string? TimestampColumnForStatus(string status) => status switch
    {
        "SUBMITTED" => "submitted_at",
        "ACCEPTED" => "accepted_at",
        "PREPARING" => "prepared_at",
        "READY" => "ready_at",
        "COMPLETED" => "completed_at",
        "CANCELLED" => "cancelled_at",
        _ => null,
    };

    /// <summary>
    /// Accepts an optional transaction so the update and transition paths read under their lock
    /// while plain reads pass null.
    /// </summary>
    private async Task<FieldSalesOrderView?> ReadOrderAsync(IDbConnection conn, IDbTransaction? tx,
        string tenantId, string orderId, CancellationToken ct)
    {
        // Filters by tenant as well as id, so an id from another tenant reads as not found. Branch
        // and owner checks are left to the callers.
        var order = await conn.QuerySingleOrDefaultAsync<OrderRow>(new CommandDefinition(
            $@"SELECT id AS Id, branch_id AS BranchId, warehouse_id AS WarehouseId, salesperson_user_id AS SalespersonUserId,
       field_device_id AS FieldDeviceId, customer_id AS CustomerId, customer_name_snapshot AS CustomerName,
       customer_address_snapshot AS CustomerAddress, currency AS Currency, order_no AS OrderNo,
       {_dialect.TimestampAsText("order_date")} AS OrderDate,
       {_dialect.TimestampAsText("requested_delivery_date")} AS RequestedDeliveryDate,
       status AS Status, subtotal AS Subtotal, discount_total AS DiscountTotal, tax_total AS TaxTotal,
       grand_total AS GrandTotal, customer_note AS CustomerNote, internal_note AS InternalNote,
       revision AS Revision, sale_id AS SaleId, fiscal_status AS FiscalStatus,
       {_dialect.TimestampAsText("created_at")} AS CreatedAt,
       {_dialect.TimestampAsText("updated_at")} AS UpdatedAt,
       {_dialect.TimestampAsText("submitted_at")} AS SubmittedAt,
       {_dialect.TimestampAsText("accepted_at")} AS AcceptedAt,
       {_dialect.TimestampAsText("prepared_at")} AS PreparedAt,
       {_dialect.TimestampAsText("ready_at")} AS ReadyAt,
       {_dialect.TimestampAsText("completed_at")} AS CompletedAt,
       {_dialect.TimestampAsText("cancelled_at")} AS CancelledAt,
       cancel_reason AS CancelReason, reject_reason AS RejectReason
  FROM field_sales_orders
 WHERE id = @OrderId AND tenant_id = @TenantId",
            new { OrderId = orderId, TenantId = tenantId },
            transaction: tx, cancellationToken: ct));
        // Line rows are only queried when a header exists.
        if (order is null) return null;

        // Lines come back sorted by line_no, which matches the order they were written in.
        var lineRows = await conn.QueryAsync<LineRow>(new CommandDefinition(
            $@"SELECT id AS Id, line_no AS LineNo, product_id AS ProductId, variant_id AS VariantId, barcode AS Barcode,
       product_name_snapshot AS ProductName, quantity AS Quantity, unit AS Unit, list_price AS ListPrice,
       applied_price AS AppliedPrice, manual_discount AS ManualDiscount, tax_rate_bp AS TaxRateBp,
       line_total AS LineTotal, stock_snapshot AS StockSnapshot,
       {_dialect.TimestampAsText("stock_snapshot_at")} AS StockSnapshotAt, note AS Note
  FROM field_sales_order_lines
 WHERE order_id = @OrderId
 ORDER BY line_no",
            new { OrderId = orderId },
            transaction: tx, cancellationToken: ct));

        var lines = lineRows.Select(l => new FieldSalesOrderLineView(l.Id, l.LineNo, l.ProductId, l.VariantId,
            l.Barcode, l.ProductName, l.Quantity, l.Unit, l.ListPrice, l.AppliedPrice, l.ManualDiscount,
            l.TaxRateBp, l.LineTotal, l.StockSnapshot, l.StockSnapshotAt, l.Note)).ToList();

        return new FieldSalesOrderView(order.Id, order.BranchId, order.WarehouseId, order.SalespersonUserId,
            order.FieldDeviceId, order.CustomerId, order.CustomerName, order.CustomerAddress, order.Currency,
            order.OrderNo, order.OrderDate, order.RequestedDeliveryDate, order.Status, order.Subtotal,
            order.DiscountTotal, order.TaxTotal, order.GrandTotal, order.CustomerNote, order.InternalNote,
            order.Revision, order.SaleId, order.FiscalStatus, order.CreatedAt, order.UpdatedAt,
            order.SubmittedAt, order.AcceptedAt, order.PreparedAt, order.ReadyAt, order.CompletedAt,
            order.CancelledAt, order.CancelReason, order.RejectReason, lines);
    }

    /// <summary>
    /// Quantity is in thousandths, prices and totals in kuruş, and TaxRateBp in basis points;
    /// LineTotal is after the manual discount and floored at 0.
    /// </summary>
    private sealed record ComputedLine(string ProductId, string? VariantId, string? Barcode, string? ProductName,
        long Quantity, string? Unit, long ListPrice, long AppliedPrice, long ManualDiscount, long TaxRateBp,
        long LineTotal, long? StockSnapshot, string? StockSnapshotAt, string? Note);

    /// <summary>
    /// All values are kuruş; GrandTotal is floored at 0 and TaxTotal is the VAT contained in the
    /// line totals.
    /// </summary>
    private sealed record Totals(long Subtotal, long DiscountTotal, long TaxTotal, long GrandTotal);

    /// <summary>
    /// One row per product from LoadProductsAsync, holding the effective price and, when a price
    /// list supplied it, the price list id.
    /// </summary>
    private sealed class ProductPriceRow
    {
        public string Id { get; set; } = "";
        public string? Name { get; set; }
        public string? Unit { get; set; }
        public long VatRateBp { get; set; }
        public string? TaxMode { get; set; }
        public long EffectivePrice { get; set; }
        public string? PriceListId { get; set; }
    }

    /// <summary>
    /// WasAlreadyCreated is true when an existing order with this id was returned instead of a new
    /// one being inserted.
    /// </summary>
    public sealed record CreateResult(FieldSalesOrderView Order, bool WasAlreadyCreated,
        IReadOnlyList<string>? Warnings = null);

    /// <summary>
    /// AllReps drops the salesperson filter; UpdatedSince is converted to a timestamp by the
    /// dialect; Limit is clamped to 1..500.
    /// </summary>
    public sealed record ListFilter(string? Status, string? CustomerId, bool AllReps,
        string? UpdatedSince, int Limit);

    /// <summary>
    /// TrackStock arrives as an integer from the dialect's boolean conversion, and 0 means stock is
    /// not tracked; Stock is in thousandths like line quantities.
    /// </summary>
    private sealed class StockRow
    {
        public string ProductId { get; set; } = "";
        public string? Name { get; set; }
        public long TrackStock { get; set; }
        public long Stock { get; set; }
    }

    /// <summary>
    /// Raw header row read by ReadOrderAsync; timestamps arrive as text through the dialect
    /// conversion.
    /// </summary>
    private sealed class OrderRow
    {
        public string Id { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string WarehouseId { get; set; } = "";
        public string SalespersonUserId { get; set; } = "";
        public string? FieldDeviceId { get; set; }
        public string? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerAddress { get; set; }
        public string Currency { get; set; } = "TRY";
        public string? OrderNo { get; set; }
        public string OrderDate { get; set; } = "";
        public string? RequestedDeliveryDate { get; set; }
        public string Status { get; set; } = "";
        public long Subtotal { get; set; }
        public long DiscountTotal { get; set; }
        public long TaxTotal { get; set; }
        public long GrandTotal { get; set; }
        public string? CustomerNote { get; set; }
        public string? InternalNote { get; set; }
        public long Revision { get; set; }
        public string? SaleId { get; set; }
        public string? FiscalStatus { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public string? SubmittedAt { get; set; }
        public string? AcceptedAt { get; set; }
        public string? PreparedAt { get; set; }
        public string? ReadyAt { get; set; }
        public string? CompletedAt { get; set; }
        public string? CancelledAt { get; set; }
        public string? CancelReason { get; set; }
        public string? RejectReason { get; set; }
    }

    /// <summary>
    /// Raw line row read by ReadOrderAsync; the values keep the units of ComputedLine.
    /// </summary>
    private sealed class LineRow
    {
        public string Id { get; set; } = "";
        public long LineNo { get; set; }
        public string ProductId { get; set; } = "";
        public string? VariantId { get; set; }
        public string? Barcode { get; set; }
        public string? ProductName { get; set; }
        public long Quantity { get; set; }
        public string? Unit { get; set; }
        public long ListPrice { get; set; }
        public long AppliedPrice { get; set; }
        public long ManualDiscount { get; set; }
        public long TaxRateBp { get; set; }
        public long LineTotal { get; set; }
        public long? StockSnapshot { get; set; }
        public string? StockSnapshotAt { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Row shape for ListAsync; LineCount comes from the COUNT subquery rather than from loaded
    /// lines.
    /// </summary>
    private sealed class OrderListRow
    {
        public string Id { get; set; } = "";
        public string? OrderNo { get; set; }
        public string Status { get; set; } = "";
        public string? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string SalespersonUserId { get; set; } = "";
        public long GrandTotal { get; set; }
        public long LineCount { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }
}
