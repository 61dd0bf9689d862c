using System.Data;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Data;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// PRO-CARİ — the receipt's optional Pro Cari block. Built
/// ONLY from the snapshotted columns of completion/return/suspension
/// rows, so a reprint is immutable after a later rule or era change
/// (snapshot discipline; rendering). Returns null to omit the
/// block entirely — plain receipts stay byte-identical.
/// </summary>
public static class ProCariReceiptInfo
{
    public static async Task<ReceiptProCari?> ForSaleAsync(
        System.Data.IDbConnection conn, IDbTransaction tx, SqlDialect dialect, string tenantId, string saleId,
        string? cariId, bool isReprint, DateTimeOffset now, CancellationToken ct)
    {
        // EXACT snapshot lookup — the operator's CURRENT selection must
        // never substitute another sale's historical record.
        ProCariSaleSnapshotView? snapshot =
            await ProCariSaleSnapshots.LoadAsync(conn, tx, tenantId, saleId, ct);
        // No snapshot or a zero discount omits the block, leaving the receipt as a plain one.
        if (snapshot is null || snapshot.DiscountAmount <= 0)
        {
            return null;
        }

        // Stays null on reprints, so a reprint depends only on the snapshot.
        string? next = null;
        // Next-level line rules: a FRESH view, never the
        // snapshotted "projected"; shown only for models other than fixed
        // and order-amount tiered, and only while the CURRENT rule is still
        // this rule and its current level differs from what applied.
        if (!isReprint
            && !string.IsNullOrEmpty(cariId)
            && snapshot.Model is not ("FIXED" or "ORDER_AMOUNT_TIERED"))
        {
            // Resolved at the current time in the machine's local time zone, so the result may
            // differ from what the sale saw.
            ProCariContext? ctx = await ProCariStore.ResolveAsync(conn, tx, dialect, tenantId, cariId!, now,
                TimeZoneInfo.Local, ct);
            if (ctx is not null && ctx.Rule.Id == snapshot.RuleId)
            {
                ProCariLevel? current = ProCariDiscountEngine.DescribeProgress(ctx.Rule, ctx.Stats).Current;
                // The line appears only when the current level differs in type or value from what
                // the sale received. An unchanged level adds nothing.
                if (current is not null
                    && (current.DiscountType != snapshot.DiscountType || current.Value != snapshot.AppliedValue))
                {
                    next = ProCariDiscountEngine.FormatLevel(current);
                }
            }
        }

        // The snapshot is the COMPLETION's, so the discount header reads as
        // what applied to THIS sale.
        return new ReceiptProCari(
            snapshot.RuleName,
            snapshot.DiscountType == "PERCENT" ? snapshot.AppliedValueText : null,
            new MoneyMinor(snapshot.DiscountAmount),
            next);
    }

    /// <summary>Check settlement's receipt block, from the durable
    /// PRECOMPUTED settlement row (never re-derived — the common split can
    /// no longer be recomputed exactly). Null when no context applied.</summary>
    public static async Task<ReceiptProCari?> ForCheckAsync(
        System.Data.IDbConnection conn, IDbTransaction tx, string checkId, CancellationToken ct)
    {
        // Names only from the CHECK'S OWN rule — a rule
        // lifecycle edit to the original must not become check history.
        ProCariSaleRequest? request = await ProCariCheckPricing.LoadForCloseAsync(conn, tx, checkId, ct);
        ProCariPrecomputed? pre = request?.Precomputed;
        // No precomputed settlement or a zero applied amount omits the block.
        if (pre is null || pre.AppliedAmount <= 0)
        {
            return null;
        }
        ProCariCalculation calc = pre.Calculation;
        // Check receipts never carry a next-level line. The rate text appears only for PERCENT
        // discounts.
        return new ReceiptProCari(
            pre.Rule.Name,
            calc.DiscountType == "PERCENT"
                ? ProCariDiscountEngine.FormatRate(calc.AppliedValue) : null,
            new MoneyMinor(pre.AppliedAmount),
            null);
    }
}
