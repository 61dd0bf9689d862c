/*
 * Finalizes a sale inside a connection and transaction owned by the caller. It validates the
 * command, then returns the stored result if the sale id derived from the idempotency key already
 * exists. Otherwise it loads prices, costs, customers and stock policy, computes totals with
 * PricingEngine and requires the payments to match them exactly. It then writes the sales header,
 * the lines with their modifiers and costs, stock movements or deferred reservations, the payments
 * with their allocations, treasury and cari ledger entries, audit rows and a SaleCompleted outbox
 * event. A SaleWriteContext carries the per-sale state from the line loop to the wire serializers,
 * and DeferUntilFiscal turns the header into a Draft, skips ledger postings and stages the event
 * instead of publishing it.
 */
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Diagnostics;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Loyalty;
using Drabeno.LocalCore.PaymentMethods;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Treasury;
using Drabeno.Primitives;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.Sales;

/// <inheritdoc cref="ISaleFinalizer"/>
public sealed partial class SalesService : ISaleFinalizer
{

    /// <summary>
    /// Every query and insert runs on tx, and nothing here commits, so a SaleValidationException
    /// thrown at any step leaves the caller's transaction holding every write made so far. The
    /// single now value stamps every row, event and audit entry of the sale. The result comes
    /// either from the stored row (WasAlreadyCreated true) or from the freshly computed totals.
    /// </summary>
    public async Task<SaleResult> FinalizeSaleAsync(
        CreateSaleCommand cmd,
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Timing for the read-and-validate phase; it is only recorded once every check has passed,
        // so a rejected sale records no prepare sample.
        var prepareStart = SalePhaseProbe.Start();

        // An empty sale is rejected before any database read.
        if (cmd.Lines.Count == 0)
            throw new SaleValidationException("Satışta en az bir ürün olmalıdır.", "EMPTY_SALE");

        // Rejects a negative sale discount, any line with a negative price override, a negative
        // line discount or a quantity of zero or less, and any payment of zero or less. Later
        // total checks therefore only ever see positive tenders.
        if (cmd.TotalDiscount.Minor < 0
            || cmd.Lines.Any(a => a.UnitPriceOverride is { Minor: < 0 } || a.DiscountAmount.Minor < 0 || a.Quantity.Scaled <= 0)
            || cmd.Payments.Any(p => p.Amount.Minor <= 0))
            throw new SaleValidationException("Satış tutarları veya miktarları geçersiz.", "INVALID_SALE_REQUEST");

        foreach (var cmdPay in cmd.Payments)
        {
            // The change cap is applied to each payment on its own, not to the sum of change
            // across payments.
            if (cmdPay.ChangeGiven.Minor > MaxChangeGivenMinor)
                throw new SaleValidationException("Para üstü tutarı gerçekçi değil — alınan tutar yanlış girilmiş olabilir (barkod okutulmuş?).", "CHANGE_GIVEN_TOO_LARGE");
            // A CREDIT leg takes its customer from the payment first and falls back to the sale's
            // customer; a blank id counts as missing.
            if (cmdPay.Method == "CREDIT" && string.IsNullOrWhiteSpace(cmdPay.CustomerId ?? cmd.CustomerId))
                throw new SaleValidationException("Veresiye satışta cari seçimi zorunludur.", "CREDIT_SALE_REQUIRES_CUSTOMER");
            // Allocations must split the whole gross payment amount. Example: a 5000 payment with
            // allocations of 3000 and 2000 passes, while 3000 and 1500 fails. A payment with no
            // allocations sums to 0 and skips the check.
            var allocationAmountTotal = cmdPay.Allocations?.Aggregate(0L, static (sum, allocation) => sum + allocation.Amount.Minor) ?? 0L;
            if (cmdPay.Allocations is { Count: > 0 } && allocationAmountTotal != cmdPay.Amount.Minor)
                throw new SaleValidationException("Ürün bazlı ödeme dağılımı ödeme tutarıyla eşleşmiyor.", "ALLOCATION_AMOUNT_MISMATCH");
        }

        // Deriving the id from the idempotency key means a retried command maps to the same sales
        // row, and the lookup below detects the replay.
        var saleId = SaleIdFromIdempotencyKey(cmd.IdempotencyKey);

        var existing = await conn.QuerySingleOrDefaultAsync<ExistingSaleRow>(
            new CommandDefinition("""
                SELECT id, tenant_id, branch_id, terminal_id, document_no,
                       grand_total, subtotal_net, total_vat, total_discount, fiscal_status, queue_no
                FROM sales WHERE id = @SaleId
                """, new { SaleId = saleId }, tx, cancellationToken: ct));

        if (existing is not null)
        {
            // A replayed key must belong to the same tenant, branch and terminal, so the key
            // cannot be used to read back another terminal's sale.
            if (existing.tenant_id != cmd.TenantId
                || existing.branch_id != cmd.BranchId
                || existing.terminal_id != cmd.TerminalId)
            {
                throw new SaleValidationException(
                    "Geçersiz işlem anahtarı.",
                    "INVALID_IDEMPOTENCY_KEY");
            }
            // The replay returns the totals stored on the header. No stock or pro-cari work is
            // repeated, so the warning is false and the applied amount is 0.
            return new SaleResult(
                existing.id,
                existing.document_no,
                new Drabeno.Primitives.MoneyMinor(existing.grand_total),
                new Drabeno.Primitives.MoneyMinor(existing.subtotal_net),
                new Drabeno.Primitives.MoneyMinor(existing.total_vat),
                new Drabeno.Primitives.MoneyMinor(existing.total_discount),
                existing.fiscal_status,
                WasAlreadyCreated: true,
                NegativeStockWarning: false,
                QueueNo: (int?)existing.queue_no,
                0L);
        }

        // These distinct ids are reused as the IN list for the product, recipe, tracking, cost and
        // placeholder queries.
        var productIds = cmd.Lines.Select(l => l.ProductId).Distinct().ToArray();
        // effective_price prefers a live branch price over the product's list price. Deleted
        // products are filtered out, so they surface later as PRODUCT_NOT_FOUND. The category join
        // supplies the name that is snapshotted onto each line.
        var products = (await conn.QueryAsync<ProductRow>(new CommandDefinition(
                $"""
                SELECT p.id, p.name, p.unit, p.sale_price, p.vat_rate_bp, p.tax_mode, p.is_active,
                       {_dialect.Coalesce}(bp.sale_price, p.sale_price) AS effective_price,
                       c.name AS category_name, p.category_id
                FROM products p
                LEFT JOIN branch_prices bp
                  ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
                LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = p.tenant_id
                WHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.deleted_at IS NULL
                """,
                new { Ids = productIds, TenantId = cmd.TenantId, BranchId = cmd.BranchId }, tx, cancellationToken: ct)))
            .ToDictionary(p => p.id, StringComparer.Ordinal);

        // cmd is reassigned, so modifier enforcement, folding, pricing and every later step see
        // the variant-adjusted lines.
        cmd = cmd with { Lines = await VariantLinePricing.ApplyAsync(conn, tx, cmd.TenantId, cmd.Lines, ct) };

        // Required-modifier enforcement runs only when the command asks for it, and it runs before
        // retail modifier options are folded into the lines.
        if (cmd.EnforceRequiredModifiers)
            await EnforceRequiredModifiersAsync(cmd, conn, tx, products, ct);

        // Folding runs only when some line carries ModifierOptionIds. It replaces the lines again
        // before pricing.
        if (cmd.Lines.Any(l => l.ModifierOptionIds is { Count: > 0 }))
            cmd = cmd with { Lines = await FoldRetailModifiersAsync(cmd, conn, tx, products, ct) };

        // With the recipe module off, SaleRecipeContext.Empty is used. The modifier option ids are
        // collected from the lines after folding.
        var recipeEnabled = await RestaurantGuard.IsRecipeModuleEnabledAsync(
            conn, cmd.TenantId, tx, ct, _capabilities);
        var modifierIds = cmd.Lines.Where(l => l.Modifiers is { Count: > 0 })
            .SelectMany(l => l.Modifiers ?? Array.Empty<SelectedModifierLine>())
            .Select(m => m.OptionId).Distinct(StringComparer.Ordinal).ToArray();
        var recipeContext = recipeEnabled
            ? await RecipeService.BuildSaleContextAsync(conn, tx, cmd.TenantId, productIds, modifierIds, ct)
            : SaleRecipeContext.Empty;

        // Products with track_stock=0 get no direct product movement in the line loop. Their
        // modifier recipe components are still applied.
        var untrackedProductIds = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM products WHERE tenant_id=@TenantId AND id IN @Ids AND track_stock=0",
                new { TenantId = cmd.TenantId, Ids = productIds }, tx, cancellationToken: ct)))
            .ToHashSet(StringComparer.Ordinal);

        // The LEFT JOIN gives one row per stock snapshot of the product in this branch and
        // warehouse. A product without a snapshot still yields a row, with VariantId '' and
        // AvgUnitCost 0. Rows that share the same product and variant key overwrite one another in
        // the map that ctx.ResolveLineCost reads.
        var costRows = await conn.QueryAsync<SaleLineCostRow>(new CommandDefinition(
                $"""
                SELECT p.id AS ProductId, {_dialect.Coalesce}(s.variant_id, '') AS VariantId,
                       p.purchase_price AS PurchasePrice, {_dialect.Coalesce}(s.avg_unit_cost, 0) AS AvgUnitCost
                FROM products p
                LEFT JOIN stock_snapshots s
                  ON s.product_id = p.id AND s.tenant_id = p.tenant_id
                 AND s.branch_id = @BranchId AND s.warehouse_id = @WarehouseId
                WHERE p.tenant_id=@TenantId AND p.id IN @Ids
                """,
                new { TenantId = cmd.TenantId, BranchId = cmd.BranchId, WarehouseId = cmd.WarehouseId, Ids = productIds },
                tx, cancellationToken: ct));
        var costByProductVariant = new Dictionary<(string ProductId, string VariantId), (long Purchase, long AvgUnitCost)>();
        foreach (var c in costRows)
            costByProductVariant[(c.ProductId, c.VariantId)] = (c.PurchasePrice, c.AvgUnitCost);
        // Filled in line order, in parallel with lineIds, and carried on the context for the line
        // wire.
        var lineCosts = new List<(long UnitCost, string Source)>(cmd.Lines.Count);

        // Snapshot operator + station names so the receipt keeps the
        // cashier / till for this sale even if the source rows
        // are renamed or removed later (users.full_name, terminals.name).
        var cashierName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT full_name FROM users WHERE id=@UserId AND tenant_id=@TenantId",
            new { UserId = cmd.UserId, TenantId = cmd.TenantId }, tx, cancellationToken: ct));
        // Either name is null if its row is missing. The header then stores a null snapshot rather
        // than failing.
        var terminalName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM terminals WHERE id=@TerminalId AND tenant_id=@TenantId",
            new { TerminalId = cmd.TerminalId, TenantId = cmd.TenantId }, tx, cancellationToken: ct));

        // A line may only carry a NameOverride when its product is an online placeholder. Inactive
        // products are also looked up because placeholders may be sold while inactive. When
        // neither list has entries, the query is skipped and the set is empty.
        var overrideProductIds = cmd.Lines.Where(l => l.NameOverride is not null)
            .Select(l => l.ProductId).ToList();
        var inactiveProductIds = products.Values.Where(p => !p.IsActive).Select(p => p.id).ToList();
        var placeholderIds = overrideProductIds.Count == 0 && inactiveProductIds.Count == 0
            ? new HashSet<string>(StringComparer.Ordinal)
            : (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM products WHERE tenant_id=@TenantId AND id IN @Ids AND is_online_placeholder=1",
                new { TenantId = cmd.TenantId, Ids = overrideProductIds.Concat(inactiveProductIds)
                    .Distinct(StringComparer.Ordinal).ToArray() },
                tx, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
        // Any overridden line whose product is not a placeholder rejects the whole sale.
        if (overrideProductIds.Any(id => !placeholderIds.Contains(id)))
            throw new SaleValidationException(
                "Satır adı/KDV yalnız online sistem ürününde değiştirilebilir.", "LINE_OVERRIDE_NOT_ALLOWED");

        // Every requested product must have been loaded, meaning it belongs to the tenant and is
        // not deleted. It must also be active unless it is a placeholder.
        foreach (var pid in productIds)
        {
            if (!products.TryGetValue(pid, out var p))
                throw new SaleValidationException("Ürün bulunamadı. Ürün silinmiş olabilir.", "PRODUCT_NOT_FOUND");
            if (!p.IsActive && !placeholderIds.Contains(pid))
                throw new SaleValidationException($"'{p.name}' satışa kapalı.", "PRODUCT_INACTIVE");
        }

        // Variant checks run only after every product is known to exist, so they can rely on the
        // products map.
        await ValidateVariantSelectionAsync(conn, tx, cmd, products, productIds, ct);

        var branchNeg = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT negative_stock_mode FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { cmd.BranchId, cmd.TenantId }, tx, cancellationToken: ct));
        // A missing branch row or a null column falls back to "BLOCK". The value goes into the
        // context, where CheckNegativeStock applies it to each projected quantity.
        var negativeStockMode = branchNeg ?? "BLOCK";

        // The effective customer for each CREDIT leg, deduplicated. Each id in this list gets one
        // limit check and, unless the sale is deferred, one cari debt entry.
        var creditCustomerIds = cmd.Payments
            .Where(p => p.Method == "CREDIT")
            .Select(p => p.CustomerId ?? cmd.CustomerId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The sale-level customer is added even when no credit is used, so it too must exist and
        // be active.
        var affectedCustomerIds = creditCustomerIds
            .Concat(string.IsNullOrWhiteSpace(cmd.CustomerId) ? Array.Empty<string>() : [cmd.CustomerId])
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A single query covers all affected customers. An id absent from the result raises
        // CUSTOMER_NOT_FOUND, and is_active 0 raises CUSTOMER_INACTIVE.
        var customerRows = affectedCustomerIds.Length == 0
            ? new Dictionary<string, CustomerRow>(StringComparer.Ordinal)
            : (await conn.QueryAsync<CustomerRow>(new CommandDefinition(
                    "SELECT id, is_active, credit_limit_kurus FROM cari_hesap WHERE id IN @Ids AND tenant_id=@TenantId",
                    new { Ids = affectedCustomerIds, TenantId = cmd.TenantId }, tx, cancellationToken: ct)))
                .ToDictionary(c => c.id, StringComparer.Ordinal);
        foreach (var customerId in affectedCustomerIds)
        {
            if (!customerRows.TryGetValue(customerId, out var customer))
                throw new SaleValidationException("Seçilen cari bulunamadı.", "CUSTOMER_NOT_FOUND");
            if (customer.is_active == 0)
                throw new SaleValidationException("Seçilen cari pasif.", "CUSTOMER_INACTIVE");
        }

        // The pro-cari step can return a rewritten command, which replaces cmd before totals are
        // computed. Its outcome is kept for RecordProCariAsync once the sale exists and for the
        // AppliedAmount in the result.
        var proCariOutcome = await ApplyProCariAsync(cmd, conn, tx, products, now, ct);
        cmd = proCariOutcome.Command;

        // The loyalty discount is added on top of the sale discount before totals are computed.
        LoyaltyRedemptionRow? loyaltyRedemption = null;
        // Starts as the command's own discount. A redemption adds its DiscountKurus on top.
        var effectiveDiscount = cmd.TotalDiscount;
        if (!string.IsNullOrWhiteSpace(cmd.LoyaltyRedemptionId))
        {
            try
            {
                // The redemption is loaded against this sale id and customer. A
                // LoyaltyRedeemException is rethrown as a validation error that keeps its message
                // and code.
                loyaltyRedemption = await LoyaltyRedemptionService
                    .LoadForSaleAsync(conn, tx, cmd.TenantId, cmd.LoyaltyRedemptionId.Trim(), saleId, cmd.CustomerId, ct);
            }
            catch (Drabeno.LocalCore.Loyalty.LoyaltyRedeemException ex)
            {
                throw new SaleValidationException(ex.Message, ex.Code);
            }
            effectiveDiscount = new Drabeno.Primitives.MoneyMinor(effectiveDiscount.Minor + loyaltyRedemption.DiscountKurus);
        }
        // These totals drive the allocation checks, the payment match, the header, the lines and
        // the outbox payload.
        var grandComputed = PricingEngine.Calculate(cmd.Lines, products, effectiveDiscount);

        if (loyaltyRedemption is not null)
        {
            // The redeemed discount must be fully absorbed and leave at least 1.00 TL to pay.
            var baseComputed = PricingEngine.Calculate(cmd.Lines, products, cmd.TotalDiscount);
            // Pricing is recomputed without the loyalty discount, and the two grand totals must
            // differ by exactly the redeemed amount. Example: a base of 15000 with a 2000
            // redemption must give 13000. A base of 2050 with a 2000 redemption gives 50, which is
            // under 100 and is rejected.
            if (baseComputed.GrandTotal.Minor - grandComputed.GrandTotal.Minor != loyaltyRedemption.DiscountKurus
                || grandComputed.GrandTotal.Minor < 100)
                throw new SaleValidationException(
                    "Puan indirimi sepet tutarına sığmıyor (en az 1,00 TL ödenecek kalmalı). Puanı kaldırıp yeniden uygulayın.",
                    "LOYALTY_REDEMPTION_EXCEEDS_TOTAL");
        }

        // Allocations are pooled across all payments per line index. Example: two payments
        // allocating 600 and 500 to a line whose total is 1000 fail ALLOCATION_EXCEEDS_LINE_TOTAL.
        // An allocation without a quantity counts as 0 toward the quantity limit.
        foreach (var f in cmd.Payments.SelectMany(p => p.Allocations ?? []).GroupBy(a => a.LineIndex))
        {
            var lineTotal = grandComputed.Lines[f.Key].LineTotal.Minor;
            var allocatedAmount = f.Sum(a => a.Amount.Minor);
            if (allocatedAmount > lineTotal)
                throw new SaleValidationException("Ürün bazlı ödeme dağılımı satır tutarını aşıyor.", "ALLOCATION_EXCEEDS_LINE_TOTAL");
            if (f.Sum(a => a.Quantity?.Scaled ?? 0) > cmd.Lines[f.Key].Quantity.Scaled)
                throw new SaleValidationException("Ürün bazlı ödeme dağılımı satır miktarını aşıyor.", "ALLOCATION_EXCEEDS_LINE_QUANTITY");
        }

        // Records the credit customers whose limit was exceeded with an approver present. For
        // those customers the approver is stored on the payment and an approval audit is written.
        var cashierApprovedCustomers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var customerId in creditCustomerIds)
        {
            var creditTotal = cmd.Payments
                .Where(p => p.Method == "CREDIT" && (p.CustomerId ?? cmd.CustomerId) == customerId)
                .Aggregate(0L, static (sum, payment) => sum + payment.Amount.Minor);
            // The check applies only when the customer has a credit_limit_kurus. A null limit
            // means unlimited. The current ledger balance plus this sale's credit for that
            // customer must not exceed the limit unless CreditLimitApprovedByUserId is set.
            if (creditTotal > 0 && customerRows[customerId].credit_limit_kurus is { } creditLimit
                && await CariLedger.GetBakiyeKurusAsync(conn, tx, customerId, ct) + creditTotal > creditLimit)
            {
                if (string.IsNullOrWhiteSpace(cmd.CreditLimitApprovedByUserId))
                    throw new SaleValidationException("Bu cari için kredi limiti aşılıyor. Yönetici onayı gerekir.", "CREDIT_LIMIT_EXCEEDED");
                cashierApprovedCustomers.Add(customerId);
            }
        }

        // The net tender must equal the grand total exactly. Example: a grand total of 4750 paid
        // with 5000 cash and 250 change gives 4750 and passes. Overpaying without recording change
        // fails.
        var paidTotal = cmd.Payments.Aggregate(MoneyMinor.Zero, static (sum, payment) => sum + payment.Amount)
            - cmd.Payments.Aggregate(MoneyMinor.Zero, static (sum, payment) => sum + payment.ChangeGiven);
        if (paidTotal != grandComputed.GrandTotal)
            throw new SaleValidationException("Ödeme toplamı satış toplamıyla eşleşmiyor.", "PAYMENT_TOTAL_MISMATCH");

        // Without a shift id, the terminal's open shift is used. It may still be null.
        if (string.IsNullOrEmpty(cmd.ShiftId))
            cmd = cmd with { ShiftId = await ShiftService.FindOpenShiftIdAsync(conn, tx, cmd.TenantId, cmd.TerminalId, ct) };

        // Document and queue numbers are taken only after every validation has passed. Queue
        // numbers are drawn only when requested, per branch and scoped by now.
        var (documentNo, terminalCode) = await NextDocumentNoAsync(conn, tx, cmd, ct);
        int? queueNo = cmd.AllocateQueueNo
            ? await NextQueueNoAsync(conn, tx, cmd.TenantId, cmd.BranchId, now, ct)
            : null;

        // Per-line ikram amounts are indexed like grandComputed.Lines. Their sum goes on the
        // header and, when positive, into the payload.
        var lineIkramMinor = ComputeLineIkramMinor(cmd, grandComputed.Lines);
        var ikramTotal = lineIkramMinor.Sum();
        SalePhaseProbe.Record("prepare", prepareStart);

        var headerStart = SalePhaseProbe.Start();
        // A deferred sale is stored as Draft and every other sale as Completed. fiscal_status
        // always starts as FiscalPending and is changed only by the e-invoice branch at the end.
        // The currency is fixed to TRY.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO sales
             (id, tenant_id, branch_id, terminal_id, shift_id, user_id, customer_id, document_no,
              status, fiscal_status, subtotal_net, total_vat, total_discount, grand_total,
              currency, note, completed_at, created_at, updated_at,
              cashier_name_snapshot, terminal_name_snapshot, terminal_code_snapshot, sale_channel, external_order_ref,
              ikram_total, queue_no, service_mode, order_note, loyalty_discount)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @ShiftId, @UserId, @CustomerId, @DocumentNo,
              @Status, 'FiscalPending', @SubtotalNet, @TotalVat, @TotalDiscount, @GrandTotal,
              'TRY', @Note, @Now, @Now, @Now,
              @CashierName, @TerminalName, @TerminalCode, @SaleChannel, @ExternalOrderRef,
              @IkramTotal, @QueueNo, @ServiceMode, @OrderNote, @LoyaltyDiscount)
            """,
            new
            {
                Id = saleId, cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.ShiftId, cmd.UserId, cmd.CustomerId,
                DocumentNo = documentNo,
                Status = cmd.DeferUntilFiscal ? "Draft" : "Completed",
                SubtotalNet = grandComputed.SubtotalNet.Minor,
                TotalVat = grandComputed.TotalVat.Minor,
                TotalDiscount = grandComputed.TotalDiscount.Minor,
                GrandTotal = grandComputed.GrandTotal.Minor,
                IkramTotal = ikramTotal,
                cmd.Note,
                Now = now,
                CashierName = cashierName,
                TerminalName = terminalName,
                TerminalCode = terminalCode,
                cmd.SaleChannel,
                cmd.ExternalOrderRef,
                QueueNo = queueNo,
                cmd.ServiceMode,
                OrderNote = OrderNotes.Normalize(cmd.OrderNote),
                LoyaltyDiscount = loyaltyRedemption?.DiscountKurus ?? 0L,
            }, tx, cancellationToken: ct));
        // A new FiscalPending row now exists, so the cached pending count for the tenant is
        // dropped.
        FiscalPendingCountCache.Invalidate(cmd.TenantId);

        // The redemption is marked applied inside the same transaction, so rolling back the sale
        // also undoes the redemption.
        if (loyaltyRedemption is not null)
            await LoyaltyRedemptionService.MarkAppliedAsync(conn, tx, cmd.TenantId, loyaltyRedemption.Id, now, ct);

        // The invoice customer is stored whenever one is supplied. An e-document is created later
        // only if EInvoice is set as well.
        if (cmd.InvoiceCustomer is not null)
            await FiscalInvoiceCustomers.SaveAsync(conn, tx, cmd.TenantId, saleId, cmd.InvoiceCustomer, now, ct);
        SalePhaseProbe.Record("sale_header", headerStart);

        // lineNo is 1-based. cmd.Lines[lineNo - 1] assumes grandComputed.Lines has the same count
        // and order as cmd.Lines.
        var lineNo = 0;
        var lineIds = new List<string>(grandComputed.Lines.Count);
        // A slot stays null for every line when SkipStockMovements is set, because the loop
        // continues before assigning it.
        var lineStockComponents = new List<StockComponentV2Wire>?[grandComputed.Lines.Count];
        List<StockComponentV2Wire>? lineStockSink = null;
        // One context is shared by all lines and later by the payment and line wire serializers.
        // PlannedInThisSale starts empty on each call.
        var ctx = new SaleWriteContext
        {
            Cmd = cmd, Conn = conn, Tx = tx, Now = now, Ct = ct, Service = this,
            PlaceholderIds = placeholderIds, SaleId = saleId,
            PlannedInThisSale = new Dictionary<string, long>(StringComparer.Ordinal),
            NegativeStockMode = negativeStockMode, RecipeContext = recipeContext,
            CostByProductVariant = costByProductVariant, LineIds = lineIds, LineCosts = lineCosts,
            LineIkramMinor = lineIkramMinor, LineStockComponents = lineStockComponents!,
        };

        // Variant display names are loaded once for all lines. When FormatVariantName returns
        // null, no entry is added and that line's variant_name is stored as null.
        var variantIds = cmd.Lines.Select(l => l.VariantId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        var variantNames = new Dictionary<string, string>(StringComparer.Ordinal);
        if (variantIds.Count > 0)
        {
            var variantRows = await conn.QueryAsync(new CommandDefinition(
                "SELECT id, color, size FROM product_variants WHERE id IN @Ids",
                new { Ids = variantIds }, tx, cancellationToken: ct));
            foreach (var row in variantRows)
            {
                var fields = (IDictionary<string, object>)row;
                var id = (string)fields["id"];
                var name = VariantLineNaming.FormatVariantName(fields["color"] as string, fields["size"] as string);
                if (name is not null)
                    variantNames[id] = name;
            }
        }

        foreach (var line in grandComputed.Lines)
        {
            lineNo++;
            // Each line gets its id before anything else. lineIds must hold every line before the
            // payment loop, because allocations look ids up by LineIndex.
            var lineId = Drabeno.LocalCore.Domain.Ulid.NewUlid();
            lineIds.Add(lineId);
            var cmdLine = cmd.Lines[lineNo - 1];
            var variantId = cmdLine.VariantId;
            var variantName = string.IsNullOrEmpty(variantId) ? null : variantNames.GetValueOrDefault(variantId);

            var lineStart = SalePhaseProbe.Start();
            // The ikram reason is kept only when the line has a positive ikram amount and a
            // non-blank reason. external_item_ref is kept only on NameOverride lines.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO sale_lines
                 (id, sale_id, line_no, product_id, variant_id, product_name, quantity, unit, unit_price,
                  vat_rate_bp, tax_mode, discount_amount, line_net, vat_amount, line_total,
                  source_barcode, created_at, category_name_snapshot, variant_name, ikram_amount, ikram_reason, note,
                  external_item_ref)
                VALUES
                 (@Id, @SaleId, @LineNo, @ProductId, @VariantId, @ProductName, @Quantity, @Unit, @UnitPrice,
                  @VatRateBp, @TaxMode, @DiscountAmount, @LineNet, @VatAmount, @LineTotal,
                  @SourceBarcode, @Now, @CategoryName, @VariantName, @IkramAmount, @IkramReason, @Note,
                  @ExternalItemRef)
                """,
                new
                {
                    Id = lineId,
                    SaleId = saleId,
                    LineNo = lineNo,
                    line.ProductId,
                    VariantId = variantId,
                    line.ProductName,
                    Quantity = line.Quantity.Scaled,
                    line.Unit,
                    UnitPrice = line.UnitPrice.Minor,
                    VatRateBp = line.VatRate.BasisPoints,
                    line.TaxMode,
                    DiscountAmount = line.DiscountAmount.Minor,
                    LineNet = line.LineNet.Minor,
                    VatAmount = line.VatAmount.Minor,
                    LineTotal = line.LineTotal.Minor,
                    line.SourceBarcode,
                    Now = now,
                    line.CategoryName,
                    VariantName = variantName,
                    IkramAmount = lineIkramMinor[lineNo - 1],
                    IkramReason = lineIkramMinor[lineNo - 1] > 0 && !string.IsNullOrWhiteSpace(cmdLine.IkramReason)
                        ? cmdLine.IkramReason.Trim()
                        : null,
                    Note = OrderNotes.Normalize(cmdLine.Note),
                    ExternalItemRef = cmdLine.NameOverride == null ? null : cmdLine.ExternalItemRef,
                }, tx, cancellationToken: ct));

            if (cmdLine.Modifiers is { Count: > 0 } lineModifierRows)
            {
                foreach (var modifier in lineModifierRows)
                {
                    // A modifier count of 0 or less is stored as 1.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO sale_line_modifiers (id, tenant_id, sale_line_id, option_id, count, created_at) VALUES (@Id, @TenantId, @SaleLineId, @OptionId, @Count, @Now)",
                        new
                        {
                            Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(),
                            cmd.TenantId,
                            SaleLineId = lineId,
                            modifier.OptionId,
                            Count = Math.Max(1, modifier.Count),
                            Now = now,
                        }, tx, cancellationToken: ct));
                }
            }
            SalePhaseProbe.Record("sale_lines", lineStart);

            // The unit cost comes from the cost map through the context. It is written to
            // sale_line_costs and also kept in lineCosts for the line wire.
            var (unitCost, costSource) = ctx.ResolveLineCost(line, variantId, cmdLine.Modifiers);
            lineCosts.Add((unitCost, costSource));
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO sale_line_costs (sale_line_id, tenant_id, branch_id, sale_id, unit_cost_minor, cost_source, created_at)
                VALUES (@SaleLineId, @TenantId, @BranchId, @SaleId, @UnitCost, @Source, @Now)
                """,
                new
                {
                    SaleLineId = lineId,
                    cmd.TenantId,
                    cmd.BranchId,
                    SaleId = saleId,
                    UnitCost = unitCost,
                    Source = costSource,
                    Now = now,
                }, tx, cancellationToken: ct));

            // The cost row is written first, so a sale that skips stock movements still records
            // line costs. It produces no stock sink, movement or recipe consumption.
            if (cmd.SkipStockMovements)
                continue;

            // A fresh sink per line is set both on the context, where ApplyRecipeComponentsAsync
            // fills it, and in this line's array slot.
            lineStockSink = ctx.LineStockSink = new List<StockComponentV2Wire>();
            lineStockComponents[lineNo - 1] = lineStockSink;
            var lineModifiers = cmdLine.Modifiers ?? Array.Empty<SelectedModifierLine>();

            // A product with a recipe consumes only its resolved components, including those from
            // its modifiers. It skips the product's own movement and the separate modifier step
            // below.
            if (recipeContext.HasRecipe(line.ProductId))
            {
                var resolution = recipeContext.Resolve(line.ProductId, line.Unit, line.Quantity.Scaled, lineModifiers);
                await ctx.ApplyRecipeComponentsAsync(resolution.Components);
                continue;
            }

            if (!untrackedProductIds.Contains(line.ProductId))
            {
                var stockStart = SalePhaseProbe.Start();
                // The stock component for the product itself, with an empty variant id sent as
                // null.
                lineStockSink.Add(new StockComponentV2Wire(
                    line.ProductId, string.IsNullOrEmpty(variantId) ? null : variantId, line.Quantity.Scaled, cmd.WarehouseId));

                if (cmd.DeferUntilFiscal)
                {
                    // The deferred path reserves the stock instead of moving it, with zero costs.
                    // Its event id is derived from saleId and lineNo, so the same sale and line
                    // always give the same id. The projected availability after all reservations
                    // is then checked.
                    var plannedQuantity = await ctx.ReserveDeferredAsync(
                        line.ProductId, variantId, line.Quantity.Scaled, line.Unit, 0L, 0L,
                        DeterministicMovementEventId(saleId, lineNo));
                    SalePhaseProbe.Record("stock", stockStart);
                    var projected = await ctx.AvailableAfterReservationsAsync(plannedQuantity, line.ProductId, variantId);
                    ctx.CheckNegativeStock(projected, line.ProductName);
                }
                else
                {
                    // The immediate path writes a SALE movement with the negated quantity and zero
                    // cost, using the same deterministic source_event_id scheme as the deferred
                    // path.
                    var movementId = Drabeno.LocalCore.Domain.Ulid.NewUlid();
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO stock_movements
                         (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
                          unit_cost, total_cost, document_id, document_type, user_id, terminal_id,
                          source_event_id, occurred_at, created_at)
                        VALUES
                         (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'SALE', @Quantity, @Unit,
                          0, 0, @SaleId, 'SALE', @UserId, @TerminalId, @SourceEventId, @Now, @Now)
                        """,
                        new
                        {
                            Id = movementId,
                            cmd.TenantId,
                            cmd.BranchId,
                            cmd.WarehouseId,
                            line.ProductId,
                            VariantId = variantId,
                            Quantity = -line.Quantity.Scaled,
                            line.Unit,
                            SaleId = saleId,
                            cmd.UserId,
                            cmd.TerminalId,
                            SourceEventId = DeterministicMovementEventId(saleId, lineNo),
                            Now = now,
                        }, tx, cancellationToken: ct));
                    // The snapshot upsert returns the new on-hand quantity. Reservations are then
                    // subtracted from it before the negative-stock check.
                    var snapshotQuantity = await UpsertSnapshotAsync(
                        conn, tx, cmd.TenantId, cmd.BranchId, cmd.WarehouseId, line.ProductId,
                        -line.Quantity.Scaled, movementId, now, ct, variantId);
                    SalePhaseProbe.Record("stock", stockStart);
                    var projected = await ctx.AvailableAfterReservationsAsync(snapshotQuantity, line.ProductId, variantId);
                    ctx.CheckNegativeStock(projected, line.ProductName);
                }
            }

            // A non-recipe line with modifiers applies the modifiers' recipe components. This runs
            // even for untracked products, which get no movement of their own.
            if (lineModifiers.Count > 0)
            {
                var modifierResolution = recipeContext.Resolve(line.ProductId, line.Unit, line.Quantity.Scaled, lineModifiers);
                await ctx.ApplyRecipeComponentsAsync(modifierResolution.Components);
            }
        }

        // A single audit row per sale records the negative-stock approval and its approver,
        // however many lines needed it.
        if (ctx.NegativeStockApprovalUsed)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO audit_logs\r\n (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'stock.negative.exceed_approve', 'Sale', @SaleId, @NewValue, @Now)",
                new { Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now), cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.UserId, SaleId = saleId,
                      NewValue = JsonSerializer.Serialize(new { saleId, userId = cmd.UserId, approvedByUserId = cmd.NegativeStockApprovedByUserId }), Now = now },
                tx, cancellationToken: ct));
        }

        // paymentIndex runs parallel to cmd.Payments. The two per-payment arrays are handed to the
        // context before the payload is built.
        var paymentIndex = 0;
        var odenmezByPayment = new (string Id, string Adi)?[cmd.Payments.Count];
        // IKRAM amounts are summed per person across all payments, so each person's limit check
        // covers the whole sale's ikram for them.
        var ikramByOdenmezKisi = cmd.Payments
            .Where(p => p.Method == "IKRAM" && !string.IsNullOrWhiteSpace(p.OdenmezKisiId))
            .GroupBy(p => p.OdenmezKisiId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount.Minor), StringComparer.Ordinal);
        // Ensures a person's limit is checked at most once per sale, even when they appear on
        // several IKRAM payments.
        var odenmezLimitChecked = new HashSet<string>(StringComparer.Ordinal);
        // The sale codes are loaded once and reused for every payment leg.
        var okcDisiSatisKodlari = await OkcDisiPolicy.LoadSaleKodsAsync(conn, tx, cmd.TenantId, ct);

        long okcDisiToplam = 0;
        var okcDisiKodlari = new SortedSet<string>(StringComparer.Ordinal);
        var okcDisiByPayment = new bool[cmd.Payments.Count];
        foreach (var pay in cmd.Payments)
        {
            var paymentStart = SalePhaseProbe.Start();
            // This id is the sale_payments row id and the parent of its allocation rows.
            var hareketId = Drabeno.LocalCore.Domain.Ulid.NewUlid();
            // One debt per effective credit customer (payment override ?? sale).
            var creditCustomerId = pay.Method == "CREDIT" ? pay.CustomerId ?? cmd.CustomerId : null;
            // The approver is stored only on credit legs for customers who went over their limit.
            var limitApprovedBy = creditCustomerId is not null && cashierApprovedCustomers.Contains(creditCustomerId)
                ? cmd.CreditLimitApprovedByUserId
                : null;
            (string Id, string Adi)? odenmezKisi = null;
            if (pay.Method == "IKRAM")
            {
                // An IKRAM payment must resolve to an active person; otherwise the sale is
                // rejected.
                var resolvedKisi = await OdenmezKisiEndpointRouteBuilderExtensions.ResolveActiveAsync(
                    conn, tx, cmd.TenantId, pay.OdenmezKisiId, ct);
                if (resolvedKisi is null)
                    throw new SaleValidationException("Ödenmez için tanımlı bir kişi seçilmelidir.", "ODENMEZ_KISI_REQUIRED");
                odenmezKisi = resolvedKisi;
                // The check is skipped when the caller has already run it. A blocking result
                // rejects the sale, and an exceeded but non-blocking result is only audited.
                if (!cmd.OdenmezLimitCheckedUpstream && odenmezLimitChecked.Add(odenmezKisi.Value.Id))
                {
                    var limitResult = await OdenmezLimit.CheckAsync(
                        conn, tx, _dialect, cmd.TenantId, cmd.BranchId, odenmezKisi.Value.Id,
                        ikramByOdenmezKisi.GetValueOrDefault(odenmezKisi.Value.Id), now, ct);
                    if (limitResult.Blocks)
                        throw new SaleValidationException(
                            OdenmezLimit.ExceededMessage(odenmezKisi.Value.Adi, limitResult), "ODENMEZ_LIMIT_EXCEEDED");
                    if (limitResult.Exceeded)
                        await OdenmezLimit.WriteExceededAuditAsync(
                            conn, tx, _dialect, cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.UserId, "Sale",
                            saleId, odenmezKisi.Value.Id, odenmezKisi.Value.Adi, limitResult, now, ct);
                }
            }
            odenmezByPayment[paymentIndex] = odenmezKisi;
            // For OKC-disi legs, the net amount (amount minus change) is added to the running
            // total and the trimmed method code is collected. The sorted set keeps the audited
            // codes in a stable order.
            var okcDisi = OkcDisiPolicy.IsOkcDisiLeg(okcDisiSatisKodlari, pay.Method, pay.PaymentMethodKod);
            okcDisiByPayment[paymentIndex] = okcDisi;
            if (okcDisi)
            {
                okcDisiToplam += pay.Amount.Minor - pay.ChangeGiven.Minor;
                okcDisiKodlari.Add(pay.PaymentMethodKod!.Trim());
            }
            // The due date goes through the dialect's text-to-date conversion. The boolean flags
            // are stored as 0 or 1.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO sale_payments\r\n (id, sale_id, method, amount, change_given, reference, created_at,\r\n  customer_id, due_date, note, approved_by_user_id, externally_collected,\r\n  odenmez_kisi_id, odenmez_kisi_adi, payment_method_kod, okc_disi)\r\nVALUES\r\n (@Id, @SaleId, @Method, @Amount, @ChangeGiven, @Reference, @Now,\r\n  @CustomerId, " + _dialect.DateFromText("@DueDate") + ", @Note, @ApprovedByUserId, @ExternallyCollected,\r\n  @OdenmezKisiId, @OdenmezKisiAdi, @PaymentMethodKod, @OkcDisi)",
                new { Id = hareketId, SaleId = saleId, Method = pay.Method, Amount = pay.Amount.Minor, ChangeGiven = pay.ChangeGiven.Minor,
                      Reference = pay.Reference, Now = now, CustomerId = creditCustomerId, DueDate = pay.DueDate, Note = pay.Note,
                      ApprovedByUserId = limitApprovedBy, ExternallyCollected = pay.ExternallyCollected ? 1 : 0,
                      OdenmezKisiId = odenmezKisi?.Id, OdenmezKisiAdi = odenmezKisi?.Adi, pay.PaymentMethodKod,
                      OkcDisi = okcDisi ? 1 : 0 }, tx, cancellationToken: ct));
            if (pay.Allocations is { Count: > 0 } allocations)
            {
                // Allocation ids are derived from the payment id and a 1-based index, and each
                // line id is resolved through lineIds by LineIndex.
                var allocIndex = 0;
                foreach (var allocation in allocations)
                {
                    allocIndex++;
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO sale_payment_allocations
                         (id, sale_payment_id, sale_line_id, quantity, amount_minor, created_at)
                        VALUES (@Id, @SalePaymentId, @SaleLineId, @Quantity, @AmountMinor, @Now)
                        """,
                        new
                        {
                            Id = DeterministicAllocationId(hareketId, allocIndex),
                            SalePaymentId = hareketId,
                            SaleLineId = lineIds[allocation.LineIndex],
                            Quantity = allocation.Quantity?.Scaled,
                            AmountMinor = allocation.Amount.Minor,
                            Now = now,
                        }, tx, cancellationToken: ct));
                }
            }
            // Only non-deferred legs other than CREDIT and IKRAM that leave a positive net amount
            // reach the treasury. Example: 5000 cash with 250 change posts a GIRIS of 4750. If no
            // kasa account resolves for the method, nothing is posted.
            var changeKurus = pay.Amount.Minor - pay.ChangeGiven.Minor;
            if (!cmd.DeferUntilFiscal && pay.Method is not "CREDIT" and not "IKRAM" && changeKurus > 0)
            {
                var kasaHesapId = await TreasuryLedger.ResolveKasaHesapIdAsync(
                    conn, tx, cmd.TenantId, cmd.TerminalId, cmd.BranchId, pay.Method, ct);
                if (kasaHesapId is not null)
                {
                    var saleScope = new AuthenticatedScope(
                        cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.WarehouseId, cmd.UserId);
                    var saleBusinessDay = await BusinessDay.ForBranchAsync(conn, tx, cmd.BranchId, now, ct);
                    // The movement id is derived from saleId and paymentIndex. The insert's result
                    // is discarded.
                    _ = await TreasuryLedger.TryInsertHareketAsync(
                        conn, tx, _dialect, saleScope,
                        DeterministicPaymentHareketId(saleId, paymentIndex),
                        kasaHesapId, "GIRIS", changeKurus,
                        "SATIS", $"{pay.Method}{paymentIndex}", "Sale", saleId, cmd.ShiftId, null,
                        saleBusinessDay, now, ct);

                    // Cash legs with a known shift also bind that shift to the resolved kasa
                    // account.
                    if (pay.Method == "CASH" && cmd.ShiftId is not null)
                    {
                        await TreasuryLedger.LazyBindShiftKasaHesapAsync(
                            conn, tx, cmd.ShiftId, kasaHesapId, ct);
                    }
                }
            }
            // The approval audit is written once per over-limit credit leg, with that leg's net
            // amount.
            if (limitApprovedBy is not null)
                await CariLedger.InsertAuditAsync(conn, tx, _dialect,
                    new AuthenticatedScope(cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.WarehouseId, cmd.UserId),
                    "cari.credit_limit.exceed_approve", "CariHesap", creditCustomerId,
                    null,
                    new { saleId, userId = cmd.UserId, approvedByUserId = limitApprovedBy, amount = changeKurus },
                    now, ct);
            // Each IKRAM payment gets its own audit row with its amount, note and person.
            if (pay.Method == "IKRAM")
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO audit_logs\r\n (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'sale.payment.ikram', 'Sale', @SaleId, @NewValue, @Now)",
                    new { Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now), cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.UserId, SaleId = saleId,
                          NewValue = JsonSerializer.Serialize(new { saleId, salePaymentId = hareketId,
                              amount = pay.Amount.Minor, note = pay.Note, odenmezKisiId = odenmezKisi?.Id, odenmezKisiAdi = odenmezKisi?.Adi }), Now = now },
                    tx, cancellationToken: ct));
            // The index must advance at the end of every iteration to stay aligned with the
            // per-payment arrays and the treasury ids.
            paymentIndex++;
            SalePhaseProbe.Record("payments", paymentStart);
        }

        var creditLegNo = 0;
        // Deferred sales post no cari debt here. Otherwise each credit customer gets one borc
        // entry for the sum of all their credit legs.
        var creditPaymentByCustomer = cmd.DeferUntilFiscal ? Array.Empty<string>() : creditCustomerIds;
        foreach (var customerId in creditPaymentByCustomer)
        {
            // creditLegNo advances before the zero-total skip, so each deterministic debt id
            // depends only on the customer's position in creditCustomerIds.
            creditLegNo++;
            var creditTotal = cmd.Payments
                .Where(p => p.Method == "CREDIT" && (p.CustomerId ?? cmd.CustomerId) == customerId)
                .Aggregate(0L, static (sum, payment) => sum + payment.Amount.Minor);
            if (creditTotal <= 0)
                continue;
            var creditStart = SalePhaseProbe.Start();
            await CariLedger.TryInsertHareketAsync(
                conn, tx, _dialect,
                new AuthenticatedScope(cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.WarehouseId, cmd.UserId),
                DeterministicSaleHareketId(saleId, creditLegNo), customerId,
                now, "borc", creditTotal, "satis", saleId,
                $"Veresiye satış {documentNo}", now, ct);
            SalePhaseProbe.Record("payments", creditStart);
        }

        // A single audit row records the OKC-disi total, its codes and the grand total, and only
        // when that total is positive.
        if (okcDisiToplam > 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO audit_logs\r\n (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'sale.payment.okc_disi', 'Sale', @SaleId, @NewValue, @Now)",
                new { Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now), cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.UserId, SaleId = saleId,
                      NewValue = JsonSerializer.Serialize(new { saleId, bildirimlikTutar = okcDisiToplam, kodlar = okcDisiKodlari.ToArray(),
                          grandTotal = grandComputed.GrandTotal.Minor }), Now = now },
                tx, cancellationToken: ct));
        }

        // The per-payment arrays must be set before ToPaymentDetailWire runs while the payload is
        // built.
        ctx.OdenmezByPayment = odenmezByPayment;
        ctx.OkcDisiByPayment = okcDisiByPayment;
        // The payload always reports FiscalPending, even when the e-invoice branch later marks the
        // sale NotRequired. The stock mode is NONE when movements were skipped, and ikram is null
        // when zero.
        var outboxStart = SalePhaseProbe.Start();
        // Payment summaries: one per tender method, amount net of change.
        var payload = SyncPayloadJson.SerializeExact(new SaleCompletedV2Wire(
            saleId, documentNo, cmd.TenantId, cmd.BranchId,
            cmd.TerminalId, grandComputed.GrandTotal.Minor,
            grandComputed.SubtotalNet.Minor, grandComputed.TotalVat.Minor,
            grandComputed.TotalDiscount.Minor, "TRY", cmd.UserId,
            cashierName, cmd.CustomerId, cmd.SaleChannel,
            cmd.ExternalOrderRef, "FiscalPending", terminalCode,
            grandComputed.Lines.Select(ctx.ToLineWire).ToList(),
            cmd.Payments.GroupBy(p => p.Method, StringComparer.Ordinal)
                .Select(g => new PaymentSummaryV2Wire(g.Key,
                    g.Sum(p => p.Amount.Minor) - g.Sum(p => p.ChangeGiven.Minor))).ToList(),
            cmd.Payments.Select(ctx.ToPaymentDetailWire).ToList(),
            cmd.ShiftId, now, queueNo, null,
            cmd.SkipStockMovements ? "NONE" : "COMPONENTS",
            ikramTotal > 0 ? ikramTotal : null));
        // A deferred sale stages the same payload in sale_pending_outbox. Otherwise the event is
        // written to the outbox with EventId equal to saleId, so each sale has exactly one
        // SaleCompleted event id.
        if (cmd.DeferUntilFiscal)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO sale_pending_outbox (sale_id, event_type, schema_version, payload_json, created_at)\r\nVALUES (@SaleId, 'SaleCompleted', 2, @Payload, @Now)",
                new { SaleId = saleId, Payload = payload, Now = now }, tx, cancellationToken: ct));
        }
        else
        {
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                EventId: saleId, TenantId: cmd.TenantId, BranchId: cmd.BranchId, TerminalId: cmd.TerminalId,
                AggregateType: "Sale", AggregateId: saleId, EventType: "SaleCompleted",
                SchemaVersion: 2, AggregateVersion: null, PayloadJson: payload, OccurredAt: now), ct);
        }
        SalePhaseProbe.Record("outbox", outboxStart);

        var auditStart = SalePhaseProbe.Start();
        // The sale.complete audit is written only for sales that are not deferred.
        if (!cmd.DeferUntilFiscal)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO audit_logs\r\n (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'sale.complete', 'Sale', @SaleId, @NewValue, @Now)",
                new { Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(), cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.UserId, SaleId = saleId,
                      NewValue = JsonSerializer.Serialize(new { documentNo, grandTotal = grandComputed.GrandTotal.Minor }), Now = now },
                tx, cancellationToken: ct));
        }
        SalePhaseProbe.Record("audit", auditStart);

        // The pro-cari outcome is recorded only now, once the sale id and final grand total exist.
        await RecordProCariAsync(cmd, conn, tx, saleId, proCariOutcome, grandComputed.GrandTotal.Minor, now, ct);

        string fiscalStatus = "FiscalPending";
        // Requires both EInvoice and InvoiceCustomer. The e-document is created, the header is
        // switched to NotRequired, and the not-required fiscal event is written only for sales
        // that are not deferred.
        if (cmd.EInvoice is not null && cmd.InvoiceCustomer is not null)
        {
            await SaleEInvoiceDocumentStore.CreateForSaleInTransactionAsync(
                conn, tx, _dialect, cmd.TenantId, saleId, cmd.EInvoice, now, ct);
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sales SET fiscal_status='NotRequired' WHERE id=" + _dialect.UlidParam("@SaleId"),
                new { SaleId = saleId }, tx, cancellationToken: ct));
            if (!cmd.DeferUntilFiscal)
            {
                await FiscalCoordinator.WriteSaleFiscalNotRequiredEventAsync(
                    conn, tx, _dialect, cmd.TenantId, cmd.BranchId, cmd.TerminalId, saleId, "E_DOCUMENT", now, ct);
            }

            fiscalStatus = "NotRequired";
        }

        // Returns the computed totals with the fiscal status, which may have been changed above.
        // The negative-stock warning comes from the context, and the applied pro-cari amount is
        // included.
        return new SaleResult(saleId, documentNo,
            grandComputed.GrandTotal, grandComputed.SubtotalNet, grandComputed.TotalVat, grandComputed.TotalDiscount,
            fiscalStatus, WasAlreadyCreated: false,
            NegativeStockWarning: ctx.NegativeStockWarning, QueueNo: queueNo,
            proCariOutcome.AppliedAmount);
    }
}
