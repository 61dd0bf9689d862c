/*
 * Defines the records for discount rule summaries, receipt lines, orders, per-line allocations and
 * calculation steps, plus a helper that turns a rule into a short Turkish description. A rule
 * summary copies a ProCariRule's fields and gets its text from ProCariRuleText.Describe, which
 * formats each value through ProCariDiscountEngine.FormatValue using the rule's DiscountType.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.ProCari {
    /// <summary>Kural özeti: kimlik, ad, model, indirim türü, birleşme politikası ve açıklama.</summary>
    public sealed record ProCariRuleSummary(
        string Id, string Name, string Model, string DiscountType,
        string StackingPolicy, string Description) {
        /// <summary>
        /// Five fields are copied as they are, and only Description is derived, so summary text
        /// always follows Describe's per-model formatting.
        /// </summary>
        public static ProCariRuleSummary From(ProCariRule r)
            => new(r.Id, r.Name, r.Model, r.DiscountType, r.StackingPolicy,
                   ProCariRuleText.Describe(r));
    }

    /// <summary>Kuralın düz Türkçe anlatımı.</summary>
    public static class ProCariRuleText {
        /// <summary>
        /// Model is matched as an exact, case-sensitive string. PROGRESSIVE adds the cap part only
        /// when ProgressionCap is non-null. Tiered models show only the tier count, so SPEND_TIERED
        /// with 3 tiers gives "Harcamaya göre 3 kademe". Unknown models fall back to the raw Model
        /// string.
        /// </summary>
        public static string Describe(ProCariRule r) => r.Model switch {
            "FIXED" => "Sabit " + ProCariDiscountEngine.FormatValue(r.DiscountType, r.DiscountValue),
            "PROGRESSIVE" => "Başlangıç " +
                ProCariDiscountEngine.FormatValue(r.DiscountType, r.DiscountValue)
                + ", her alışveriş +"
                + ProCariDiscountEngine.FormatValue(r.DiscountType, r.ProgressionStep)
                + (r.ProgressionCap is { } cap
                    ? ", azami " + ProCariDiscountEngine.FormatValue(r.DiscountType, cap)
                    : ""),
            "ORDER_COUNT_TIERED" => $"Sipariş sayısına göre {r.Tiers.Count} kademe",
            "SPEND_TIERED" => $"Harcamaya göre {r.Tiers.Count} kademe",
            "ORDER_AMOUNT_TIERED" => $"Sipariş tutarına göre {r.Tiers.Count} kademe",
            _ => r.Model,
        };
    }

    /// <summary>Fiş satırı.</summary>
    public sealed record ProCariOrderLine(
        string Key, string ProductId, string CategoryId,
        long Gross, long ExistingDiscount);

    /// <summary>Sipariş: satırlar, kanal, sipariş düzeyi indirimi.</summary>
    public sealed record ProCariOrder(
        string BranchId, string Channel, DateTimeOffset At,
        IReadOnlyList<ProCariOrderLine> Lines, long OrderLevelDiscount);

    /// <summary>Hesaplanmış indirim — satır yansıtma için.</summary>
    public sealed record ProCariLineAllocation(string Key, long Amount);

    /// <summary>Hesabın şeffaf adımı.</summary>
    public sealed record ProCariBreakdownStep(string Code, string Text);
}
