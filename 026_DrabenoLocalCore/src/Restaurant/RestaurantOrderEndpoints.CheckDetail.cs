/*
 * Builds the read model for a restaurant check and provides helpers for delivery orders that were
 * closed at order time. LoadCheckDetailAsync first reads the check header, scoped to tenant and
 * branch. It then reads lines, modifiers, posted payments and live adjustments by check id, and
 * merges modifiers into their lines. Small helpers build 400, 404 and 403 results, roll back a
 * transaction and format the collection-method label shown for a check. The delivery refund path
 * loads the settled check, validates that it is a delivery closed at order, and then asks
 * ReturnsService for the sale. DeliveryRefundAsync runs its core step inside RunCheckMutationAsync
 * under a Settlement lease.
 */
using System.Globalization;
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Returns null when no check with this id exists in the caller's tenant and branch. Otherwise
    /// it returns one object holding the header row, the lines with their modifiers, the posted
    /// payments and the uncancelled adjustments. Every query uses the caller's connection and
    /// optional transaction, so it can read inside an open mutation.
    /// </summary>
    private static async Task<object?> LoadCheckDetailAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        AuthenticatedScope scope,
        string id,
        CancellationToken ct)
    {
        // The dispatch join takes only the newest matching dispatch by dispatched_at, and LIMIT 1
        // keeps it to one row, so a check never repeats. refundedTotal sums returns against the
        // check's sale and falls back to 0 when there is no sale or return. The CASE expressions
        // turn flags into plain 1 or 0.
        var check = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
            """
            SELECT c.id, c.check_no AS "checkNo", c.check_type AS "checkType", c.table_id AS "tableId",
                   t.name AS "tableName", c.lifecycle_status AS "lifecycleStatus",
                   c.settlement_status AS "settlementStatus", c.fulfillment_status AS "fulfillmentStatus",
                   c.customer_name_snapshot AS "customerName", c.customer_phone_snapshot AS "customerPhone",
                   c.delivery_address_snapshot AS "deliveryAddress", c.delivery_region_snapshot AS "deliveryRegion",
                   c.delivery_zone_id AS "deliveryZoneId",
                   c.collection_method AS "collectionMethod", c.order_source AS "orderSource",
                   -- Sipariş anında kapanış (0442): kapalı ama teslimatı süren paket + nakitte müşterinin vereceği tutar.
                   CASE WHEN c.settled_at_order = 1 THEN 1 ELSE 0 END AS "settledAtOrder",
                   c.declared_tendered_amount AS "declaredTenderedAmount",
                   -- F4: satışın iade durumu (kısmi/tam iade) + iade toplamı; ek sipariş bağı.
                   s.status AS "saleStatus",
                   CAST(COALESCE((SELECT SUM(r.total_amount) FROM returns r WHERE r.original_sale_id=c.sale_id), 0) AS BIGINT) AS "refundedTotal",
                   c.supplement_of_check_id AS "supplementOfCheckId", sc.check_no AS "supplementOfCheckNo",
                   c.guest_count AS "guestCount", c.note, c.subtotal_net AS "subtotalNet",
                   c.tax_total AS "taxTotal", c.discount_total AS "discountTotal", c.grand_total AS "grandTotal",
                   c.paid_total AS "paidTotal", c.tip_amount AS "tipAmount",
                   c.remaining_amount AS "remainingAmount", c.opened_at AS "openedAt", c.sale_id AS "saleId",
                   c.row_version AS "rowVersion",
                   c.courier_user_id AS "courierUserId", cu.full_name AS "courierUserName",
                   cd.id AS "dispatchId", cd.courier_id AS "dispatchCourierId", cc.name AS "dispatchCourierName",
                   cd.delivery_status AS "dispatchStatus", cd.settlement_status AS "dispatchSettlementStatus",
                   c.courier_departed_at AS "courierDepartedAt", c.delivered_at AS "deliveredAt", c.promised_at AS "promisedAt",
                   c.cari_id AS "cariId", ch.unvan AS "cariName",
                   CASE WHEN c.pro_cari_disabled = 1 THEN 1 ELSE 0 END AS "proCariDisabled"
              FROM restaurant_checks c
              LEFT JOIN restaurant_tables t ON t.id=c.table_id
              LEFT JOIN sales s ON s.id = c.sale_id
              LEFT JOIN restaurant_checks sc ON sc.id = c.supplement_of_check_id
              LEFT JOIN cari_hesap ch ON ch.id = c.cari_id AND ch.tenant_id = c.tenant_id
              LEFT JOIN users cu ON cu.id = c.courier_user_id
              -- Güncel zimmet: aktif (Assigned/Out/Delivered) ya da iade bekleyen (Failed); Returned/Cancelled → adisyon serbest.
              LEFT JOIN courier_dispatches cd ON cd.id = (SELECT x.id FROM courier_dispatches x WHERE x.source_type='RestaurantCheck' AND x.source_id=c.id
                                                           AND x.delivery_status IN ('Assigned','Out','Delivered','Failed') ORDER BY x.dispatched_at DESC LIMIT 1)
              LEFT JOIN couriers cc ON cc.id = cd.courier_id
             WHERE c.id=@Id AND c.tenant_id=@TenantId AND c.branch_id=@BranchId
            """, new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        // The later queries filter only by check id, so stopping here means they run only for a
        // check already proven to be in the caller's tenant and branch.
        if (check is null) return null;
        // roundNo is the lowest kitchen batch number among the line's dispatches, or 0 if the line
        // was never dispatched. Lines come back ordered by course, then line number. ToList
        // materialises the rows so they can be changed below.
        var lines = (await conn.QueryAsync(new CommandDefinition(
            """
            SELECT l.id, l.line_no AS "lineNo", l.product_id AS "productId", l.product_name AS "productName",
                   l.quantity, l.unit, l.unit_price AS "unitPrice", l.line_net AS "lineNet", l.vat_amount AS "vatAmount",
                   l.line_total AS "lineTotal", l.note, l.kitchen_status AS "kitchenStatus", l.is_voided AS "isVoided",
                   l.course_no AS "courseNo", l.sent_revision AS "sentRevision", l.row_version AS "rowVersion",
                   l.sent_to_kitchen_at AS "sentToKitchenAt", COALESCE(r.round_no, 0) AS "roundNo",
                   l.line_source AS "lineSource", l.added_at AS "addedAt",
                   l.list_unit_price AS "listUnitPrice", l.happy_hour_bp AS "happyHourBp",
                   CASE WHEN l.price_overridden=1 THEN 1 ELSE 0 END AS "priceOverridden",
                   COALESCE(pa.amount, 0) AS "paidAllocatedAmount", COALESCE(pa.qty, 0) AS "paidAllocatedQuantity"
              FROM restaurant_check_lines l
              LEFT JOIN (
                  SELECT d.check_line_id, MIN(b.batch_no) AS round_no
                    FROM restaurant_line_dispatches d
                    JOIN kitchen_dispatch_batches b ON b.id = d.batch_id
                   GROUP BY d.check_line_id
              ) r ON r.check_line_id = l.id
              -- Ürün bazlı parçalı ödemede satıra şimdiye dek dağıtılmış tutar/miktar (Posted ödemeler;
              -- AddPaymentAsync'in ALLOCATION_EXCEEDS_LINE_TOTAL kontrolüyle aynı küme). Parçalı ödeme
              -- ekranı satırın kalanını bundan hesaplar. CAST: PG SUM(bigint)=numeric → JSON'da tam sayı kalsın.
              LEFT JOIN (
                  SELECT a.check_line_id,
                         CAST(SUM(a.allocated_amount) AS BIGINT) AS amount,
                         CAST(SUM(COALESCE(a.quantity, 0)) AS BIGINT) AS qty
                    FROM restaurant_payment_allocations a
                    JOIN restaurant_check_payments p ON p.id = a.check_payment_id
                   WHERE p.check_id=@CheckId AND p.status='Posted'
                   GROUP BY a.check_line_id
              ) pa ON pa.check_line_id = l.id
             WHERE l.check_id=@CheckId ORDER BY l.course_no, l.line_no
            """, new { CheckId = id }, tx, cancellationToken: ct)))
            .ToList();
        // Loads the modifiers of every line of the check in one query by joining through the
        // lines, ordered by creation time.
        var modifiers = (await conn.QueryAsync(new CommandDefinition(
            """
            SELECT m.check_line_id AS "checkLineId", m.id, m.modifier_id AS "modifierId",
                   m.modifier_name_snapshot AS "name", m.unit_price_delta AS "unitPriceDelta",
                   m.total_price_delta AS "totalPriceDelta"
              FROM restaurant_check_line_modifiers m
              JOIN restaurant_check_lines l ON l.id = m.check_line_id
             WHERE l.check_id=@CheckId
             ORDER BY m.created_at
            """, new { CheckId = id }, tx, cancellationToken: ct)))
            .ToList();
        // Dapper's dynamic rows can be read as dictionaries, so each row is keyed by its
        // checkLineId. GroupBy keeps source order, so each line's modifiers stay in creation
        // order.
        var modifiersByLine = modifiers
            .GroupBy(m => (string)((IDictionary<string, object?>)m)["checkLineId"]!)
            .ToDictionary(grp => grp.Key, grp => grp.Cast<object?>().ToList());
        foreach (var raw in lines)
        {
            var line = (IDictionary<string, object?>)raw!;
            // Every line gets a modifiers entry, an empty list when it has none, so the client
            // never finds the key missing.
            line["modifiers"] = modifiersByLine.TryGetValue((string)line["id"]!, out var mods) ? mods : new List<object?>();
        }
        // Only Posted payments are listed, in the order they were received; other statuses are
        // left out of the summary.
        var paymentsSummary = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT id, method, tendered_amount AS "tenderedAmount", applied_amount AS "appliedAmount",
                   change_amount AS "changeAmount", status, received_at AS "receivedAt",
                   payment_method_kod AS "paymentMethodKod",
                   -- Pay anında mali fişi kesilmiş bacak (0547): satışın kimliği; NULL = fişi kapanışta kesilecek.
                   partial_sale_id AS "partialSaleId"
              FROM restaurant_check_payments WHERE check_id=@CheckId AND status='Posted' ORDER BY received_at
            """, new { CheckId = id }, tx, cancellationToken: ct));
        // Cancelled adjustments are excluded. isProCari is 1 whenever a pro_cari_snapshot was
        // stored on the adjustment.
        var adjustments = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT id, check_line_id AS "checkLineId", adjustment_type AS "adjustmentType", amount,
                   percent_bp AS "percentBp", reason, created_at AS "createdAt",
                   CASE WHEN pro_cari_snapshot IS NULL THEN 0 ELSE 1 END AS "isProCari"
              FROM restaurant_check_adjustments
             WHERE check_id=@CheckId AND cancelled_at IS NULL
             ORDER BY created_at
            """, new { CheckId = id }, tx, cancellationToken: ct));
        return new { check, lines, paymentsSummary, adjustments };
    }

    /// <summary>
    /// Trims the input and maps null, empty and whitespace-only to null; for example "  A1 " gives
    /// "A1" and "   " gives null.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Ödeme yöntemi etiketi; bilinmeyen yöntemde null.
    /// </summary>
    private static string? CollectionMethodLabel(string? collectionMethod)
    {
        // The match is exact and case-sensitive: only these three codes get a label, and anything
        // else, including null or "cash", gives null.
        return collectionMethod switch
        {
            "CASH" => "Nakit",
            "CARD" => "Kart",
            "CREDIT" => "Veresiye",
            _ => null,
        };
    }

    /// <summary>
    /// Nakitte müşterinin bildirdiği tutar toplamı aşıyorsa etikete verilen tutar ve para üstü eklenir;
    /// aksi halde düz etiket döner.
    /// </summary>
    internal static string? CollectionMethodLabel(string? collectionMethod, long? declaredTendered, long grandTotal)
    {
        var baseLabel = CollectionMethodLabel(collectionMethod);
        // The plain label is kept for an unknown method, any non-cash method, or a cash order
        // where no tendered amount was declared.
        if (baseLabel is null || collectionMethod != "CASH" || declaredTendered is null)
        {
            return baseLabel;
        }
        // An exact payment or an underpayment gives no change, so the plain label is enough.
        if (declaredTendered.Value <= grandTotal)
        {
            return baseLabel;
        }
        // Amounts are stored in hundredths and divided by 100 in decimal, so nothing is truncated.
        // Example: declared 20000 and total 15050 give "Nakit — 200,00 TL ile, para üstü 49,50
        // TL", using tr-TR comma decimals.
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        var tendered = Convert.ToDecimal(declaredTendered.Value) / 100m;
        return $"{baseLabel} — {tendered.ToString("N2", culture)} TL ile, para üstü {(tendered - grandTotal / 100m).ToString("N2", culture)} TL";
    }

    /// <summary>
    /// Matches on message text, not an error code: any exception whose message contains "UNIQUE" or
    /// "duplicate key", in any case, counts as a unique violation.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex) =>
        ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a 400 whose body carries the message and an optional machine-readable code.
    /// </summary>
    private static IResult Invalid(string message, string? code = null) =>
        Results.BadRequest(new { message, code });

    private static IResult NotFound() => Results.NotFound(new { message = "Adisyon bulunamadı." });

    /// <summary>
    /// Rolls back first and then hands back the given result, so a caller can exit a failed step
    /// with a single return expression.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        TransactionRetry.SafeRollback(tx);
        return result;
    }

    /// <summary>
    /// Reads the fields needed to correct or refund a delivery closed at order, scoped to tenant
    /// and branch. The dialect renders the boolean and the SUM cast for the active database.
    /// sale_total and returned_total fall back to 0 when there is no sale or return.
    /// </summary>
    private static async Task<SettledCheckRow?> LoadSettledCheckAsync(
        System.Data.IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string id,
        CancellationToken ct)
    {
        return await conn.QuerySingleOrDefaultAsync<SettledCheckRow>(new CommandDefinition(
            $"""
            SELECT c.id, c.check_no, c.check_type, c.lifecycle_status, c.fulfillment_status,
                   {dialect.BoolAsInt("c.settled_at_order")} AS settled_at_order, c.collection_method, c.sale_id,
                   s.status AS sale_status, COALESCE(s.grand_total, 0) AS sale_total,
                   COALESCE((SELECT {dialect.AsLong("SUM(r.total_amount)")} FROM returns r WHERE r.original_sale_id=c.sale_id), 0) AS returned_total,
                   c.cari_id, c.customer_phone_snapshot, c.customer_name_snapshot, c.delivery_address_snapshot,
                   c.delivery_region_snapshot, c.delivery_courier_name
              FROM restaurant_checks c
              LEFT JOIN sales s ON s.id = c.sale_id
             WHERE c.id=@Id AND c.tenant_id=@TenantId AND c.branch_id=@BranchId
            """, new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Returns null when the row may proceed. A missing row gives 404. The row gives 400 unless it
    /// is a Delivery check, settled at order, in the Closed lifecycle, and linked to a sale.
    /// </summary>
    private static IResult? ValidateSettledDelivery(SettledCheckRow? row)
    {
        if (row is null) return NotFound();
        if (row.check_type != "Delivery" || row.settled_at_order != 1 || row.lifecycle_status != "Closed" || row.sale_id is null)
        {
            return Invalid("Bu işlem yalnız sipariş anında kapatılmış paket siparişinde yapılabilir.", "DELIVERY_NOT_SETTLED_AT_ORDER");
        }
        return null;
    }

    /// <summary>
    /// Returns null, meaning the call may proceed, unless the request carries the waiter-LAN origin
    /// item; in that case it answers 403 with a register-only code.
    /// </summary>
    internal static IResult? RegisterOnly(HttpContext http)
    {
        if (!http.Items.ContainsKey(WaiterLanOriginItemKey))
        {
            return null;
        }
        return Results.Json(new { message = "Bu işlem yalnız kasadan yapılabilir.", code = "DELIVERY_CORRECTION_REGISTER_ONLY" }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// İade yetkisi: yönetici ya da <c>sale.refund</c> veya <c>sale.refund.receipt_lookup</c> izni.
    /// </summary>
    internal static bool CanRefund(System.Security.Claims.ClaimsPrincipal user) =>
        Permissions.IsManager(user)
        || Permissions.Has(user, "sale.refund")
        || Permissions.Has(user, "sale.refund.receipt_lookup");

    /// <summary>
    /// The connection is opened only to read the check and is disposed before ReturnsService is
    /// called.
    /// </summary>
    private static async Task<IResult> GetDeliveryRefundAsync(string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, ReturnsService returns, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        SettledCheckRow? row;
        using (var conn = factory.Create())
        {
            conn.Open();
            row = await LoadSettledCheckAsync(conn, null, dialect, scope, id, ct);
        }
        // Validation runs before the sale lookup, so a missing or unsuitable check never reaches
        // ReturnsService.
        if (ValidateSettledDelivery(row) is { } invalid)
        {
            return invalid;
        }
        try
        {
            // row and sale_id are both non-null here, because ValidateSettledDelivery returns
            // early in either case.
            var sale = await returns.GetSaleAsync(row!.sale_id, scope, ct);
            // The refund permission is only reported to the client, not enforced here; any
            // authenticated caller who reaches this endpoint can read the returnable lines.
            var canRefund = CanRefund(user);
            return Results.Ok(new
            {
                saleId = sale.SaleId,
                receiptNumber = sale.ReceiptNumber,
                status = sale.Status,
                grandTotal = sale.GrandTotal,
                returnableTotal = sale.ReturnableTotal,
                lines = sale.Lines.Select(l => new { l.SaleLineId, l.ProductName, l.Unit, l.SoldQuantity, l.ReturnedQuantity, l.ReturnableQuantity, l.UnitPrice, l.LineTotal }),
                canRefund
            });
        }
        catch (ReturnValidationException ex)
        {
            // Return-rule failures become a 400 carrying the service's own code; any other
            // exception propagates.
            return Invalid(ex.Message, ex.Code);
        }
    }

    /// <summary>
    /// One IrreversibleStep instance is handed both to the core delegate and to
    /// RunCheckMutationAsync, so the two share the same object. The check id is passed as the
    /// single item to guard, under a Settlement lease.
    /// </summary>
    private static Task<IResult> DeliveryRefundAsync(string id, DeliveryRefundRequest request, System.Security.Claims.ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, ReturnsService returns, CourierDispatchService couriers, TimeProvider clock, CancellationToken ct)
    {
        var clearIrreversible = new IrreversibleStep();
        return RunCheckMutationAsync(http, [id], () => DeliveryRefundCoreAsync(id, request, user, http, factory, dialect, returns, couriers, clock, ct, clearIrreversible), ct, false, null, 20, clearIrreversible, CheckLeaseKind.Settlement);
    }
}
