/*
 * Reconciles an online marketplace order with its restaurant check (adisyon) so that the check's
 * grand total equals the amount the platform collected. Build is a pure calculation: it turns
 * platform items and order figures into a Plan holding check unit prices, discount, rounding,
 * delivery and service amounts, a status and a warning. At accept time, ApplyAsync writes that
 * plan as check adjustments and stamps the order's status, warning and tip flag. After line
 * changes, ReapplyAfterContentChangeAsync rebuilds the plan and measures the check without this
 * order's own adjustments, whose client request ids all start with "OMO-ADJ-{orderId}-". It then
 * cancels and reinserts those adjustments, and CloseBlockReasonAsync later compares the persisted
 * grand total with the stored order total and tip flag.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Domain;
using Drabeno.Primitives;
using static Drabeno.LocalCore.Restaurant.RestaurantOrderEndpoints;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Enforces the fiscal rule: the receipt (tahsilat) must equal the platform's order total — an
/// adisyon/TAHSIL mismatch is never allowed (operator decision). Platform-on-top overcharges,
/// rounding, commission-on-top line items or off-breakdown totals are therefore resolved here at
/// accept-or-close time rather than warned about.
///
/// Strategy, in order, on the accepted fiş only:
/// 1. receipt prices come from the platform line totals (divided into check unit prices);
/// 2. any remaining gap ≤ line count kuruş is reconciled by an automatic adjustment
///    (status "Matched" = provider numbers matched, "Rounded" = tiny gap evened out);
/// 3. anything above that is marked as a mismatch with a clear warning and blocks closing.
/// The platform grand total (minus the customer tip) is always the single source of truth.
/// Legacy rows (provider breakdown not captured at accept time) keep the check's own prices.
/// </summary>
public static class OnlinePlatformTotals
{
    /// <summary>
    /// Written to platform_total_status. CloseBlockReasonAsync never reads the value itself: any
    /// non-null status on an order with a positive total makes the close guard compare the amounts.
    /// </summary>
    public const string StatusMatched = "MATCHED";
    public const string StatusRounded = "ROUNDED";
    public const string StatusMismatch = "MISMATCH";
    public const string CloseBlockedCode = "ONLINE_PLATFORM_TOTAL_MISMATCH";
    /// <summary>
    /// Audit action under which RecordDiscountsAsync stores the discount list as JSON;
    /// LoadDiscountsAsync reads back only the newest row with this action.
    /// </summary>
    public const string DiscountsAuditAction = "PLATFORM_DISCOUNTS";
    /// <summary>
    /// DiscountReason truncates to one less than this and appends a one-character ellipsis, so the
    /// stored reason is at most this many characters.
    /// </summary>
    public const int MaxDiscountReasonLength = 300;
    /// <summary>
    /// Audit rows with this action carry the cancelled adjustment's id as new_value.
    /// LoadPlatformAdjustmentAsync counts them to tell a system rewrite from a cashier
    /// cancellation.
    /// </summary>
    public const string AdjustmentSupersededAuditAction = "PLATFORM_ADJUSTMENT_SUPERSEDED";

    /// <summary>
    /// Quantity is in the same scaled form as item quantities; a non-positive value is replaced by
    /// 1000 wherever a modifier is priced in this class.
    /// </summary>
    public sealed record PlatformModifier(long Quantity, long UnitPriceMinor);

    /// <summary>
    /// A TotalPriceMinor of zero or less means the platform gave no line total, and
    /// PlatformLineTotal derives one from unit price, modifiers and quantity.
    /// </summary>
    public sealed record PlatformItem(
        long Quantity,
        long UnitPriceMinor,
        long TotalPriceMinor,
        IReadOnlyList<PlatformModifier> Modifiers);

    /// <summary>
    /// Build clamps negative discount, fee and tip values to zero; a TotalMinor of zero or less
    /// sends Build down the legacy path.
    /// </summary>
    public sealed record PlatformOrder(
        long DiscountMinor,
        long DeliveryFeeMinor,
        long ServiceFeeMinor,
        long TipMinor,
        long TotalMinor);

    /// <summary>Sum of modifier line totals on the platform (modifier ×N unit price) per item unit.</summary>
    public static long ModifierUnitTotal(PlatformItem item)
    {
        // Prices each modifier through MoneyMath at its own scaled quantity and sums the results;
        // an empty modifier list gives 0. The sum is per single item unit, and PlatformLineTotal
        // multiplies it by the item quantity.
        return item.Modifiers.Sum(m =>
            MoneyMath.MultiplyByQuantity(new Primitives.MoneyMinor(m.UnitPriceMinor),
                new Primitives.QuantityScaled(m.Quantity > 0 ? m.Quantity : 1000)).Minor);
    }

    /// <summary>The platform's real line revenue for an item (TotalPriceMinor when provided, otherwise derived).</summary>
    public static long PlatformLineTotal(PlatformItem item)
    {
        // A positive platform-supplied total wins outright, even when it disagrees with unit price
        // plus modifiers, because it is the revenue the platform actually booked.
        if (item.TotalPriceMinor > 0) return item.TotalPriceMinor;
        // Fallback: unit price plus the per-unit modifier sum, multiplied by the item's scaled
        // quantity.
        return MoneyMath.MultiplyByQuantity(
            new Primitives.MoneyMinor(item.UnitPriceMinor + ModifierUnitTotal(item)),
            new Primitives.QuantityScaled(item.Quantity)).Minor;
    }

    /// <summary>
    /// Check-side unit price for a platform line: the smallest unit that the check's bookkeeping
    /// (qty × unit) renders as ≥ the line total — so the sale is
    /// represented exactly, never below the platform's real payment.
    /// </summary>
    public static long CheckUnitPrice(long lineTotal, long quantity)
    {
        // Guards the division below: a non-positive quantity or total returns the total clamped at
        // zero.
        if (quantity <= 0 || lineTotal <= 0) return Math.Max(0, lineTotal);
        // Starting guess: the line total multiplied by 1000 and divided by the scaled quantity,
        // floored by long integer division.
        long unit = lineTotal * 1000L / quantity;
        var q = new Primitives.QuantityScaled(quantity);
        // flooring can leave qty×unit short of the line total — bump the unit until it reaches it
        while (MoneyMath.MultiplyByQuantity(new Primitives.MoneyMinor(unit), q).Minor < lineTotal)
            unit++;
        // The loop only moves upward, so the result is the first unit at or above the guess whose
        // check-side product reaches the line total. A check line can therefore exceed the
        // platform line by a little; Build absorbs that excess as a rounding discount.
        return unit;
    }

    /// <summary>Pure derivation of the fiscal plan. totalMinor = the platform's order total.</summary>
    public static Plan Build(IReadOnlyList<PlatformItem> items, PlatformOrder order)
    {
        // A missing platform total or an empty item list means no breakdown was captured, so no
        // reconciliation is attempted.
        if (order.TotalMinor <= 0 || items.Count == 0)
        {
            // legacy / no breakdown — receipt prices stay as they are, totals are the plain line sum
            var units = items.Select(i => i.UnitPriceMinor).ToList();
            var total = items.Sum(i => MoneyMath.MultiplyByQuantity(
                new Primitives.MoneyMinor(i.UnitPriceMinor), new Primitives.QuantityScaled(i.Quantity)).Minor);
            // Legacy is true and Status is null. ApplyAsync and ReapplyAfterContentChangeAsync
            // both return on Legacy, so nothing is written and the order keeps a null status that
            // the close guard ignores.
            return new Plan(true, units, null, 0, 0, 0, 0, false, total, total, null, Array.Empty<string>());
        }

        // platformLines holds the platform's per-item revenue. itemsSum is the platform's view of
        // the items, while CheckItemsSum uses the rounded-up unit prices and can come out a few
        // kuruş higher.
        var platformLines = items.Select(PlatformLineTotal).ToList();
        // Unit prices stay parallel to items by index; the unit bump below relies on that
        // indexing.
        var unitPrices = items.Select((i, idx) => CheckUnitPrice(platformLines[idx], i.Quantity)).ToList();
        var itemsSum = platformLines.Sum();

        // check-side item total from the current unit prices
        long CheckItemsSum() => items.Select((i, idx) =>
            MoneyMath.MultiplyByQuantity(new Primitives.MoneyMinor(unitPrices[idx]), new Primitives.QuantityScaled(i.Quantity)).Minor).Sum();

        // Negative fee values are clamped to zero so they can never lower the check.
        var delivery = Math.Max(0, order.DeliveryFeeMinor);
        var service = Math.Max(0, order.ServiceFeeMinor);
        var discount = Math.Max(0, order.DiscountMinor);
        var tip = Math.Max(0, order.TipMinor);
        // The item count doubles as the tolerance in kuruş: a gap no larger than it is treated as
        // per-line rounding.
        var count = items.Count;
        var notes = new List<string>();

        // find the combination (adisyon discount is never negative) that makes the adisyon equal
        // the platform collection — the platform collects EXACTLY order.TotalMinor; the check
        // must settle that same figure (receipt = payment = platform amount, not a minute more).
        long? chosenDiscount = null;
        bool chosenTipExcluded = false;
        // Trials run in this order: platform discount applied; discount ignored because it is
        // already in the line prices; then the same two with the tip removed from the target. The
        // first within tolerance wins. Example: items 10000, delivery 500, discount 1000, total
        // 9500 gives 9500 - (10000 + 500 - 1000) = 0, so the first trial matches. Another: items
        // 9500, tip 1000, total 10500 gives gaps of 1000 until the tip is excluded, then 0.
        foreach (var (trialDiscount, trialTipExcluded) in new[] { (discount, false), (0, false), (discount, true), (0, true) })
        {
            // With a zero tip the tip-excluded trials repeat the first two, so they are skipped.
            if (trialTipExcluded && tip == 0) continue; // dedupe
            var collectedTarget = order.TotalMinor - (trialTipExcluded ? tip : 0);
            // The trial uses itemsSum, the platform line totals, not the rounded-up check prices;
            // rounding is handled after a trial is chosen.
            var trialGap = collectedTarget - (itemsSum + delivery + service - trialDiscount);
            if (Math.Abs(trialGap) <= count)
            {
                chosenDiscount = trialDiscount;
                chosenTipExcluded = trialTipExcluded;
                break;
            }
        }

        // No trial fell within tolerance, so this plan cannot make the check equal the platform
        // figure.
        if (chosenDiscount is null)
        {
            // cannot be reconciled — but the platform verdict still sets the total the receipt
            // must carry: an adisyon is never closed on a figure the platform did not collect
            var balancedDiscount = Math.Min(discount, CheckItemsSum() + delivery + service);
            // The discount is capped at items plus fees so the check total cannot go negative. The
            // reported target is the full order total, with the tip left in, since no trial
            // established whether the tip belongs.
            var balancedCheckTotal = CheckItemsSum() + delivery + service - balancedDiscount;
            var mismatchWarning = $"Platform toplamı {Tl(order.TotalMinor)}, adisyon {Tl(balancedCheckTotal)} " +
                                  $"(fark {Tl(order.TotalMinor - balancedCheckTotal)}). " +
                                  "Adisyon platform tutarına eşitlenmeden kapatılamaz (fiş = tahsilat).";
            // Legacy is false, so ApplyAsync still writes the discount and fee adjustments. The
            // status is MISMATCH, the warning is stored on the order, and the close guard then
            // blocks closing while the totals differ.
            return new Plan(false, unitPrices, StatusMismatch, balancedDiscount, 0,
                delivery, service, false, order.TotalMinor, balancedCheckTotal, mismatchWarning, Array.Empty<string>());
        }

        // checkDiscount is mutable because a positive gap may be taken out of it below.
        var checkDiscount = chosenDiscount.Value;
        var tipInTotal = chosenTipExcluded;
        // This is the figure the check must settle: the order total, less the tip when the chosen
        // trial excluded it.
        var collectedTarget2 = order.TotalMinor - (tipInTotal ? tip : 0);
        // The chosen trial dropped a nonzero platform discount, meaning the line prices already
        // reflect it.
        if (chosenDiscount == 0 && discount > 0)
            notes.Add("Platform indirimi " + Tl(discount) + " satır fiyatlarına dahil; ayrıca düşülmedi.");
        if (tipInTotal)
            notes.Add("Bahşiş " + Tl(tip) + " platform toplamında; satış değildir, fişe girmez.");

        // Recomputed with the rounded-up unit prices, so this gap can differ from the trial gap
        // that selected the combination.
        long platformCheckTotal = CheckItemsSum() + delivery + service - checkDiscount;
        // the adisyon must tahsilat-equal the platform collection (order total minus the
        // customer tip when the tip is inside the total)
        long gap = collectedTarget2 - platformCheckTotal; // > 0 = check too low → bump, < 0 = too high → discount
        // Separate from checkDiscount so ApplyAsync can write it as its own adjustment with its
        // own request id.
        long roundingDiscount = 0;

        // A check that is too high gets a rounding discount for the excess. Example: target 9500,
        // check 9502 gives a rounding discount of 2 and status ROUNDED. A check that is too low is
        // raised through the first available source: less discount, then a higher delivery fee,
        // then a higher service fee, then a unit bump.
        if (gap < 0) { roundingDiscount = -gap; }
        else if (gap > 0)
        {
            // discount first, then delivery, then service, then a unit bump
            if (checkDiscount >= gap) checkDiscount -= gap;
            else if (delivery > 0) delivery += gap;
            else if (service > 0) service += gap;
            else
            {
                // Reached only when the gap exceeds the discount and both fees are zero. It picks
                // the first item whose scaled quantity is exactly 1000 and adds the whole gap to
                // that item's unit price.
                var bumped = items.Select((i, idx) => new { i, idx })
                    .FirstOrDefault(x => x.i.Quantity == 1000);
                // No item has that quantity, so the gap cannot be absorbed and a mismatch plan is
                // returned that keeps the notes gathered so far.
                if (bumped is null)
                {
                    var balancedCheckTotal = CheckItemsSum() + delivery + service - checkDiscount;
                    var mismatchWarning = $"Platform toplamı {Tl(collectedTarget2)}, adisyon {Tl(balancedCheckTotal)} " +
                                          $"(fark {Tl(collectedTarget2 - balancedCheckTotal)}). " +
                                          "Adisyon platform tutarına eşitlenmeden kapatılamaz (fiş = tahsilat).";
                    return new Plan(false, unitPrices, StatusMismatch, checkDiscount, 0,
                        delivery, service, tipInTotal, collectedTarget2, balancedCheckTotal, mismatchWarning,
                        notes);
                }
                // Mutates the shared unitPrices list, so every later CheckItemsSum call includes
                // the bump.
                unitPrices[bumped.idx] += gap;
            }
            // The note is added for any positive gap, whichever source absorbed it.
            notes.Add("Platform toplamıyla " + Tl(gap) + " kuruş farkı ayarlamayla eşitlendi.");
        }

        if (roundingDiscount > 0)
            notes.Add("Birim fiyat yuvarlaması " + Tl(roundingDiscount) + " indirimle eşitlendi.");

        // Final recomputation with all adjustments applied.
        var finalCheckTotal = CheckItemsSum() + delivery + service - checkDiscount - roundingDiscount;
        // Two conditions must both hold: the check equals the target, and the two discounts
        // together do not exceed the item sum. Fees cannot be discounted away.
        if (finalCheckTotal != collectedTarget2 || checkDiscount + roundingDiscount > CheckItemsSum())
        {
            var mismatchWarning = $"Platform toplamı {Tl(collectedTarget2)}, adisyon {Tl(finalCheckTotal)}. " +
                                  "Adisyon platform tutarına eşitlenmeden kapatılamaz (fiş = tahsilat).";
            return new Plan(false, unitPrices, StatusMismatch, checkDiscount, 0,
                delivery, service, tipInTotal, collectedTarget2, finalCheckTotal, mismatchWarning, notes);
        }

        // A zero gap reports MATCHED. Any absorbed nonzero gap, up or down, reports ROUNDED.
        return new Plan(false, unitPrices, gap == 0 ? StatusMatched : StatusRounded,
            checkDiscount, roundingDiscount, delivery, service, tipInTotal,
            collectedTarget2, finalCheckTotal, null, notes);
    }

    /// <summary>
    /// Turkish culture, used only to format amounts in the user-facing texts.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Divides minor units by 100 as a decimal and formats with the tr-TR group and decimal
    /// separators. For example, 123456 becomes "1.234,56 TL".
    /// </summary>
    static string Tl(long minor) => (minor / 100m).ToString("N2", Tr) + " TL";



    /// <summary>
    /// TargetTotal is what the check must reach and CheckTotal is what this plan produces.
    /// UnitPrices is parallel to the input items and holds their own unit prices on the legacy
    /// path.
    /// </summary>
    public sealed record Plan(
        bool Legacy,
        IReadOnlyList<long> UnitPrices,
        string? Status,
        long PlatformDiscount,
        long RoundingDiscount,
        long DeliveryFee,
        long ServiceFee,
        bool TipInTotal,
        long TargetTotal,
        long CheckTotal,
        string? Warning,
        IReadOnlyList<string> Notes);

    /// <summary>
    /// OptionId is null when a modifier has no mapping or the mapped option is inactive or deleted.
    /// </summary>
    public sealed record OrderModifier(string OrderItemId, string Name, long Quantity, long UnitPriceMinor, string? OptionId);

    // load every item's modifiers in one query, grouped by item id (empty lookup when none / not captured)
    public static async Task<ILookup<string, OrderModifier>> LoadModifiersAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string providerCode, string orderId, CancellationToken ct)
    {
        // Left joins keep unmapped modifiers in the result with a null option id. Ordering by
        // creation time, then id, keeps the insert order stable for callers.
        var rows = await conn.QueryAsync<OrderModifier>(
            new CommandDefinition(
                """
                SELECT m.order_item_id AS "OrderItemId", m.provider_name AS "Name", m.quantity AS "Quantity",
                       m.unit_price_minor AS "UnitPriceMinor", o.id AS "OptionId"
                  FROM online_marketplace_order_modifiers m
                  JOIN online_marketplace_order_items i ON i.id = m.order_item_id
                  LEFT JOIN online_marketplace_modifier_mappings mm
                         ON mm.tenant_id = m.tenant_id AND mm.provider_code = @ProviderCode AND mm.provider_modifier_id = m.provider_modifier_id
                  LEFT JOIN restaurant_modifier_options o
                         ON o.id = mm.modifier_option_id AND o.tenant_id = m.tenant_id AND o.deleted_at IS NULL AND o.is_active = 1
                 WHERE i.order_id = @OrderId AND m.tenant_id = @TenantId
                 ORDER BY m.created_at, m.id
                """,
                new { OrderId = orderId, TenantId = tenantId, ProviderCode = providerCode },
                tx, cancellationToken: ct));
        // Looking up an item id that has no modifiers yields an empty sequence rather than
        // throwing, so callers can index by any item id.
        return rows.ToLookup(r => r.OrderItemId, StringComparer.Ordinal);
    }

    // writes each platform modifier onto the check line as a price delta (per-unit price × line quantity)
    public static async Task InsertLineModifiersAsync(
        IDbConnection conn, IDbTransaction tx, string checkLineId,
        IEnumerable<OrderModifier> modifiers, long lineQuantity, DateTimeOffset now, CancellationToken ct)
    {
        foreach (var m in modifiers)
        {
            // Applies the same non-positive-to-1000 substitution as ModifierUnitTotal, so the
            // inserted deltas match what Build priced.
            var perLine = m.Quantity > 0 ? m.Quantity : 1000;
            // unit is the delta for one item unit; line scales it by the check line's quantity.
            var unit = MoneyMath.MultiplyByQuantity(new Primitives.MoneyMinor(m.UnitPriceMinor), new Primitives.QuantityScaled(perLine)).Minor;
            var line = MoneyMath.MultiplyByQuantity(new Primitives.MoneyMinor(unit), new Primitives.QuantityScaled(lineQuantity)).Minor;

            // Each modifier gets its own row with a fresh ULID from the same timestamp and is
            // always marked as visible to the kitchen.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    INSERT INTO restaurant_check_line_modifiers
                     (id, check_line_id, modifier_id, modifier_name_snapshot, quantity, unit_price_delta, total_price_delta, kitchen_visible, created_at)
                    VALUES (@Id, @CheckLineId, @ModifierId, @Name, @Quantity, @UnitDelta, @TotalDelta, 1, @Now)
                    """,
                    new
                    {
                        Id = Ulid.NewUlid(now).ToString(),
                        CheckLineId = checkLineId,
                        ModifierId = m.OptionId,
                        Name = m.Name,
                        Quantity = perLine,
                        UnitDelta = unit,
                        TotalDelta = line,
                        Now = now,
                    }, tx, cancellationToken: ct));
        }
    }

    /// <summary>Writes the plan onto the (just-updated) check: surcharge, discount and a platform--> check status trail.</summary>
    public static async Task ApplyAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, OnlineMarketplaceRepository repo,
        string orderId, string providerCode, string? displayOrderId, string checkId, Plan plan,
        string source, DateTimeOffset now, CancellationToken ct,
        IReadOnlyList<NormalizedOnlineDiscount>? discounts = null)
    {
        // Non-positive amounts write nothing, so zero fees leave no rows. The request id
        // "OMO-ADJ-{orderId}-{suffix}" is the same key ReapplyAfterContentChangeAsync uses to
        // exclude and find these rows.
        async Task Adjust(string type, long amount, string reason, string suffix)
        {
            if (amount <= 0) return;
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    INSERT INTO restaurant_check_adjustments
                     (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,
                      requested_by_user_id, authorized_by_user_id, created_at, client_request_id)
                    VALUES (@Id, @CheckId, NULL, @Type, @Amount, NULL, @Reason, @UserId, @UserId, @Now, @Crid)
                    """,
                    new
                    {
                        Id = Ulid.NewUlid(now).ToString(),
                        CheckId = checkId, Type = type, Amount = amount, Reason = reason,
                        UserId = scope.UserId, Now = now,
                        Crid = $"OMO-ADJ-{orderId}-{suffix}",
                    }, tx, cancellationToken: ct));
        }

        // A legacy plan returns before any write, leaving the order's status null; both the
        // reapply path and the close guard skip orders in that state.
        if (plan.Legacy) return;

        var label = Label(providerCode, displayOrderId);
        // The rounding discount shares the "Discount" type but has its own suffix, so the two can
        // be found and rewritten separately later.
        await Adjust("Discount", plan.PlatformDiscount, DiscountReason(label, discounts), DiscSuffix);
        await Adjust("Discount", plan.RoundingDiscount, $"Platform tutarına yuvarlama ({label})", RoundSuffix);
        await Adjust("DeliveryFee", plan.DeliveryFee, $"Platform teslimat ücreti ({label})", DeliverySuffix);
        await Adjust("ServiceCharge", plan.ServiceFee, $"Platform servis ücreti ({label})", ServiceSuffix);

        // Receives the plan's fee amounts so the warning also flags delivery or service fees whose
        // product is not configured in the branch settings.
        var warning = await WarningTextAsync(conn, tx, scope, plan.Warning, plan.DeliveryFee, plan.ServiceFee, Array.Empty<string>(), ct);
        // Persists the status, warning and tip flag that CloseBlockReasonAsync later reads to
        // compute the collected amount.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE online_marketplace_orders
                   SET platform_total_status=@Status, platform_total_warning=@Warning, platform_tip_in_total=@TipIn,
                       updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId
                """,
                new { Id = orderId, TenantId = scope.TenantId, Status = plan.Status, Warning = warning, TipIn = plan.TipInTotal ? 1 : 0, Now = now },
                tx, cancellationToken: ct));

        // The audit summary records raw minor units, not formatted TL, followed by the plan notes
        // if there are any.
        var summary = $"{plan.Status}: hedef {plan.TargetTotal}, adisyon {plan.CheckTotal}, indirim {plan.PlatformDiscount}+{plan.RoundingDiscount}, " +
                      $"teslimat {plan.DeliveryFee}, servis {plan.ServiceFee}" + (plan.Notes.Count > 0 ? " — " + string.Join(" ", plan.Notes) : "");
        await repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, orderId, providerCode,
            "PLATFORM_TOTALS", null, summary, source, scope.UserId, scope.TerminalId, now, ct);
    }

    /// <summary>
    /// Appends " #" and the display id only when the id is non-blank; otherwise the label is the
    /// provider code alone.
    /// </summary>
    static string Label(string providerCode, string? displayOrderId)
        => !string.IsNullOrWhiteSpace(displayOrderId) ? providerCode + " #" + displayOrderId : providerCode;

    /// <summary>
    /// Maps a comma-separated sponsor list to display labels, passes unknown parts through
    /// unchanged and removes duplicates. For example, "vendor, platform,restaurant" becomes
    /// "Restoran + Platform karşılamalı", because VENDOR and RESTAURANT map to the same label.
    /// </summary>
    public static string SponsorText(string? sponsoredBy)
    {
        if (string.IsNullOrWhiteSpace(sponsoredBy)) return "Karşılayan belirtilmedi";
        var parts = sponsoredBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.ToUpperInvariant() switch
            {
                "VENDOR" or "RESTAURANT" => "Restoran",
                "PLATFORM" => "Platform",
                "THIRD_PARTY" => "Üçüncü taraf",
                _ => part,
            })
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Input made only of separators, such as ",,", gets the same text as null input.
        return parts.Count == 0 ? "Karşılayan belirtilmedi" : string.Join(" + ", parts) + " karşılamalı";
    }

    public static string DiscountReason(string label, IReadOnlyList<NormalizedOnlineDiscount>? discounts)
    {
        var reason = $"Platform indirimi ({label})";
        // Without discount details, only the generic label-based reason is returned.
        if (discounts is not { Count: > 0 }) return reason;
        // One entry per discount: sponsor text, the trimmed name or a generic word when it is
        // blank, an optional bracketed reference, and the formatted amount.
        var details = discounts.Select(d =>
            $"{SponsorText(d.SponsoredBy)}: {(string.IsNullOrWhiteSpace(d.Name) ? "kampanya" : d.Name.Trim())}" +
            $"{(string.IsNullOrWhiteSpace(d.ProviderReference) ? "" : $" [{d.ProviderReference.Trim()}]")} {Tl(d.AmountMinor)}");
        var combined = $"{reason} — {string.Join("; ", details)}";
        // Longer reasons are cut at a text-element boundary to one less than the limit, then the
        // ellipsis is appended.
        return combined.Length <= MaxDiscountReasonLength
            ? combined
            : TruncateTextElements(combined, MaxDiscountReasonLength - 1) + "…";
    }

    /// <summary>
    /// Walks grapheme clusters rather than chars, so a surrogate pair or combining sequence is
    /// never split. end is the last cluster boundary that does not exceed maxLength, which can be
    /// shorter than maxLength.
    /// </summary>
    internal static string TruncateTextElements(string text, int maxLength)
    {
        if (text.Length <= maxLength) return text;
        var end = 0;
        var elements = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var next = elements.ElementIndex + elements.GetTextElement().Length;
            if (next > maxLength) break;
            end = next;
        }
        return text[..end];
    }

    public static async Task RecordDiscountsAsync(
        IDbConnection conn, IDbTransaction tx, OnlineMarketplaceRepository repo,
        AuthenticatedScope scope, string orderId, string providerCode,
        IReadOnlyList<NormalizedOnlineDiscount>? discounts, string source,
        DateTimeOffset now, CancellationToken ct)
    {
        // A null or empty list writes nothing, so LoadDiscountsAsync keeps returning the
        // previously recorded list.
        if (discounts is not { Count: > 0 }) return;
        await repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, orderId, providerCode,
            DiscountsAuditAction, null, System.Text.Json.JsonSerializer.Serialize(discounts),
            source, scope.UserId, scope.TerminalId, now, ct);
    }

    public static async Task<IReadOnlyList<NormalizedOnlineDiscount>> LoadDiscountsAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string orderId, CancellationToken ct)
    {
        // Only the newest discounts audit row for the order counts; id breaks ties on equal
        // timestamps.
        const string sql = """
            SELECT new_value FROM online_marketplace_audit_logs
             WHERE tenant_id=@TenantId AND order_id=@OrderId AND action=@Action
             ORDER BY created_at DESC, id DESC LIMIT 1
            """;
        var json = await conn.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(
            sql, new { TenantId = tenantId, OrderId = orderId, Action = DiscountsAuditAction }, tx, cancellationToken: ct));
        // A missing or blank value, or JSON that fails to parse, yields an empty list instead of
        // an error.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<NormalizedOnlineDiscount>();
        try { return JsonSerializer.Deserialize<List<NormalizedOnlineDiscount>>(json) ?? []; }
        catch (JsonException) { return Array.Empty<NormalizedOnlineDiscount>(); }
    }

    /// <summary>Combined warning text: the plan warning, a note for every platform delivery/service fee
    /// whose product is not configured, and any extra notes.</summary>
    internal static async Task<string?> WarningTextAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string? planWarning, long deliveryFee, long serviceFee, IReadOnlyList<string> extra, CancellationToken ct)
    {
        var warnings = new List<string>();
        // The plan warning, if any, comes first in the joined text.
        if (planWarning is not null)
            warnings.Add(planWarning);
        // Branch settings are queried only when a fee is actually present.
        if (deliveryFee > 0 || serviceFee > 0)
        {
            // Each scalar subquery returns the product id only when it belongs to the tenant, is
            // active and is not deleted. When no settings row exists, the default tuple has two
            // nulls, so every present fee adds its warning.
            var settings = await conn.QuerySingleOrDefaultAsync<(string? Delivery, string? Service)>(new CommandDefinition(
                """
                SELECT (SELECT p.id FROM products p WHERE p.id = s.default_delivery_fee_product_id AND p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active) AS Delivery,
                       (SELECT p.id FROM products p WHERE p.id = s.service_charge_product_id AND p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active) AS Service
                  FROM branch_restaurant_settings s WHERE s.branch_id=@BranchId
                """, new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (deliveryFee > 0 && settings.Delivery is null)
                warnings.Add("Platform teslimat ücreti adisyonda; teslimat ücreti ürünü seçilmeden kapanmaz (Restoran Ayarları › Teslimat ücreti).");
            if (serviceFee > 0 && settings.Service is null)
                warnings.Add("Platform servis ücreti adisyonda; servis ürünü seçilmeden kapanmaz (Restoran Ayarları › Servis / Kuver).");
        }
        // Extra notes, such as the cashier-removal notes from the reapply path, are appended last.
        warnings.AddRange(extra);
        // Null rather than an empty string when there is nothing to warn about, so the stored
        // warning column stays empty.
        return warnings.Count == 0 ? null : string.Join(" ", warnings);
    }

    /// <summary>
    /// Platform line content changed after Accept: synthetic
    /// adjustments are superseded, unit/modifier prices rebuilt from the platform items and
    /// the plan reapplied — same fiscal rule as accept time (adisyon == platform total).
    /// No-op for legacy rows without a captured breakdown.
    /// </summary>
    public static async Task ReapplyAfterContentChangeAsync(
        IDbConnection conn, IDbTransaction tx, Data.SqlDialect dialect, AuthenticatedScope scope,
        OnlineMarketplaceRepository repo, string orderId, string checkId,
        IReadOnlyList<NormalizedOnlineDiscount>? discounts, string source,
        DateTimeOffset now, CancellationToken ct)
    {
        // Reads the stored platform figures for the order; these feed Build again rather than any
        // values taken from the check.
        var order = await conn.QuerySingleOrDefaultAsync<ReapplyOrderRow>(new CommandDefinition(
            """
            SELECT provider_code AS ProviderCode, provider_display_order_id AS DisplayOrderId, payment_status AS PaymentStatus,
                   discount_minor AS DiscountMinor, delivery_fee_minor AS DeliveryFeeMinor, service_fee_minor AS ServiceFeeMinor,
                   tip_minor AS TipMinor, total_minor AS TotalMinor, platform_total_status AS PlatformTotalStatus
              FROM online_marketplace_orders WHERE id=@Id AND tenant_id=@TenantId
            """, new { Id = orderId, TenantId = scope.TenantId }, tx, cancellationToken: ct));
        // A missing order, or a null status because no plan was ever applied, makes this method a
        // no-op.
        if (order?.PlatformTotalStatus is null) return;

        // Zero-quantity lines are excluded, and line_no ordering keeps the item order stable
        // across runs.
        var items = (await conn.QueryAsync<ReapplyItemRow>(new CommandDefinition(
            """
            SELECT id AS Id, quantity AS Quantity, unit_price_minor AS UnitPriceMinor, total_price_minor AS TotalPriceMinor
              FROM online_marketplace_order_items WHERE order_id=@OrderId AND quantity > 0 ORDER BY line_no
            """, new { OrderId = orderId }, tx, cancellationToken: ct))).ToList();
        // Modifiers are keyed by item id; items without modifiers get an empty list through the
        // lookup.
        var modifiers = await LoadModifiersAsync(conn, tx, scope.TenantId, order.ProviderCode, orderId, ct);
        var plan = Build(
            items.Select(i => new PlatformItem(i.Quantity, i.UnitPriceMinor, i.TotalPriceMinor,
                modifiers[i.Id].Select(m => new PlatformModifier(m.Quantity, m.UnitPriceMinor)).ToList())).ToList(),
            new PlatformOrder(order.DiscountMinor, order.DeliveryFeeMinor, order.ServiceFeeMinor, order.TipMinor, order.TotalMinor));
        // A plan that has become legacy, for example through a zero total or no remaining items,
        // changes nothing.
        if (plan.Legacy) return;

        var label = Label(order.ProviderCode, order.DisplayOrderId);
        // Every synthetic adjustment of this order has a request id starting with this prefix,
        // including the "-R" rewrites.
        var cridPrefix = "OMO-ADJ-" + orderId + "-";

        // grand total of the check without this order's synthetic adjustments
        var lines = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(" + dialect.AsLong("SUM(line_total)") + ",0) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided",
            new { CheckId = checkId }, tx, cancellationToken: ct));
        // Other discounts are active Discount or Complimentary adjustments that are either
        // check-level or on a non-voided line, excluding this order's own rows.
        var otherDiscounts = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(" + dialect.AsLong("SUM(a.amount)") + ",0)\r\n" +
            "  FROM restaurant_check_adjustments a" +
            "  LEFT JOIN restaurant_check_lines l ON l.id = a.check_line_id\r\n" +
            " WHERE a.check_id=@CheckId AND a.cancelled_at IS NULL AND a.adjustment_type IN ('Discount','Complimentary')\r\n" +
            "   AND (a.check_line_id IS NULL OR (l.id IS NOT NULL AND NOT l.is_voided))\r\n" +
            "   AND (a.client_request_id IS NULL OR a.client_request_id NOT LIKE @Prefix)",
            new { CheckId = checkId, Prefix = cridPrefix + "%" }, tx, cancellationToken: ct));
        // Other charges are active service, cover and delivery adjustments not created by this
        // order.
        var charges = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(" + dialect.AsLong("SUM(amount)") + ",0) FROM restaurant_check_adjustments\r\n" +
            $" WHERE check_id=@CheckId AND cancelled_at IS NULL AND adjustment_type IN ('ServiceCharge','CoverCharge','DeliveryFee')\r\n" +
            "   AND (client_request_id IS NULL OR client_request_id NOT LIKE @Prefix)",
            new { CheckId = checkId, Prefix = cridPrefix + "%" }, tx, cancellationToken: ct));
        long baseTotal = lines - otherDiscounts + charges;

        // the four synthetic adjustments, current active state keyed by crid suffix
        var states = new Dictionary<string, PlatformAdjustmentState>(StringComparer.Ordinal);
        // Reads the current state of each of the four request-id chains.
        foreach (var suffix in new[] { DiscSuffix, RoundSuffix, DeliverySuffix, ServiceSuffix })
            states[suffix] = await LoadPlatformAdjustmentAsync(conn, tx, scope.TenantId, orderId, checkId, cridPrefix + suffix, ct);

        var notes = new List<string>();
        // An amount whose previous row was cancelled by a cashier is forced to zero and explained
        // in a note instead of being added back.
        long KeepIfActive(string suffix, long amount, string what)
        {
            if (amount <= 0 || !states[suffix].CancelledByCashier) return amount;
            notes.Add(what + " (" + Tl(amount) + ") kasada kaldırılmıştı; yeniden eklenmedi — adisyonu platform tutarına eşitleyin.");
            return 0;
        }
        long delivery = KeepIfActive(DeliverySuffix, plan.DeliveryFee, "Platform teslimat ücreti");
        long service = KeepIfActive(ServiceSuffix, plan.ServiceFee, "Platform servis ücreti");
        // Computed after the fees so its cap includes them: the discount never exceeds base plus
        // kept fees, which keeps the check from going negative.
        long discount = KeepIfActive(DiscSuffix, Math.Min(plan.PlatformDiscount, Math.Max(0, baseTotal + delivery + service)), "Platform indirimi");
        long rounding = 0;
        string status = plan.Status!;
        string? planWarning = plan.Warning;

        // Positive means the check is below the target; negative means it is above.
        var gap = plan.TargetTotal - (baseTotal + delivery + service - discount);
        // A plan that was already a mismatch keeps its own warning and gets no further balancing.
        if (status != StatusMismatch && gap != 0)
        {
            // The tolerance is one kuruş per item, and never less than 1.
            var bumpCapacity = Math.Max(1, items.Count);
            // A small excess becomes a rounding discount only if no amount was dropped for a
            // cashier and the rounding row itself was not cashier-cancelled. Example: target 9500,
            // check 9502 gives rounding 2. A small shortfall is instead taken out of the discount.
            if (notes.Count == 0 && gap < 0 && -gap <= bumpCapacity && !states[RoundSuffix].CancelledByCashier)
            { rounding = -gap; status = StatusRounded; }
            else if (notes.Count == 0 && gap > 0 && gap <= bumpCapacity && discount >= gap)
            { discount -= gap; status = StatusRounded; }
            else
            {
                // Anything else is a mismatch. The warning shows the check as target minus gap,
                // which equals the expected check total computed above.
                status = StatusMismatch;
                planWarning = $"Platform toplamı {Tl(plan.TargetTotal)}, adisyon {Tl(plan.TargetTotal - gap)} (fark {Tl(gap)}). " +
                              "Adisyon platform tutarına eşitlenmeden kapatılamaz (fiş = tahsilat).";
            }
        }

        // Each call cancels and reinserts only when the amount or reason changed, so unchanged
        // adjustments cause no writes.
        await SetPlatformAdjustmentAsync(conn, tx, scope, repo, orderId, order.ProviderCode, checkId,
            states[DiscSuffix], "Discount", cridPrefix + DiscSuffix, discount, DiscountReason(label, discounts), source, now, ct);
        await SetPlatformAdjustmentAsync(conn, tx, scope, repo, orderId, order.ProviderCode, checkId,
            states[RoundSuffix], "Discount", cridPrefix + RoundSuffix, rounding, $"Platform tutarına yuvarlama ({label})", source, now, ct);
        await SetPlatformAdjustmentAsync(conn, tx, scope, repo, orderId, order.ProviderCode, checkId,
            states[DeliverySuffix], "DeliveryFee", cridPrefix + DeliverySuffix, delivery, $"Platform teslimat ücreti ({label})", source, now, ct);
        await SetPlatformAdjustmentAsync(conn, tx, scope, repo, orderId, order.ProviderCode, checkId,
            states[ServiceSuffix], "ServiceCharge", cridPrefix + ServiceSuffix, service, $"Platform servis ücreti ({label})", source, now, ct);

        // Recomputes the check totals after the adjustment writes, so the grand total read next
        // reflects them.
        await RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);

        // trust the persisted total, not the expected formula (future triggers / manual edits may diverge)
        var grand = await CheckGrandAsync(conn, tx, checkId, ct);
        // The persisted grand total is the final judge: a non-mismatch status is downgraded when
        // the stored figure misses the target.
        if (status != StatusMismatch && grand != plan.TargetTotal)
        {
            status = StatusMismatch;
            planWarning = $"Platform toplamı {Tl(plan.TargetTotal)}, adisyon {Tl(grand)} (fark {Tl(plan.TargetTotal - grand)}). " +
                          "Adisyon platform tutarına eşitlenmeden kapatılamaz (fiş = tahsilat).";
        }

        // a prepaid platform order carries an externally collected payment on the check:
        // keep its applied amount aligned with the platform target.
        if (order.PaymentStatus == "PLATFORM_PREPAID")
        {
            // Only the posted, externally collected prepaid payment of this order is touched, and
            // only when its amount differs. The totals are recomputed only if a row actually
            // changed.
            var applied = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_check_payments
                   SET applied_amount=@Target, tendered_amount=@Target, row_version=row_version+1
                 WHERE check_id=@CheckId AND client_request_id=@Crid AND externally_collected=1 AND status='Posted' AND applied_amount<>@Target
                """,
                new { Target = plan.TargetTotal, CheckId = checkId, Crid = OnlineMarketplaceService.PrepaidPaymentRequestId(orderId) }, tx, cancellationToken: ct));
            if (applied > 0) await RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);
        }

        // Uses the kept fee amounts, not the plan's, so a cashier-removed fee does not raise a
        // missing-product warning, and it appends the cashier notes.
        var warning = await WarningTextAsync(conn, tx, scope, planWarning, delivery, service, notes, ct);
        // Overwrites the status and warning set at accept time with the reapply result.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE online_marketplace_orders
               SET platform_total_status=@Status, platform_total_warning=@Warning, platform_tip_in_total=@TipIn,
                   updated_at=@Now, row_version=row_version+1
             WHERE id=@Id AND tenant_id=@TenantId
            """,
            new { Id = orderId, TenantId = scope.TenantId, Status = status, Warning = warning, TipIn = plan.TipInTotal ? 1 : 0, Now = now }, tx, cancellationToken: ct));

        // A non-empty discount list becomes the newest discounts audit row; an empty one leaves
        // the older list in place.
        await RecordDiscountsAsync(conn, tx, repo, scope, orderId, order.ProviderCode, discounts, source, now, ct);

        // The audit records the persisted grand total, not the expected formula, along with the
        // final amounts.
        await repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, orderId, order.ProviderCode,
            "PLATFORM_TOTALS_REAPPLIED", null,
            $"{status}: hedef {plan.TargetTotal}, adisyon {grand}, indirim {discount}+{rounding}, teslimat {delivery}, servis {service}" +
            (notes.Count > 0 ? " — " + string.Join(" ", notes) : ""),
            source, scope.UserId, scope.TerminalId, now, ct);
    }

    /// <summary>
    /// Reads the persisted grand_total for the check as a long.
    /// </summary>
    static Task<long> CheckGrandAsync(IDbConnection conn, IDbTransaction tx, string checkId, CancellationToken ct)
        => conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT grand_total FROM restaurant_checks WHERE id=@Id",
            new { Id = checkId }, tx, cancellationToken: ct));

    /// <summary>
    /// Columns are mapped by the SQL aliases in ReapplyAfterContentChangeAsync; PlatformTotalStatus
    /// being null is what marks an order never planned.
    /// </summary>
    sealed class ReapplyOrderRow
    {
        public string ProviderCode { get; set; } = "";
        public string? DisplayOrderId { get; set; }
        public string PaymentStatus { get; set; } = "";
        public long DiscountMinor { get; set; }
        public long DeliveryFeeMinor { get; set; }
        public long ServiceFeeMinor { get; set; }
        public long TipMinor { get; set; }
        public long TotalMinor { get; set; }
        public string? PlatformTotalStatus { get; set; }
    }

    sealed class ReapplyItemRow
    {
        public string Id { get; set; } = "";
        public long Quantity { get; set; }
        public long UnitPriceMinor { get; set; }
        public long TotalPriceMinor { get; set; }
    }

    /// <summary>
    /// ActiveId is null when no uncancelled row exists. CancelledByCashier is true when the newest
    /// row was cancelled without a matching superseded audit. Count covers every row in the chain
    /// and decides whether the next insert uses the bare request id.
    /// </summary>
    sealed record PlatformAdjustmentState(string? ActiveId, long ActiveAmount, string? ActiveReason,
        bool CancelledByCashier, int Count);

    /// <summary>
    /// Cancelled is 0 or 1, produced by the CASE expression in the query.
    /// </summary>
    sealed class PlatformAdjustmentRow
    {
        public string Id { get; set; } = "";
        public long Amount { get; set; }
        public string? Reason { get; set; }
        public long Cancelled { get; set; }
    }

    // active adjustment of a crid, or latest cancelled one (cashier intention, audit-backed) when there is none
    static async Task<PlatformAdjustmentState> LoadPlatformAdjustmentAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string orderId, string checkId, string crid, CancellationToken ct)
    {
        // Matches the bare request id and all of its "-R" rewrites. Ids come from
        // Ulid.NewUlid(now), and ULIDs sort by time, so the descending order puts the newest row
        // first.
        var rows = (await conn.QueryAsync<PlatformAdjustmentRow>(new CommandDefinition(
            """
            SELECT id AS Id, amount AS Amount, reason AS Reason, CASE WHEN cancelled_at IS NULL THEN 0 ELSE 1 END AS Cancelled
              FROM restaurant_check_adjustments
             WHERE check_id=@CheckId AND (client_request_id=@Crid OR client_request_id LIKE @Rewrites)
             ORDER BY id DESC
            """, new { CheckId = checkId, Crid = crid, Rewrites = crid + "-R%" }, tx, cancellationToken: ct))).ToList();
        // No row at all: nothing active, no cashier cancellation, and the next insert will use the
        // bare request id.
        if (rows.Count == 0) return new PlatformAdjustmentState(null, 0, null, false, 0);
        // An active row is reported as-is, and CancelledByCashier stays false.
        var active = rows.FirstOrDefault(r => r.Cancelled == 0);
        if (active is not null)
            return new PlatformAdjustmentState(active.Id, active.Amount, active.Reason, false, rows.Count);
        // With no active row, only the newest cancelled row decides the cashier question.
        var last = rows[0];
        // SetPlatformAdjustmentAsync writes a superseded audit carrying the id of every row it
        // cancels; a cancelled row without one was therefore cancelled elsewhere.
        var superseded = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM online_marketplace_audit_logs WHERE tenant_id=@TenantId AND order_id=@OrderId AND action=@Action AND new_value=@AdjId",
            new { TenantId = tenantId, OrderId = orderId, Action = AdjustmentSupersededAuditAction, AdjId = last.Id }, tx, cancellationToken: ct));
        return new PlatformAdjustmentState(null, 0, null, superseded == 0, rows.Count);
    }

    // aligns one platform-owned adjustment with the wanted amount/reason; archives (cancel) the old one and inserts a
    // fresh row when the state differs — cancelled predecessors keep their crid (cashier-intention invariant)
    static async Task SetPlatformAdjustmentAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, OnlineMarketplaceRepository repo,
        string orderId, string providerCode, string checkId, PlatformAdjustmentState state,
        string type, string crid, long amount, string reason, string source,
        DateTimeOffset now, CancellationToken ct)
    {
        // An identical amount and reason means no write, no audit and no recompute.
        if (state.ActiveId is not null && state.ActiveAmount == amount && state.ActiveReason == reason)
            return; // already in sync → no audit churn, no recompute cascade

        // No active row and nothing wanted means there is nothing to cancel or add.
        if (state.ActiveId is null && amount <= 0)
            return; // nothing to add

        // The active row is cancelled, logged, and its id is audited as superseded so later loads
        // do not mistake it for a cashier cancellation.
        if (state.ActiveId is not null)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_adjustments SET cancelled_at=@Now WHERE id=@Id AND cancelled_at IS NULL",
                new { Id = state.ActiveId, Now = now }, tx, cancellationToken: ct));
            await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckAdjustment", state.ActiveId, "AdjustmentCancelled", now, ct);
            await repo.AppendAuditAsync(conn, tx, scope.TenantId, scope.BranchId, orderId, providerCode,
                AdjustmentSupersededAuditAction, state.ActiveAmount.ToString(System.Globalization.CultureInfo.InvariantCulture), state.ActiveId, source, scope.UserId, scope.TerminalId, now, ct);
        }

        // A zero or negative amount leaves only the cancellation in place.
        if (amount <= 0) return; // only the cancellation above
        var id = Ulid.NewUlid(now).ToString();
        // The first row of a chain uses the bare request id; later rows append "-R" and their own
        // id. This keeps every id distinct and still matched by the LIKE pattern in
        // LoadPlatformAdjustmentAsync.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO restaurant_check_adjustments
             (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,
              requested_by_user_id, authorized_by_user_id, created_at, client_request_id)
            VALUES (@Id, @CheckId, NULL, @Type, @Amount, NULL, @Reason, @UserId, @UserId, @Now, @Crid)
            """,
            new { Id = id, CheckId = checkId, Type = type, Amount = amount, Reason = reason, UserId = scope.UserId, Now = now,
                Crid = state.Count == 0 ? crid : crid + "-R" + id /* keep rewrite chain linkage intact */ },
            tx, cancellationToken: ct));
        await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckAdjustment", id, "AdjustmentAdded", now, ct);
    }

    /// <summary>
    /// Close guard: the check grand total must equal the amount the platform collected
    /// (order total minus the tip when the tip is inside the total). Only orders that received
    /// a platform verdict are checked. Returns block reason or null.
    /// </summary>
    public static async Task<string?> CloseBlockReasonAsync(
        IDbConnection conn, IDbTransaction tx, Data.SqlDialect dialect, string tenantId, string checkId, long checkGrandTotal, CancellationToken ct)
    {
        // The dialect helper renders the stored tip flag as an integer so it compares with 1 on
        // every database.
        var order = await conn.QuerySingleOrDefaultAsync<(string? Status, long Total, long Tip, long TipIn)>(new CommandDefinition(
            $"""
            SELECT platform_total_status AS Status, total_minor AS Total, tip_minor AS Tip,
                   {dialect.BoolAsInt("platform_tip_in_total")} AS TipIn
              FROM online_marketplace_orders WHERE check_id=@CheckId AND tenant_id=@TenantId
            """, new { CheckId = checkId, TenantId = tenantId }, tx, cancellationToken: ct));
        // No order row gives a default tuple with a null status; a null status or a non-positive
        // total returns null, so the check is not blocked.
        if (order.Status is null || order.Total <= 0) return null; // not an online order / legacy row
        // Example: total 10500, tip 1000 with the tip flag set means the check must show 9500.
        var collected = order.Total - (order.TipIn == 1 ? order.Tip : 0);
        // Only exact equality lets the check close; any difference, higher or lower, blocks it.
        if (collected == checkGrandTotal) return null;
        return $"Online sipariş: adisyon {Tl(checkGrandTotal)}, platformun tahsil ettiği tutar {Tl(collected)}. " +
               "Mali fiş tahsilata eşit olmalı — adisyonu platform tutarına eşitleyin (indirim/ürün) ya da siparişi platformda düzeltin.";
    }

    /// <summary>
    /// Suffixes after the "OMO-ADJ-{orderId}-" prefix; ApplyAsync and the reapply path must use the
    /// same values so they find each other's rows.
    /// </summary>
    private const string DiscSuffix = "DISC", RoundSuffix = "ROUND", DeliverySuffix = "DLV", ServiceSuffix = "SVC";
}
