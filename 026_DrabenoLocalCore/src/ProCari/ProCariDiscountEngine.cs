/*
 * Computes a loyalty discount for one order from a rule, the customer's prior order count and
 * spend, and the order's lines, with amounts in kuruş and rates in basis points. Calculate first
 * nets out existing line discounts and any order-level discount. It then runs eligibility gates in
 * a fixed order and picks a level through LevelFor and TierAt. After that it applies the rate and
 * amount caps, resolves the rule's stacking policy, and spreads the final amount over in-scope
 * lines. Each cap or stacking step that changes the result appends a breakdown entry after the
 * level entry. DescribeProgress and Schedule reuse LevelFor for customer-facing progress and
 * previews, and the Format helpers render Turkish-style rates and amounts.
 */
using Drabeno.Primitives;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// Pure discount calculation — no DB, no clock (the caller passes values).
///
/// Amounts work in kuruş; rates in basis points.
/// </summary>
public static class ProCariDiscountEngine
{
    /// <summary>
    /// Returns a full calculation even when the discount is refused: early exits go through the
    /// local none builder, and later refusals keep the level but report a zero DiscountAmount.
    /// </summary>
    public static ProCariCalculation Calculate(
        ProCariRule rule, ProCariStats stats, ProCariOrder order)
    {
        var breakdown = new List<ProCariBreakdownStep>();

        // Negative gross lines count as zero, so a refund-like line cannot shrink the subtotal.
        long subtotal = order.Lines.Sum(l => Math.Max(0, l.Gross));
        // Pre-existing discounts are "other": they decide stacking and are
        // reported verbatim.
        long other = order.Lines.Sum(l => Math.Clamp(l.ExistingDiscount, 0, Math.Max(0, l.Gross)));
        // The upper bound keeps `other` from exceeding the subtotal, so payableBefore is never
        // negative; the bound itself is floored at zero because Math.Clamp throws when min exceeds
        // max.
        long orderLevelDisc = Math.Clamp(order.OrderLevelDiscount, 0, Math.Max(0, subtotal - other));
        other += orderLevelDisc;
        long payableBefore = subtotal - other;
        // The order being priced is the next one after the counted history, e.g. 4 prior orders
        // make this order number 5.
        long orderNumber = stats.OrderCount + 1;

        // Local builder so every early exit carries the rule identity, stacking policy and order
        // number alongside the refusal code.
        ProCariCalculation none(string code, string reason) => ProCariCalculation.NotApplied(code, reason, subtotal, other) with
        {
            RuleId = rule.Id,
            RuleName = rule.Name,
            Model = rule.Model,
            StackingPolicy = rule.StackingPolicy,
            OrderNumber = orderNumber,
        };

        // Gates run in this order and the first failure wins, so an inactive, expired rule reports
        // RULE_INACTIVE.
        if (!rule.IsActive) return none("RULE_INACTIVE", "Kural pasif");
        if (rule.ValidFrom is { } from && order.At < from)
            return none("RULE_NOT_YET_VALID", "Kural henüz başlamadı");
        // The end date is exclusive: an order placed exactly at ValidUntil is already expired,
        // while ValidFrom is inclusive.
        if (rule.ValidUntil is { } to && order.At >= to)
            return none("RULE_EXPIRED", "Kuralın süresi doldu");
        if (rule.BranchScope == "SELECTED"
            && !rule.BranchIds.Contains(order.BranchId, StringComparer.Ordinal))
            return none("BRANCH_NOT_ALLOWED", "Bu şubede geçerli değil");
        // There is no "all channels" shortcut, so a rule with an empty channel list rejects every
        // order.
        if (!rule.Channels.Contains(order.Channel, StringComparer.Ordinal))
            return none("CHANNEL_NOT_ALLOWED", "Bu satış kanalında geçerli değil");
        // Compares the count of prior orders, not including this one.
        if (stats.OrderCount < rule.MinimumOrderCount)
            return none("MINIMUM_ORDER_COUNT",
                $"En az {rule.MinimumOrderCount} geçerli sipariş gerekir (şu an {stats.OrderCount})");

        // The order amount handed to LevelFor is payableBefore, so ORDER_AMOUNT_TIERED tiers see
        // the total after existing and order-level discounts.
        var level = LevelFor(rule, stats.OrderCount, stats.Spend, payableBefore);
        if (level is null) return none("NO_TIER", "Bu sipariş için tanımlı kademe yok");
        breakdown.Add(new ProCariBreakdownStep("LEVEL",
            DescribeLevel(rule, level, stats, orderNumber, payableBefore)));

        // The minimum amount is also checked against the net payable, and the level found above is
        // still reported so the screen can show what was missed.
        if (payableBefore < rule.MinimumOrderAmount)
            return none("MINIMUM_ORDER_AMOUNT",
                $"Asgari sipariş tutarı {FormatMoney(rule.MinimumOrderAmount)}") with
            {
                DiscountType = level.DiscountType,
                AppliedValue = level.Value,
            };

        // Each line keeps only the headroom left after its existing discount.
        var remaining = order.Lines
            .Select(l => Math.Max(0, l.Gross - Math.Clamp(l.ExistingDiscount, 0, Math.Max(0, l.Gross))))
            .ToArray();
        // Order-level discount is spread over lines weighted by their remaining headroom, so
        // `remaining` ends up as what each line still owes.
        if (orderLevelDisc > 0)
        {
            // Order-level discounts also come off the allocation headroom.
            var alloc = MoneyMath.Allocate(new MoneyMinor(orderLevelDisc), remaining);
            for (int i = 0; i < remaining.Length; i++) remaining[i] -= alloc[i].Minor;
        }

        // Scope is decided per line; out-of-scope lines still count in subtotal and `other` but
        // receive no share of the discount.
        var eligibleIdx = Enumerable.Range(0, order.Lines.Count)
            .Where(i => InScope(rule, order.Lines[i])).ToList();
        long eligibleGross = eligibleIdx.Sum(i => Math.Max(0, order.Lines[i].Gross));
        long eligiblePayable = eligibleIdx.Sum(i => remaining[i]);

        // A scope that matches only zero-gross lines is treated the same as matching nothing.
        if (eligibleIdx.Count == 0 || eligibleGross <= 0)
            return none("NO_ELIGIBLE_LINES", "Siparişte kurala uygun ürün yok") with
            {
                DiscountType = level.DiscountType,
                AppliedValue = level.Value,
            };

        bool stack = rule.StackingPolicy == "STACK";
        // STACK discounts what is still payable after other discounts; every other policy works on
        // eligible gross so the Pro discount can be compared against the existing ones.
        long basis = stack ? eligiblePayable : eligibleGross;

        // Candidate discount on the chosen basis.
        long candidate = level.DiscountType == "PERCENT"
            ? ProCariMoney.PercentOf(basis, level.Value)
            : Math.Min(level.Value, basis);
        breakdown.Add(new ProCariBreakdownStep("RAW", level.DiscountType == "PERCENT"
            ? $"{FormatRate(level.Value)} × {FormatMoney(basis)} = {FormatMoney(candidate)}"
            : $"Sabit indirim {FormatMoney(candidate)}"));

        // The rate cap is taken on the same basis as the candidate, and a breakdown step appears
        // only when it actually lowers the value.
        if (rule.MaximumDiscountRateBp is { } maxRate)
        {
            long rateCap = ProCariMoney.CapByRate(basis, maxRate);
            if (candidate > rateCap)
            {
                candidate = rateCap;
                breakdown.Add(new ProCariBreakdownStep("MAX_RATE",
                    $"Azami oran {FormatRate(maxRate)} → {FormatMoney(rateCap)}"));
            }
        }
        // The absolute cap is applied after the rate cap, so the lower of the two wins.
        if (rule.MaximumDiscountAmount is { } maxAmount && candidate > maxAmount)
        {
            candidate = maxAmount;
            breakdown.Add(new ProCariBreakdownStep("MAX_AMOUNT",
                $"Azami indirim {FormatMoney(maxAmount)}"));
        }

        bool isExclusion = false;
        string decision = "APPLIED";
        string? reason = null;
        long applied;
        // Only the decision and applied amount change here; candidate keeps the capped value and
        // is reported as CalculatedAmount.
        switch (rule.StackingPolicy)
        {
            case "STACK":
                applied = candidate;
                if (other > 0)
                    breakdown.Add(new ProCariBreakdownStep("STACK",
                        $"Diğer indirimlerin ({FormatMoney(other)}) üzerine eklenir"));
                break;
            // With OTHER_ONLY, any existing discount cancels this rule entirely rather than
            // reducing it.
            case "OTHER_ONLY":
                if (other > 0)
                {
                    applied = 0;
                    decision = "OTHER_DISCOUNT_PRESENT";
                    reason = "Siparişte başka indirim var; bu kural diğer indirimlerle birleşmez";
                }
                else applied = candidate;
                break;
            // PRO_ONLY still computes the amount but refuses to apply it while other discounts
            // exist, and flags the result as blocking other discounts either way.
            case "PRO_ONLY":
                applied = candidate;
                isExclusion = true;
                if (other > 0)
                {
                    decision = "OTHER_DISCOUNT_NOT_ALLOWED";
                    reason = "Pro Cari indirimi yalnız başına uygulanır; diğer indirimleri kaldırın";
                }
                break;
            default: // BEST_ONLY
                // Any unrecognised policy lands here. The rule only tops the existing discount up
                // to the candidate, e.g. candidate 3 000 and other 1 000 apply 2 000, so the
                // combined discount equals 3 000.
                if (other >= candidate)
                {
                    applied = 0;
                    decision = "OTHER_DISCOUNT_BETTER";
                    reason = $"Mevcut indirim ({FormatMoney(other)}) Pro Cari indiriminden ({FormatMoney(candidate)}) büyük";
                }
                else
                {
                    applied = candidate - other;
                    if (other > 0)
                        breakdown.Add(new ProCariBreakdownStep("BEST",
                            $"En iyi indirim: {FormatMoney(candidate)} − mevcut {FormatMoney(other)} = {FormatMoney(applied)}"));
                }
                break;
        }

        // Because the non-STACK basis is gross, the result can exceed what the eligible lines
        // still owe; this cap keeps allocations within their headroom.
        if (applied > eligiblePayable)
        {
            applied = eligiblePayable;
            breakdown.Add(new ProCariBreakdownStep("PAYABLE_CAP",
                $"Ödenecek tutarı aşamaz → {FormatMoney(applied)}"));
        }
        // A positive candidate can still end at zero here when eligible lines have no headroom
        // left.
        if (decision == "APPLIED" && applied <= 0)
        {
            decision = "ZERO_DISCOUNT";
            reason = "Uygulanacak indirim yok";
        }

        bool applied_ = decision == "APPLIED";
        // Refused decisions report zero even when `applied` holds a value, as in PRO_ONLY with
        // other discounts.
        long final = applied_ ? applied : 0;
        var allocations = applied_
            ? Allocate(order, eligibleIdx, remaining, final)
            : Array.Empty<ProCariLineAllocation>();

        // breakdown[0] always exists at this point because the LEVEL step is added before any
        // later return, so Reason falls back to the level description.
        return new ProCariCalculation(
            Eligible: applied_,
            ReasonCode: decision,
            Reason: reason ?? breakdown[0].Text,
            RuleId: rule.Id,
            RuleName: rule.Name,
            Model: rule.Model,
            DiscountType: level.DiscountType,
            AppliedValue: level.Value,
            EffectiveRateBp: ProCariMoney.EffectiveRateBp(final, eligibleGross),
            DiscountAmount: final,
            CalculatedAmount: candidate,
            Subtotal: subtotal,
            OtherDiscount: other,
            EligibleBase: basis,
            PayableBeforePro: payableBefore,
            DiscountedTotal: payableBefore - final,
            OrderNumber: orderNumber,
            StackingPolicy: rule.StackingPolicy,
            BlocksOtherDiscounts: isExclusion,
            Allocations: allocations,
            Breakdown: breakdown);
    }

    /// <summary>
    /// The pure model level for a given history. `orderAmount` only matters
    /// for ORDER_AMOUNT_TIERED.
    /// </summary>
    public static ProCariLevel? LevelFor(
        ProCariRule rule, long ordersBefore, long spend, long orderAmount)
    {
        switch (rule.Model)
        {
            // FIXED ignores the history and order amount entirely.
            case "FIXED":
                return new ProCariLevel(rule.DiscountType, rule.DiscountValue);

            case "PROGRESSIVE":
                {
                    // Level grows linearly with prior orders, e.g. start 500, step 100 and 3 prior
                    // orders give 800, cut to 700 by a cap of 700; checked arithmetic throws
                    // OverflowException instead of wrapping.
                    long raw = checked(rule.DiscountValue
                               + Math.Max(0, ordersBefore) * rule.ProgressionStep);
                    if (rule.ProgressionCap is { } cap) raw = Math.Min(raw, cap);
                    return new ProCariLevel(rule.DiscountType, raw);
                }

            case "ORDER_COUNT_TIERED":
                // Order-count tiers are keyed by the number of this order, so a tier from 1 covers
                // a customer's first order.
                return TierAt(rule, ordersBefore + 1);

            case "SPEND_TIERED":
                return TierAt(rule, spend);

            case "ORDER_AMOUNT_TIERED":
                return TierAt(rule, orderAmount);

            default:
                // Unknown models have no level, which Calculate reports as NO_TIER.
                return null;
        }
    }

    /// <summary>Current / next / remaining — drives the customer screen.</summary>
    public static ProCariProgress DescribeProgress(ProCariRule rule, ProCariStats stats)
    {
        // Each branch returns the current level, the next level, orders still needed, spend still
        // needed and a maxed flag.
        switch (rule.Model)
        {
            case "FIXED":
                {
                    var l = LevelFor(rule, stats.OrderCount, stats.Spend, 0)!;
                    return new ProCariProgress(l, l, null, null, true);
                }

            case "PROGRESSIVE":
                {
                    var now = LevelFor(rule, stats.OrderCount, stats.Spend, 0)!;
                    var next = LevelFor(rule, stats.OrderCount + 1, stats.Spend, 0)!;
                    // `&&` binds tighter than `||`, so a non-positive step alone marks the level
                    // as maxed even without a cap.
                    bool maxed = rule.ProgressionCap is { } cap && now.Value >= cap
                                 || rule.ProgressionStep <= 0;
                    return new ProCariProgress(now, next, maxed ? null : 1, null, maxed);
                }

            case "ORDER_COUNT_TIERED":
                {
                    long orderNumber = stats.OrderCount + 1;
                    var now = TierAt(rule, orderNumber)!;
                    // Next tier is the lowest threshold above this order's number; e.g. order 3
                    // with a tier at 5 needs 2 more orders.
                    var nextTier = rule.Tiers.Where(t => t.ThresholdFrom > orderNumber)
                        .OrderBy(t => t.ThresholdFrom).FirstOrDefault();
                    return nextTier is null
                        ? new ProCariProgress(now, now, null, null, true)
                        : new ProCariProgress(now,
                            new ProCariLevel(nextTier.DiscountType, nextTier.DiscountValue),
                            nextTier.ThresholdFrom - orderNumber, null, false);
                }

            case "SPEND_TIERED":
                {
                    var now = TierAt(rule, stats.Spend)!;
                    var nextTier = rule.Tiers.Where(t => t.ThresholdFrom > stats.Spend)
                        .OrderBy(t => t.ThresholdFrom).FirstOrDefault();
                    return nextTier is null
                        ? new ProCariProgress(now, now, null, null, true)
                        : new ProCariProgress(now,
                            new ProCariLevel(nextTier.DiscountType, nextTier.DiscountValue),
                            null, nextTier.ThresholdFrom - stats.Spend, false);
                }

            default:
                // ORDER_AMOUNT_TIERED also ends here, since its level depends on each order's
                // amount rather than on history.
                return new ProCariProgress(null, null, null, null, true);
        }
    }

    /// <summary>The first `count` applications: which level would each one get.</summary>
    public static IReadOnlyList<ProCariScheduleEntry> Schedule(
        ProCariRule rule, int count, long spend = 0, long orderAmount = 0)
    {
        // Count is forced into 1–200; entry n is priced as if n−1 orders came before, while spend
        // and order amount stay fixed for every entry.
        return Enumerable.Range(0, Math.Clamp(count, 1, 200)).Select(i =>
            new ProCariScheduleEntry(i + 1,
                LevelFor(rule, ordersBefore: i, spend, orderAmount)!))
            .ToList();
    }

    public static bool InScope(ProCariRule rule, ProCariOrderLine line)
    {
        // A rule not limited to selected products, or one with no scope rows, covers every line.
        if (rule.ProductScope != "SELECTED" || rule.Scopes.Count == 0) return true;
        // Exclusions win over inclusions; with only exclusion rows, every non-excluded line is in
        // scope.
        if (rule.Scopes.Any(s => s.Mode == "EXCLUDE" && Matches(s, line))) return false;
        var includes = rule.Scopes.Where(s => s.Mode == "INCLUDE").ToList();
        return includes.Count == 0 || includes.Any(s => Matches(s, line));
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive; a line without the relevant id, or a scope of any
    /// other type, never matches.
    /// </summary>
    static bool Matches(ProCariScope s, ProCariOrderLine line) => s.ScopeType switch
    {
        "PRODUCT" => line.ProductId is not null
                                     && string.Equals(s.ScopeId, line.ProductId, StringComparison.Ordinal),
        "CATEGORY" => line.CategoryId is not null
                                     && string.Equals(s.ScopeId, line.CategoryId, StringComparison.Ordinal),
        _ => false,
    };

    /// <summary>
    /// The highest tier whose threshold was reached; below the first tier
    /// there is no level.
    /// </summary>
    static ProCariLevel? TierAt(ProCariRule rule, long basis)
    {
        // Stable descending sort means that among tiers sharing a threshold, the one listed first
        // in rule.Tiers wins.
        var tier = rule.Tiers.Where(t => t.ThresholdFrom <= basis)
            .OrderByDescending(t => t.ThresholdFrom).FirstOrDefault();
        return tier is null ? null : new ProCariLevel(tier.DiscountType, tier.DiscountValue);
    }

    /// <summary>Distribute with MoneyMath so the cents add up exactly.</summary>
    static IReadOnlyList<ProCariLineAllocation> Allocate(
        ProCariOrder order, List<int> eligibleIdx, long[] remaining, long amount)
    {
        if (amount <= 0) return Array.Empty<ProCariLineAllocation>();
        // Lines with no headroom are skipped so they cannot receive a share.
        var idx = eligibleIdx.Where(i => remaining[i] > 0).ToList();
        if (idx.Count == 0) return Array.Empty<ProCariLineAllocation>();
        var shares = MoneyMath.Allocate(new MoneyMinor(amount),
            idx.Select(i => remaining[i]).ToList());
        // Shares follow idx order and are weighted by remaining; zero shares are dropped, so fewer
        // allocations than eligible lines can come back.
        return idx.Select((lineIdx, k) => new ProCariLineAllocation(
                order.Lines[lineIdx].Key, shares[k].Minor))
            .Where(a => a.Amount > 0).ToList();
    }

    static string DescribeLevel(ProCariRule rule, ProCariLevel level,
                                ProCariStats stats, long orderNumber, long orderAmount)
    {
        string lvl = FormatLevel(level);
        // Text becomes the LEVEL breakdown step and the default Reason when nothing else is said.
        return rule.Model switch
        {
            "PROGRESSIVE" =>
                $"{orderNumber}. uygun alışveriş · Başlangıç {FormatValue(rule.DiscountType, rule.DiscountValue)} · " +
                $"Her alışveriş +{FormatValue(rule.DiscountType, rule.ProgressionStep)}" +
                (rule.ProgressionCap is { } cap ? $" · Azami {FormatValue(rule.DiscountType, cap)}" : "") +
                $" · Mevcut {lvl}",
            "ORDER_COUNT_TIERED" => $"{orderNumber}. sipariş kademesi · {lvl}",
            "SPEND_TIERED" => $"Harcama {FormatMoney(stats.Spend)} kademesi · {lvl}",
            "ORDER_AMOUNT_TIERED" => $"Sipariş tutarı {FormatMoney(orderAmount)} kademesi · {lvl}",
            _ => $"Sabit indirim: {lvl}",
        };
    }

    public static string FormatLevel(ProCariLevel level)
        => FormatValue(level.DiscountType, level.Value);

    // "%10" for percentages, Turkish amount strings otherwise.
    public static string FormatValue(string discountType, long value)
        => discountType == "PERCENT" ? FormatRate(value) : FormatMoney(value);

    /// <summary>500 bp → "%5"; 1250 bp → "%12,5".</summary>
    public static string FormatRate(long bp)
    {
        long whole = bp / 100, frac = Math.Abs(bp % 100);
        // The zero-fraction branch avoids trimming, since "%10" would otherwise become "%1"; 1250
        // gives "%12,50", trimmed to "%12,5", while 1205 stays "%12,05".
        return frac == 0 ? $"%{whole}" : $"%{whole},{frac:00}".TrimEnd('0');
    }

    /// <summary>Turkish amount strings: 123450 kuruş → "1.234,50 TL".</summary>
    public static string FormatMoney(long kurus)
    {
        long liraWhole = kurus / 100, krus = Math.Abs(kurus % 100);
        // Invariant grouping produces commas, which are swapped for dots to get the Turkish
        // thousands separator.
        string groups = Math.Abs(liraWhole).ToString("#,0",
            System.Globalization.CultureInfo.InvariantCulture).Replace(',', '.');
        string body = krus == 0 ? $"{groups} TL" : $"{groups},{krus:00} TL";
        // Sign is handled once here because both parts were made absolute, e.g. −5 kuruş renders
        // as "-0,05 TL".
        return kurus < 0 ? "-" + body : body;
    }
}
