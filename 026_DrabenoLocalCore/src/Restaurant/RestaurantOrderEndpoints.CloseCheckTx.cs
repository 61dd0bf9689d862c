/*
 * Closes an open restaurant check inside one serializable transaction. It loads the check and
 * rejects it when it is missing, not open, blocked by online-platform totals, unpaid or holding
 * unsent kitchen lines. It then reads the check's lines, modifiers, adjustments and posted
 * payments, applies waiter and fiscal-device rules, and builds sale lines. Those lines are merged,
 * given charge lines, or replaced by the remainder of already fiscalized partial sales. The sale
 * is created through SalesService on the same connection and transaction, after which the check is
 * marked closed, logged and evented. Early exits return a result, while success returns null and
 * fills the CloseTxCommit object.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// A null return means success: the sale, cloud-device flag, online link and cari id are
    /// written to commit only after tx.Commit. Every non-null result is an early exit and is
    /// returned through Rollback, except the already-closed and waiter-device cases. The
    /// invoiceCustomer argument forbids CREDIT payments and partial fiscal sales.
    /// </summary>
    static async Task<IResult?> CloseCheckTxOnceAsync(string id, System.Security.Claims.ClaimsPrincipal user, bool waiterOrigin, bool handheldOwnDevice, IDbConnectionFactory factory, SqlDialect dialect, SalesService sales, DateTimeOffset now, CloseTxCommit commit, CancellationToken ct, Drabeno.DeviceSdk.Fiscal.FiscalInvoiceCustomer? invoiceCustomer, Drabeno.LocalCore.EInvoice.SaleEInvoicePlan? eInvoicePlan)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the check row, lines, adjustments and payments read below
        // consistent with the closing UPDATE made later in the same transaction.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var first = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct).ConfigureAwait(false);
            if (first is null)
                return Rollback(tx, NotFound());
            // A repeated close of a check that is already closed commits the empty read and
            // answers 200 with the existing sale id and alreadyClosed=true, not an error.
            if (first.lifecycle_status == "Closed")
            {
                tx.Commit();
                return Microsoft.AspNetCore.Http.Results.Ok(new { saleId = first.sale_id, alreadyClosed = true });
            }
            // Any status other than Open or Closed is refused here.
            if (first.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Bu adisyon kapatılamaz.", null));
            // A non-null reason from the online-platform totals check, compared against the
            // check's grand_total, blocks the close and its text becomes the message.
            var platformBlock = await Drabeno.LocalCore.Online.OnlinePlatformTotals.CloseBlockReasonAsync(conn, tx, dialect, scope.TenantId, id, first.grand_total, ct).ConfigureAwait(false);
            if (platformBlock is not null)
                return Rollback(tx, Invalid(platformBlock, "ONLINE_PLATFORM_TOTAL_MISMATCH"));
            // Only a positive remaining amount blocks; a zero or negative balance continues, and
            // any overpayment is handled later by the surplus logic.
            if (first.remaining_amount > 0)
                return Rollback(tx, Invalid("Bakiye sıfır olmadan adisyon kapatılamaz.", "REMAINING_BALANCE"));
            var unsent = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided AND kitchen_status='Pending'", new
            {
                CheckId = id
            }, tx, cancellationToken: ct)).ConfigureAwait(false);
            if (unsent > 0)
            {
                // If the branch has no settings row, the scalar is null and becomes 0, so unsent
                // lines then always block the close.
                var allowUnsent = await conn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT " + dialect.BoolAsInt("allow_close_with_unsent_lines") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId", new
                {
                    BranchId = scope.BranchId
                }, tx, cancellationToken: ct)).ConfigureAwait(false) ?? 0;
                if (allowUnsent == 0)
                    return Rollback(tx, Invalid("Mutfağa gönderilmemiş ürün var. Önce mutfağa gönderin.", "UNSENT_LINES"));
            }
            // Voided lines are excluded and the order follows line_no. The inner join on products
            // drops any line whose product row is absent.
            var lines = (await conn.QueryAsync<CloseLineRow>(new CommandDefinition("SELECT l.id, l.product_id, l.quantity, l.unit_price, l.note, l.tax_mode, l.product_name, l.vat_rate_bp, p.is_online_placeholder,\r\n       l.external_item_ref\r\n  FROM restaurant_check_lines l JOIN products p ON p.id = l.product_id\r\n WHERE l.check_id=@CheckId AND NOT l.is_voided ORDER BY l.line_no", new
            {
                CheckId = id
            }, tx, cancellationToken: ct)).ConfigureAwait(false)).ToList();
            // A check with no remaining unvoided lines cannot become a sale.
            if (lines.Count == 0)
                return Rollback(tx, Invalid("Adisyonda ürün yok.", "EMPTY_CHECK"));
            // Dapper expands IN @Ids into one parameter per line id; modifier rows with a null
            // modifier_id are skipped.
            var modifiers = await conn.QueryAsync<CloseLineModifierRow>(new CommandDefinition("SELECT check_line_id, modifier_id, quantity FROM restaurant_check_line_modifiers WHERE check_line_id IN @Ids AND modifier_id IS NOT NULL", new
            {
                Ids = lines.Select((CloseLineRow l) => l.id).ToArray()
            }, tx, cancellationToken: ct)).ConfigureAwait(false);
            // Modifier quantities are divided by 1000 with integer division and floored at 1. For
            // example, 2500 becomes 2 and 500 becomes 1.
            var modifiersByLine = modifiers.ToList().GroupBy((CloseLineModifierRow r) => r.check_line_id, StringComparer.Ordinal).ToDictionary((IGrouping<string, CloseLineModifierRow> g) => g.Key, (IGrouping<string, CloseLineModifierRow> g) => (IReadOnlyList<SelectedModifierLine>)g.Select((CloseLineModifierRow r) => new SelectedModifierLine(r.modifier_id, (int)Math.Max(1L, r.quantity / 1000))).ToList(), StringComparer.Ordinal);
            // Only live Discount and Complimentary adjustments feed discounts; service, cover and
            // delivery charges are read separately further down.
            var adjustments = (await conn.QueryAsync<CloseAdjustmentRow>(new CommandDefinition("SELECT check_line_id, amount, adjustment_type, reason FROM restaurant_check_adjustments WHERE check_id=@CheckId AND cancelled_at IS NULL AND adjustment_type IN ('Discount','Complimentary')", new
            {
                CheckId = id
            }, tx, cancellationToken: ct)).ConfigureAwait(false)).ToList();
            // Per-line discounts sum both Discount and Complimentary rows for each line, so a
            // complimentary amount lowers the line just as a discount does.
            var lineDiscounts = adjustments.Where((CloseAdjustmentRow a) => a.check_line_id != null).GroupBy((CloseAdjustmentRow a) => a.check_line_id!, StringComparer.Ordinal).ToDictionary((IGrouping<string, CloseAdjustmentRow> g) => g.Key, (IGrouping<string, CloseAdjustmentRow> g) => g.Sum((CloseAdjustmentRow a) => a.amount), StringComparer.Ordinal);
            // Adjustments with no line id form the order-level discount, which is zeroed again if
            // partial sales take over the lines.
            var orderDiscount = adjustments.Where((CloseAdjustmentRow a) => a.check_line_id == null).Sum((CloseAdjustmentRow a) => a.amount);
            var lineIkrams = adjustments.Where((CloseAdjustmentRow a) => a.check_line_id != null && a.adjustment_type == "Complimentary").GroupBy((CloseAdjustmentRow a) => a.check_line_id!, StringComparer.Ordinal).ToDictionary((IGrouping<string, CloseAdjustmentRow> g) => g.Key, (IGrouping<string, CloseAdjustmentRow> g) => g.Sum((CloseAdjustmentRow a) => a.amount), StringComparer.Ordinal);
            // Complimentary reasons per line are trimmed, emptied entries dropped, duplicates
            // removed and joined with "; ". For example, " Birthday", "Birthday" and "" give
            // "Birthday".
            var lineIkramReasons = adjustments.Where((CloseAdjustmentRow a) => a.check_line_id != null && a.adjustment_type == "Complimentary").GroupBy((CloseAdjustmentRow a) => a.check_line_id!, StringComparer.Ordinal).ToDictionary((IGrouping<string, CloseAdjustmentRow> g) => g.Key, (IGrouping<string, CloseAdjustmentRow> g) => string.Join("; ", g.Select((CloseAdjustmentRow a) => a.reason?.Trim()).Where((string? r) => !string.IsNullOrEmpty(r)).Distinct(StringComparer.Ordinal)), StringComparer.Ordinal);
            // Only posted Payment rows not already attached to a partial sale are counted toward
            // this close.
            var payments = (await conn.QueryAsync<ClosePaymentRow>(new CommandDefinition("SELECT method, tendered_amount, change_amount, reference, customer_id, " + dialect.BoolAsInt("externally_collected") + " AS externally_collected, odenmez_kisi_id, credit_limit_approved_by_user_id, payment_method_kod FROM restaurant_check_payments WHERE check_id=@CheckId AND status='Posted' AND payment_kind='Payment' AND partial_sale_id IS NULL", new
            {
                CheckId = id
            }, tx, cancellationToken: ct)).ConfigureAwait(false)).ToList();
            if (invoiceCustomer != null && payments.Any((ClosePaymentRow p) => p.method == "CREDIT"))
                return Rollback(tx, Invalid("Faturalı satışta veresiye (cari) ödeme kullanılamaz.", "INVOICE_CREDIT_NOT_ALLOWED"));
            var waiterCanCollectCash = Permissions.Has(user, "payment.cash");
            // Cash that was not collected outside the system is what forces a waiter-origin close
            // onto a fiscal device.
            var blocksUnfiscalizedCash = payments.Any((ClosePaymentRow p) => p.method == "CASH" && p.externally_collected == 0);
            // The cloud-device lookup runs only for waiter-origin requests from a device other
            // than the waiter's own handheld; otherwise hasFiscalDevice is false.
            var hasFiscalDevice = waiterOrigin && !handheldOwnDevice && await FiscalSaleFlow.HasCloudDeviceForChannelAsync(conn, tx, scope.TenantId, scope.BranchId, "restaurant", ct).ConfigureAwait(false);
            // In this case the transaction is rolled back yet the reply is 200 with closed=false
            // and requiresWaiterDevice=true, so the check stays open for the waiter's device to
            // collect.
            if (waiterOrigin && blocksUnfiscalizedCash && hasFiscalDevice)
            {
                Drabeno.LocalCore.Data.TransactionRetry.SafeRollback(tx);
                return Microsoft.AspNetCore.Http.Results.Ok(new { saleId = (string?)null, closed = false, requiresWaiterDevice = true, message = "Bu adisyon garson mali cihazından kapatılmalıdır. Adisyon açık bırakıldı; garson cihazından bu adisyonu seçip tahsil edin." });
            }
            // For a waiter close without a fiscal device and with an unexternal CARD payment, any
            // payment whose method code is in the set loaded by OkcDisiPolicy leads to a 409
            // CARD_NEEDS_DEVICE reply.
            if (waiterOrigin && !handheldOwnDevice && !hasFiscalDevice && payments.Any((ClosePaymentRow p) => p.method == "CARD" && p.externally_collected == 0))
            {
                var okcDisiKods = await Drabeno.LocalCore.PaymentMethods.OkcDisiPolicy.LoadSaleKodsAsync(conn, tx, scope.TenantId, ct).ConfigureAwait(false);
                if (payments.Any((ClosePaymentRow p) => okcDisiKods.Contains(p.payment_method_kod)))
                    return Rollback(tx, Microsoft.AspNetCore.Http.Results.Json(new
                    {
                        message = "Kartlı ödeme cihazda çekilmeli; adisyonu kasadan ya da el terminalinden kapatın.",
                        code = "CARD_NEEDS_DEVICE"
                    }, statusCode: 409));
            }
            // A missing settings row or a value other than 1 leaves merging off.
            var mergeSales = await conn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT " + dialect.BoolAsInt("merge_sale_lines") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId", new
            {
                BranchId = scope.BranchId
            }, tx, cancellationToken: ct)).ConfigureAwait(false) == 1L;
            // When merging, lines are grouped by product, unit price, note and MergeName. A group
            // whose first line has an external item ref keeps every line separate. Otherwise the
            // group becomes one sale line with summed quantity and summed line discounts, using
            // the first line's modifiers. For example, two lines of quantity 1000 at 500 with
            // discounts 0 and 100 become quantity 2000 with discount 100.
            List<Drabeno.LocalCore.Sales.CreateSaleLine> saleLines = mergeSales ? lines.GroupBy((CloseLineRow l) => (l.product_id, l.unit_price, l.note ?? string.Empty, l.MergeName)).SelectMany((IGrouping<(string, long, string, string), CloseLineRow> g) => (g.FirstOrDefault()?.external_item_ref ?? string.Empty).Length > 0 ? g.Select((CloseLineRow l) => l.WithCheckLine(new CreateSaleLine(l.product_id, new QuantityScaled(l.quantity), new MoneyMinor(l.unit_price), new MoneyMinor(lineDiscounts.GetValueOrDefault(l.id)), null, modifiersByLine.GetValueOrDefault(l.id), "", Note: l.note ?? string.Empty))) : new[] { g.First().WithCheckLine(new CreateSaleLine(g.Key.Item1, new QuantityScaled(g.Sum((CloseLineRow l) => l.quantity)), new MoneyMinor(g.Key.Item2), new MoneyMinor(g.Sum((CloseLineRow l) => lineDiscounts.GetValueOrDefault(l.id))), null, modifiersByLine.GetValueOrDefault(g.First().id), "", Note: g.Key.Item3)) }).ToList() : lines.Select((CloseLineRow l) => l.WithCheckLine(new CreateSaleLine(l.product_id, new QuantityScaled(l.quantity), new MoneyMinor(l.unit_price), new MoneyMinor(lineDiscounts.GetValueOrDefault(l.id)), null, modifiersByLine.GetValueOrDefault(l.id), "", Note: l.note ?? string.Empty))).ToList();
            var charges = (await conn.QueryAsync<CloseChargeRow>(new CommandDefinition("SELECT adjustment_type, amount FROM restaurant_check_adjustments WHERE check_id=@CheckId AND cancelled_at IS NULL AND adjustment_type IN ('ServiceCharge','CoverCharge','DeliveryFee')", new
            {
                CheckId = id
            }, tx, cancellationToken: ct)).ConfigureAwait(false)).ToList();
            if (charges.Count > 0)
            {
                // Settings are read once for all charges; a missing row leaves every product id
                // null, which rejects the close.
                var settings = await conn.QuerySingleOrDefaultAsync<ChargeSettingsRow>(new CommandDefinition("SELECT service_charge_product_id AS ServiceProductId, cover_charge_product_id AS CoverProductId,\r\n       default_delivery_fee_product_id AS DeliveryProductId,\r\n       default_service_charge_percent_bp AS ServicePercentBp, default_cover_charge_amount AS CoverAmount\r\n  FROM branch_restaurant_settings WHERE branch_id=@BranchId", new
                {
                    BranchId = scope.BranchId
                }, tx, cancellationToken: ct)).ConfigureAwait(false);
                foreach (var ch in charges)
                {
                    // Because the query only returns the three charge types, the default arm
                    // handles DeliveryFee.
                    var productId = ch.adjustment_type switch
                    {
                        "ServiceCharge" => settings?.ServiceProductId,
                        "CoverCharge" => settings?.CoverProductId,
                        _ => settings?.DeliveryProductId
                    };
                    if (productId is null)
                        return Rollback(tx, Invalid("Servis/kuver/teslimat ücreti ürünü tanımlı değil; adisyon kapatılamıyor.", "CHARGE_PRODUCT_NOT_CONFIGURED"));
                    // Each charge becomes one sale line of quantity 1000, one unit on the same
                    // scale used for modifiers, priced at the charge amount with no discount.
                    saleLines.Add(new CreateSaleLine(productId, new QuantityScaled(1000L), new MoneyMinor(ch.amount), new MoneyMinor(0L), null, null, "", null, null, null, null, null, null, null, null, false));
                }
            }
            // Without fiscalized partial sales, the new sale must match the full grand_total.
            long partialTotal = first.grand_total;
            var paidPartials = await ActivePartialSaleTotalAsync(conn, tx, dialect, id, ct).ConfigureAwait(false);
            if (paidPartials > 0L)
            {
                if (invoiceCustomer != null)
                    return Rollback(tx, Invalid("Pay anında fişi kesilmiş adisyonda faturalı satış yapılamaz.", "INVOICE_PARTIAL_FISCAL_NOT_ALLOWED"));
                if (await HasUnfiscalizedPartialSaleAsync(conn, tx, id, ct).ConfigureAwait(false))
                    return Rollback(tx, Invalid("Bu adisyonun bir payının mali fişi tamamlanmadı ('Mali Fiş Bekliyor'). Önce o fişi yeniden kesin ya da satışı iptal edin.", "PARTIAL_FISCAL_PENDING"));
                // The remaining total is the grand total less fiscalized partials. For example,
                // 10000 minus 4000 leaves 6000 to be sold here.
                partialTotal = first.grand_total - paidPartials;
                if (partialTotal <= 0L)
                    return Rollback(tx, Invalid("Fişi kesilmiş paylar adisyon toplamını karşılıyor ya da aşıyor; adisyon bu hâliyle kapatılamaz. İptal edilen ürünü adisyona geri ekleyin.", "PARTIAL_FISCAL_EXCEEDS_TOTAL"));
                var (partialContext, contextError) = await LoadPartialSaleContextAsync(conn, tx, dialect, scope, id, first.grand_total, ct).ConfigureAwait(false);
                if (partialContext == null)
                    return Rollback(tx, Invalid(contextError, "FISCAL_TOTAL_MISMATCH"));
                // The remainder must fit within what the partial-sale slicer still holds for the
                // check's items.
                if (partialTotal > CheckPartialSaleSlicer.RemainingAmount(partialContext.Items))
                    return Rollback(tx, Invalid("Adisyon toplamı ile satış toplamı uyuşmuyor.", "FISCAL_TOTAL_MISMATCH"));
                // Sale lines built above are replaced by slices of the remaining items, including
                // the merge and charge lines. The order discount is cleared because the sliced
                // lines already carry the remaining total.
                saleLines = BuildPartialSaleLines(partialContext, CheckPartialSaleSlicer.SliceRemainder(partialContext.Items, partialTotal, item => PartialDisplayUnitPrice(partialContext, item)));
                orderDiscount = 0L;
            }
            // A linked marketplace order switches the sale's channel to "online:" plus the
            // provider code and passes the provider order id.
            var onlineLink = await conn.QuerySingleOrDefaultAsync<OnlineCheckLinkRow>(new CommandDefinition("SELECT provider_code AS ProviderCode, provider_order_id AS ProviderOrderId FROM online_marketplace_orders WHERE check_id=@Id AND tenant_id=@T", new
            {
                Id = id,
                T = scope.TenantId
            }, tx, cancellationToken: ct)).ConfigureAwait(false);
            // effectiveChange starts from each payment's recorded change and can only grow, on
            // CASH rows.
            var effectiveChange = payments.Select((ClosePaymentRow p) => p.change_amount).ToArray();
            long totalTendered = payments.Sum((ClosePaymentRow p) => p.tendered_amount - p.change_amount);
            // Surplus is net tendered minus the amount this sale must cover. For example, a 10000
            // cash payment with no change against 9000 gives a surplus of 1000.
            long surplus = totalTendered - partialTotal;
            if (surplus > 0L)
            {
                // The surplus is pushed into cash change in payment order, and each cash row can
                // absorb up to its tendered amount minus its current change. With the 10000
                // example, the change becomes 1000 and the surplus reaches 0.
                for (int i = 0; i < payments.Count && surplus > 0; i++)
                {
                    if (payments[i].method == "CASH")
                    {
                        var room = payments[i].tendered_amount - effectiveChange[i];
                        var apply = Math.Min(room, surplus);
                        effectiveChange[i] += apply;
                        surplus -= apply;
                    }
                }
                // Whatever remains after all cash rows could only have come from non-cash methods,
                // so the close is refused.
                if (surplus > 0L)
                    return Rollback(tx, Invalid("Fazla ödeme yalnızca nakit para üstü olarak kapatılabilir; kart fazlası için önce ödemeyi düzeltin.", "OVERPAYMENT_NOT_REFUNDABLE"));
            }
            var defersFiscal = await Drabeno.LocalCore.Fiscal.FiscalSaleFlow.IsDeferUntilFiscalEnabledAsync(conn, tx, scope.TenantId, ct).ConfigureAwait(false);
            Drabeno.LocalCore.ProCari.ProCariSaleRequest? proCariRequest = await Drabeno.LocalCore.ProCari.ProCariCheckPricing.LoadForCloseAsync(conn, tx, id, ct).ConfigureAwait(false);
            Drabeno.LocalCore.Loyalty.LoyaltyRedemptionRow? loyaltyRedemption;
            try
            {
                // A loyalty redemption failure becomes a validation reply carrying the exception's
                // own message and code.
                loyaltyRedemption = await Drabeno.LocalCore.Loyalty.LoyaltyRedemptionService.ResolveForCheckCloseAsync(conn, tx, scope.TenantId, id, first.cari_id, first.grand_total, ct).ConfigureAwait(false);
            }
            catch (Drabeno.LocalCore.Loyalty.LoyaltyRedeemException ex)
            {
                return Rollback(tx, Invalid(ex.Message, ex.Code));
            }
            // The sale id reuses the redemption's SaleId when one exists, otherwise a new ULID
            // generated from now. The credit-limit approver is the first non-blank approver across
            // payments.
            var createCommand = new CreateSaleCommand(loyaltyRedemption?.SaleId ?? Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.WarehouseId, scope.UserId, null, first.cari_id, new MoneyMinor(orderDiscount), null, saleLines, payments.Select((ClosePaymentRow p, int i) => new CreateSalePayment(p.method, new MoneyMinor(p.tendered_amount), new MoneyMinor(effectiveChange[i]), p.reference, p.customer_id, null, null, null, p.externally_collected == 1, p.odenmez_kisi_id, p.payment_method_kod)).ToList(), payments.Select((ClosePaymentRow p) => p.credit_limit_approved_by_user_id).FirstOrDefault((string? a) => !string.IsNullOrWhiteSpace(a)), null, false, onlineLink == null ? "restaurant" : $"online:{onlineLink.ProviderCode}", onlineLink?.ProviderOrderId, defersFiscal, false, proCariRequest, null, true, first.note, null, invoiceCustomer, eInvoicePlan, false);
            var saleCommit = await sales.CreateSaleWithinTransactionAsync(createCommand, conn, tx, now, ct).ConfigureAwait(false);
            // The sale's computed grand total must equal the amount this close is meant to cover,
            // either the full check or the remainder after partials; any difference undoes the
            // whole transaction.
            if (saleCommit.GrandTotal.Minor != partialTotal)
                return Rollback(tx, Invalid("Adisyon toplamı ile satış toplamı uyuşmuyor.", "FISCAL_TOTAL_MISMATCH"));
            if (loyaltyRedemption != null)
                await Drabeno.LocalCore.Loyalty.LoyaltyRedemptionService.MarkAppliedToSaleAsync(conn, tx, loyaltyRedemption, saleCommit.SaleId, now, ct).ConfigureAwait(false);
            // The check is closed, marked Paid and linked to the new sale, with row_version
            // incremented, in the same transaction as the sale.
            await conn.ExecuteAsync(new CommandDefinition("UPDATE restaurant_checks\r\n   SET sale_id=@SaleId, lifecycle_status='Closed', settlement_status='Paid',\r\n       closed_at=@Now, row_version=row_version+1, last_modified_by_user_id=@UserId\r\n WHERE id=@Id", new
            {
                Id = id,
                SaleId = saleCommit.SaleId,
                Now = now,
                UserId = scope.UserId
            }, tx, cancellationToken: ct)).ConfigureAwait(false);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "CheckClosed", now, ct).ConfigureAwait(false);
            await RestaurantTableSessions.CloseSessionForCheckAsync(conn, tx, scope, id, scope.UserId, now, ct).ConfigureAwait(false);
            // The closed event carries the check's full grand_total even when partial sales
            // covered part of it, together with the new sale's VAT total.
            await RestaurantCheckEvents.EmitClosedAsync(conn, tx, dialect, scope, id, saleCommit.SaleId, first.grand_total, saleCommit.TotalVat.Minor, now, ct).ConfigureAwait(false);
            // The commit object is filled only after commit succeeds, so callers never see a sale
            // whose transaction failed.
            tx.Commit();
            commit.Sale = saleCommit;
            commit.HasCloudDevice = hasFiscalDevice;
            commit.OnlineLink = onlineLink;
            commit.CariId = first.cari_id;
            return null;
        }
        catch
        {
            // Any exception, including one from sale creation, rolls the transaction back before
            // being rethrown to the caller.
            Drabeno.LocalCore.Data.TransactionRetry.SafeRollback(tx);
            throw;
        }
    }
}
