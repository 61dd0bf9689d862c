/*
 * Records the ProCari discount on a sale, previews that discount for a basket, and checks that
 * sale lines carry their required modifier selections. At sale time, RecordProCariAsync writes a
 * snapshot row and an override audit entry, and also a ledger completion entry unless the sale is
 * deferred for fiscal processing. RecordProCariCompletionAsync rebuilds that completion entry from
 * the stored sale and snapshot. PreviewProCariAsync prices the basket the way the sale flow does
 * (branch prices, variant pricing, modifier folding) and runs the discount engine without writing
 * anything. EnforceRequiredModifiersAsync rejects lines with no modifier selection unless their
 * scale-label barcode carries the product's own PLU.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Technical;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService : ISaleFinalizer
{
    private async Task RecordProCariAsync(CreateSaleCommand cmd, IDbConnection conn, IDbTransaction tx,
        string saleId, ProCariSaleOutcome outcome, long grandTotal, DateTimeOffset now, CancellationToken ct)
    {
        // Without a resolved context nothing is written at all, not even the completion ledger
        // entry at the end.
        if (outcome.Context is null) return;
        // A snapshot needs both a calculation and a rule, plus at least one of: an eligible
        // calculation, a positive applied amount, or a real override. For example, Eligible=false
        // with AppliedAmount=0 and OverrideKind "NONE" writes no row, though the ledger entry
        // below may still be written.
        if (outcome is { Calculation: { } calc, Rule: { } rule }
            && (calc.Eligible || outcome.AppliedAmount > 0 || outcome.OverrideKind != "NONE"))
        {
            // discount_amount stores the amount actually applied, which may be overridden, while
            // calculated_amount keeps the engine's figure. The rule and calculation are serialized
            // as they stand at sale time. CustomerId is assumed non-null here because a context
            // was resolved for it.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO sale_pro_cari_discounts
  (sale_id, tenant_id, branch_id, cari_id, membership_id, rule_id, rule_name, model, discount_type,
   applied_value, discount_amount, calculated_amount, eligible_base_amount, subtotal_amount, order_number,
   stacking_policy, override_kind, override_by_user_id, override_reason, rule_snapshot, calculation, created_at)
VALUES
  (@SaleId, @TenantId, @BranchId, @CariId, @MembershipId, @RuleId, @RuleName, @Model, @DiscountType,
   @AppliedValue, @DiscountAmount, @CalculatedAmount, @EligibleBase, @Subtotal, @OrderNumber,
   @StackingPolicy, @OverrideKind, @OverrideBy, @OverrideReason, @RuleSnapshot, @Calculation, @Now)",
                new
                {
                    SaleId = saleId, cmd.TenantId, cmd.BranchId, CariId = cmd.CustomerId!.Trim(),
                    MembershipId = outcome.Context.Membership.Id, RuleId = rule.Id, RuleName = rule.Name, rule.Model,
                    DiscountType = calc.DiscountType ?? rule.DiscountType,
                    AppliedValue = calc.AppliedValue, DiscountAmount = outcome.AppliedAmount,
                    CalculatedAmount = calc.CalculatedAmount, EligibleBase = calc.EligibleBase, Subtotal = calc.Subtotal,
                    calc.OrderNumber, StackingPolicy = rule.StackingPolicy,
                    outcome.OverrideKind, OverrideBy = outcome.OverrideByUserId, OverrideReason = outcome.OverrideReason,
                    RuleSnapshot = JsonSerializer.Serialize(rule, ProCariJson),
                    Calculation = JsonSerializer.Serialize(calc, ProCariJson), Now = now.ToUniversalTime()
                }, tx, cancellationToken: ct));

            // The audit runs under the overriding user's scope when one is known, otherwise the
            // cashier's. The first object holds the rule and the engine's amount, the second holds
            // the applied amount and the reason.
            if (outcome.OverrideKind != "NONE")
            {
                var valueScope = new AuthenticatedScope(cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.WarehouseId, outcome.OverrideByUserId ?? cmd.UserId);
                await CariLedger.InsertAuditAsync(conn, tx, _dialect, valueScope, "pro_cari.discount_override", "Sale", saleId,
                    new { rule.Id, rule.Name, calc.DiscountAmount },
                    new { outcome.OverrideKind, outcome.AppliedAmount, outcome.OverrideReason, CariId = cmd.CustomerId },
                    now, ct);
            }
        }

        // When DeferUntilFiscal is set, no completion entry is written here.
        // RecordProCariCompletionAsync can write it later from the stored sale row and snapshot.
        if (!cmd.DeferUntilFiscal)
            await ProCariLedger.RecordSaleCompletedAsync(conn, tx, cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.UserId,
                cmd.CustomerId, outcome.Context.Membership.Id, saleId, grandTotal, outcome.AppliedAmount, now, now, ct);
    }

    /// <summary>
    /// Works only from persisted rows, so it can run after the sale was stored. A missing sale, a
    /// missing customer, or a disabled feature ends it silently.
    /// </summary>
    private async Task RecordProCariCompletionAsync(IDbConnection conn, IDbTransaction tx,
        string saleId, DateTimeOffset now, CancellationToken ct)
    {
        var sale = await conn.QuerySingleOrDefaultAsync<ProCariSaleRow>(new CommandDefinition(
            "SELECT tenant_id, branch_id, terminal_id, user_id, customer_id, grand_total FROM sales WHERE id=@SaleId",
            new { SaleId = saleId }, tx, cancellationToken: ct));
        // The pattern binds cariId only for a non-empty customer id. A missing sale row also
        // yields null here and returns.
        if (sale?.customer_id is not { Length: > 0 } cariId) return;
        var snapshot = await conn.QuerySingleOrDefaultAsync<ProCariSnapshotRow>(new CommandDefinition(
            "SELECT membership_id, discount_amount FROM sale_pro_cari_discounts WHERE sale_id=@SaleId",
            new { SaleId = saleId }, tx, cancellationToken: ct));

        string? membershipId = snapshot?.membership_id;
        // With no snapshot, the tenant must have ProCari enabled. The first active membership
        // returned is used, and the discount is recorded as 0.
        if (snapshot is null)
        {
            if (!await ProCariStore.IsEnabledAsync(conn, tx, sale.tenant_id, ct)) return;
            var memberships = await ProCariStore.LoadActiveMembershipsAsync(conn, tx, _dialect, sale.tenant_id, cariId, ct);
            if (memberships.Count == 0) return;
            membershipId = memberships[0].Id;
        }

        await ProCariLedger.RecordSaleCompletedAsync(conn, tx, sale.tenant_id, sale.branch_id, sale.terminal_id, sale.user_id,
            cariId, membershipId, saleId, sale.grand_total, snapshot?.discount_amount ?? 0, now, now, ct);
    }

    /// <summary>
    /// Web defaults give camelCase property names in the stored rule and calculation JSON.
    /// </summary>
    private static readonly JsonSerializerOptions ProCariJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Opens its own connection and ReadCommitted transaction and only reads. With no context it
    /// returns false with every part null. With no lines it returns progress but no calculation.
    /// </summary>
    public async Task<ProCariPreviewResult> PreviewProCariAsync(ProCariPreviewCommand cmd, CancellationToken ct)
    {
        using IDbConnection conn = _factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
        var now = _clock.GetUtcNow();
        var context = await ProCariStore.ResolveAsync(conn, tx, _dialect, cmd.TenantId, cmd.CariId, now, _clock.LocalTimeZone, ct);
        if (context is null) return new ProCariPreviewResult(false, null, null, null, null, null);
        var progress = ProCariDiscountEngine.DescribeProgress(context.Rule, context.Stats);
        if (cmd.Lines.Count == 0)
            return new ProCariPreviewResult(true, context.Membership, context.Rule, context.Stats, progress, null);

        // Duplicate product ids are queried once. The branch price wins over the list price when
        // one exists, and deleted products or branch prices are left out of the map.
        string[] ids = cmd.Lines.Select(l => l.ProductId).Distinct().ToArray();
        var products = (await conn.QueryAsync<ProductRow>(new CommandDefinition(
            $@"SELECT p.id, p.name, p.unit, p.sale_price, p.vat_rate_bp, p.tax_mode, p.is_active,
       {_dialect.Coalesce}(bp.sale_price, p.sale_price) AS effective_price,
       NULL AS category_name, p.category_id
FROM products p
LEFT JOIN branch_prices bp
  ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
WHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.deleted_at IS NULL",
            new { Ids = ids, TenantId = cmd.TenantId, BranchId = cmd.BranchId }, tx, cancellationToken: ct)))
            .ToDictionary(p => p.id, StringComparer.Ordinal);

        // Variant pricing runs before modifier folding, so modifier deltas are added to the
        // variant-adjusted price.
        IReadOnlyList<CreateSaleLine> linesForOrder = await VariantLinePricing.ApplyAsync(conn, tx, cmd.TenantId, cmd.Lines, ct);
        // Ön-ödeme modifiye katlaması (satış akışıyla aynı): liste fiyatını yerine KOYAR, gerçek adayı gösterir.
        if (linesForOrder.Any(l => l.ModifierOptionIds is { Count: > 0 }))
        {
            // This command only carries the scope and lines into FoldRetailModifiersAsync; its
            // fresh ULID is never stored.
            var modCmd = new CreateSaleCommand(Ulid.NewUlid(now), cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.WarehouseId,
                cmd.UserId, null, cmd.CariId, cmd.TotalDiscount, null, linesForOrder, []);
            linesForOrder = await FoldRetailModifiersAsync(modCmd, conn, tx, products, ct);
        }

        // The engine sees the folded unit prices and the whole-basket discount in minor units.
        var order = new ProCariOrder(cmd.BranchId, cmd.Channel, now, BuildProCariOrderLines(linesForOrder, products), cmd.TotalDiscount.Minor);
        var calc = ProCariDiscountEngine.Calculate(context.Rule, context.Stats, order);
        // Nothing was written, so the commit only closes the transaction.
        tx.Commit();
        return new ProCariPreviewResult(true, context.Membership, context.Rule, context.Stats, progress, calc);
    }

    /// <summary>
    /// Ön-ödeme modifiye katlaması: her modifiyeli satırın fiyatını modifiye deltasıyla çözer,
    /// seçilen opsiyonları satırın Modifiers listesine yazar. Ürün sorgusu çağıranın haritasından okunur.
    /// </summary>
    private static async Task<IReadOnlyList<CreateSaleLine>> FoldRetailModifiersAsync(CreateSaleCommand cmd,
        IDbConnection conn, IDbTransaction tx, IReadOnlyDictionary<string, ProductRow> products, CancellationToken ct)
    {
        // One scope is reused for every line's modifier lookup.
        var modScope = new AuthenticatedScope(cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.WarehouseId, cmd.UserId);
        var rewritten = new List<CreateSaleLine>(cmd.Lines.Count);
        foreach (CreateSaleLine line in cmd.Lines)
        {
            // Lines without option ids pass through unchanged, keeping the output in input order.
            if (line.ModifierOptionIds is not { Count: > 0 }) { rewritten.Add(line); continue; }
            ModifierPricing.Result res = await ModifierPricing.ResolveAsync(conn, tx, modScope, line.ProductId, line.ModifierOptionIds, ct);
            // Invalid or incomplete selections stop the whole operation with the pricing error's
            // own code.
            if (res.IsError) throw new SaleValidationException(res.ErrorMessage!, res.ErrorCode!);
            if (!products.TryGetValue(line.ProductId, out ProductRow? p))
                throw new SaleValidationException("Ürün bulunamadı. Ürün silinmiş olabilir.", "PRODUCT_NOT_FOUND");
            // A caller-supplied price override takes precedence over the branch-effective price.
            // For example, effective 1000 with delta +250 gives 1250, while delta −1200 gives −200
            // and is rejected.
            long baseUnit = line.UnitPriceOverride?.Minor ?? p.effective_price;
            long unit = baseUnit + res.Delta; // negatif delta sessizce clamplanmaz
            if (unit < 0) throw new SaleValidationException("Modifiye toplamı ürünü negatif fiyata düşüremez.", "MODIFIER_NEGATIVE_PRICE");
            var selected = res.Options.Select(o => new SelectedModifierLine(o.OptionId, 1)).ToList();
            // Clearing ModifierOptionIds keeps the line from being folded a second time, and each
            // resolved option is recorded with quantity 1.
            rewritten.Add(line with { UnitPriceOverride = new MoneyMinor(unit), Modifiers = selected, ModifierOptionIds = null });
        }
        return rewritten;
    }

    /// <summary>
    /// Terazi etiketi barkodundaki PLU bu ürünün kendi PLU'su ya da etkin terazi atamasındaki PLU'su mu.
    /// </summary>
    private static async Task<bool> ProductOwnsPluAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string productId, string plu, CancellationToken ct)
    {
        // Ürünün kendi scale_plu'su VEYA silinmemiş teraziye etkin atamadaki plu; baştaki sıfırlar yok sayılır.
        return await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            @"SELECT 1 FROM products p
 WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL
   AND (ltrim(p.scale_plu, '0') = @Plu
        OR EXISTS (SELECT 1 FROM product_scale_assignments a
                     JOIN scale_devices sd ON sd.id = a.scale_id AND sd.deleted_at IS NULL
                    WHERE a.tenant_id = p.tenant_id AND a.product_id = p.id AND a.enabled = 1
                      AND ltrim(a.plu, '0') = @Plu))
 LIMIT 1",
            new { ProductId = productId, TenantId = tenantId, Plu = plu }, tx, cancellationToken: ct)) is not null;
    }

    /// <summary>
    /// Only lines with neither option ids nor resolved modifiers are checked. Each distinct product
    /// is resolved with an empty selection, and the first pricing error is thrown with the product
    /// name in front.
    /// </summary>
    private async Task EnforceRequiredModifiersAsync(CreateSaleCommand cmd, IDbConnection conn, IDbTransaction tx,
        IReadOnlyDictionary<string, ProductRow> products, CancellationToken ct)
    {
        // Lines already carrying modifiers are left to the pricing path that validates them.
        var candidates = cmd.Lines.Where(l => (l.ModifierOptionIds is not { Count: > 0 }) && (l.Modifiers is not { Count: > 0 })).ToList();
        if (candidates.Count == 0) return;

        IndustryCapabilities? caps = await TenantCapabilities.LoadAsync(conn, tx, cmd.TenantId, ct, _capabilities);
        // Tenants without loaded capabilities, or with modifiers turned off, skip the check
        // entirely.
        if (caps is null || !caps.ModifiersEnabled) return;

        // Zorunlu grup yoksa hiç ürün sorgusuna gitme (ModifierPricing yalnız zorunlu dalda çağrılır).
        long? anyRequired = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT 1 FROM restaurant_modifier_groups\r\n WHERE tenant_id=@TenantId AND min_selection > 0 AND is_active=@Active AND deleted_at IS NULL\r\n LIMIT 1",
            new { TenantId = cmd.TenantId, Active = true }, tx, cancellationToken: ct));
        // If the tenant has no active group with a minimum selection, no line can fail, so no
        // per-product lookup is done.
        if (anyRequired is null) return;

        // Terazi etiketli satırlar yalnız barkoddaki PLU bu ÜRÜNÜN KENDİ PLU'su ise muaf;
        // başka ürünün barkodu muafiyet vermez.
        IReadOnlyList<WeightedBarcodeProfileDto>? labelProfiles = null;

        var unselected = new List<string>();
        foreach (var l in candidates)
        {
            if (l.ScaleLabel) // yalnız bu ÜRÜNÜN KENDİ PLU'su/atanmış skala→PLU'su — başka opsiyonun barkodu ASLA (bkz. ProductOwnsPluAsync)
            {
                // Weighted barcode profiles are loaded at most once, and only if a scale-label
                // line appears. Only the stored PLU side is stripped of leading zeros, so stored
                // '00042' matches '42' but not '042'.
                labelProfiles ??= await BarcodeProfileEndpointRouteBuilderExtensions.LoadWeightedProfilesAsync(conn, tx, cmd.TenantId, ct);
                // An unreadable label yields null and the line is checked like any other.
                string? scanned = BarcodeProfileEndpointRouteBuilderExtensions.PriceLabelPlu(l.SourceBarcode, labelProfiles);
                if (scanned is not null && await ProductOwnsPluAsync(conn, tx, cmd.TenantId, l.ProductId, scanned, ct)) continue;
            }
            // Ordinal de-duplication means a product on several lines is resolved only once.
            if (!unselected.Contains(l.ProductId, StringComparer.Ordinal)) unselected.Add(l.ProductId);
        }
        if (unselected.Count == 0) return;

        var modScope = new AuthenticatedScope(cmd.TenantId, cmd.BranchId, cmd.TerminalId, cmd.WarehouseId, cmd.UserId);
        foreach (string productId in unselected)
        {
            // An empty selection succeeds only when none of the product's groups require a choice.
            ModifierPricing.Result res = await ModifierPricing.ResolveAsync(conn, tx, modScope, productId, [], ct);
            if (!res.IsError) continue;
            // The name prefix is dropped when the product is not in the map or its name is blank.
            string? name = products.TryGetValue(productId, out ProductRow? p) && !string.IsNullOrWhiteSpace(p.name) ? p.name : null;
            throw new SaleValidationException((name is null ? "" : name + ": ") + res.ErrorMessage! + " Ürünü sepetten çıkarıp opsiyonunu seçerek yeniden ekleyin.", res.ErrorCode!);
        }
    }

    private sealed record CounterCodeRow(long document_counter, string code);
}
