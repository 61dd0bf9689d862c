/*
 * Builds the data a partial sale of a restaurant check works from, using the caller's connection
 * and transaction for every query. It reads the check's non-voided lines, their totals and
 * modifiers, and the check's uncancelled adjustments. Per-line discounts and complimentary amounts
 * reduce each line, and check-level ones are spread over all lines and charges. Each charge is
 * mapped to a product from branch settings, and each resulting item carries its remaining amount
 * plus the quantity and amount posted partial sales already took. The method returns either a
 * context with a null error, or a null context with a message.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Notifications;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.Primitives;
using ClosedXML.Excel;
using Dapper;
using Serilog;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private static async Task<(PartialSaleContext? Ctx, string Error)> LoadPartialSaleContextAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string checkId, long grandTotal, CancellationToken ct)
    {
        // This total is only passed through as SoldTotal; none of the checks below use it.
        var activeSoldTotal = await ActivePartialSaleTotalAsync(conn, tx, dialect, checkId, ct);

        var lines = (await conn.QueryAsync<CloseLineRow>(new CommandDefinition(@"SELECT l.id, l.product_id, l.quantity, l.unit_price, l.note, l.tax_mode, l.product_name, l.vat_rate_bp, p.is_online_placeholder,
       l.external_item_ref
  FROM restaurant_check_lines l JOIN products p ON p.id = l.product_id
 WHERE l.check_id=@CheckId AND NOT l.is_voided ORDER BY l.line_no",
            new { CheckId = checkId }, tx, cancellationToken: ct))).ToList();
        // An empty check ends here with an error before any modifier or adjustment query runs.
        if (lines.Count == 0) return (null, "Adisyonda ürün yok.");

        // Totals are keyed by line id; an id missing here reads as 0 in the pool loop below.
        var lineTotals = (await conn.QueryAsync<PartialLineTotalRow>(new CommandDefinition(
                "SELECT id, line_total FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided",
                new { CheckId = checkId }, tx, cancellationToken: ct)))
            .ToDictionary(r => r.id, r => r.line_total, StringComparer.Ordinal);
        // Modifier quantities are stored in thousandths and turned into whole counts that never
        // drop below 1, so 2500 becomes 2 and 500 becomes 1.
        var modifierRows = (await conn.QueryAsync<CloseLineModifierRow>(new CommandDefinition(
                "SELECT check_line_id, modifier_id, quantity FROM restaurant_check_line_modifiers WHERE check_line_id IN @Ids AND modifier_id IS NOT NULL",
                new { Ids = lines.Select(l => l.id).ToArray() }, tx, cancellationToken: ct)))
            .ToList();
        var modifiersByLine = modifierRows
            .GroupBy(r => r.check_line_id, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                IReadOnlyList<SelectedModifierLine> (g) => g
                    .Select(r => new SelectedModifierLine(r.modifier_id!, (int)Math.Max(1L, r.quantity / 1000L)))
                    .ToList(),
                StringComparer.Ordinal);

        var adjustmentRows = (await conn.QueryAsync<PartialAdjustmentRow>(new CommandDefinition(
                @"SELECT id, check_line_id, amount, adjustment_type, reason FROM restaurant_check_adjustments WHERE check_id=@CheckId AND cancelled_at IS NULL ORDER BY created_at, id",
                new { CheckId = checkId }, tx, cancellationToken: ct)))
            .ToList();
        var lineIds = lines.Select(l => l.id).ToHashSet(StringComparer.Ordinal);
        var allIkrams = adjustmentRows
            .Where(a => a.adjustment_type is "Discount" or "Complimentary")
            .ToList();
        // Line-level amounts count only for lines still in the non-voided set. Amounts on voided
        // lines are dropped here, and they are also excluded from the check-level total because
        // that total takes only rows with no line id.
        var lineIkrams = allIkrams
            .Where(a => a.check_line_id is not null && lineIds.Contains(a.check_line_id))
            .GroupBy(a => a.check_line_id!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.amount), StringComparer.Ordinal);
        var checkIkramTotal = allIkrams
            .Where(a => a.check_line_id is null)
            .Sum(a => a.amount);
        // Unlike lineIkrams, this keeps only Complimentary rows and does not filter out voided
        // lines. It is what the context exposes as LineIkrams.
        var lineComplimentaryTotals = allIkrams
            .Where(a => a.check_line_id is not null && a.adjustment_type == "Complimentary")
            .GroupBy(a => a.check_line_id!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.amount), StringComparer.Ordinal);
        // Reasons are trimmed, empty ones are dropped, duplicates are removed, and the rest are
        // joined with "; ".
        var ikramReasons = allIkrams
            .Where(a => a.check_line_id is not null && a.adjustment_type == "Complimentary")
            .GroupBy(a => a.check_line_id!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => string.Join("; ", g.Select(a => a.reason?.Trim()).Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.Ordinal)), StringComparer.Ordinal);

        var charges = adjustmentRows.Where(a => a.adjustment_type is "ServiceCharge" or "CoverCharge" or "DeliveryFee").ToList();
        var chargeProducts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (charges.Count > 0)
        {
            var cs = await conn.QuerySingleOrDefaultAsync<ChargeSettingsRow>(new CommandDefinition(
                @"SELECT service_charge_product_id AS ServiceProductId, cover_charge_product_id AS CoverProductId,
       default_delivery_fee_product_id AS DeliveryProductId,
       default_service_charge_percent_bp AS ServicePercentBp, default_cover_charge_amount AS CoverAmount
  FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                new { scope.BranchId }, tx, cancellationToken: ct));
            foreach (var c in charges)
            {
                // Only DeliveryFee reaches the default arm, because of the filter above. With no
                // settings row, cs is null, so every pid is null and the method fails.
                string? pid = c.adjustment_type switch
                {
                    "ServiceCharge" => cs?.ServiceProductId,
                    "CoverCharge" => cs?.CoverProductId,
                    _ => cs?.DeliveryProductId,
                };
                if (pid is null)
                    return (null, "Servis/kuver/teslimat ücreti ürünü tanımlı değil.");
                chargeProducts[c.id] = pid;
            }
        }

        // Quantities are in thousandths; each charge counts as one unit (1000).
        var pool = new List<(string Kind, string Id, long QuantityMilli, long Amount)>();
        foreach (var l in lines)
        {
            var lineTotal = lineTotals.GetValueOrDefault(l.id);
            // A line's own discount is capped at its total so its amount never goes negative. For
            // example, a total of 5000 with 7000 discounted yields 0.
            var ikram = Math.Min(lineTotal, lineIkrams.GetValueOrDefault(l.id));
            pool.Add(("Line", l.id, l.quantity, lineTotal - ikram));
        }
        foreach (var c in charges)
            pool.Add(("Charge", c.id, 1000L, c.amount));
        var poolAmount = pool.Sum(k => k.Amount);
        // The check-level discount is capped at the pool sum, then divided by MoneyMath.Allocate
        // with each entry's amount as its weight. shares[i] lines up with pool[i], and a zero
        // target yields all-zero shares.
        var shareTarget = Math.Min(checkIkramTotal, poolAmount);
        var shares = shareTarget > 0
            ? MoneyMath.Allocate(new MoneyMinor(shareTarget), pool.Select(k => k.Amount).ToList()).Select(s => s.Minor).ToArray()
            : new long[pool.Count];
        // The remaining amount must equal the caller's grand total. For example, a pool of 10000
        // with a 1000 check discount must match a grandTotal of 9000.
        if (poolAmount - shareTarget != grandTotal)
            return (null, "Bu adisyonun toplamı pay anında fişe bölünemiyor.");

        // Only sales with Posted status count as already sold.
        var soldRows = (await conn.QueryAsync<PartialSoldRow>(new CommandDefinition(
                @"SELECT pl.source_kind, pl.source_id, pl.quantity, pl.amount
  FROM restaurant_check_partial_sale_lines pl
  JOIN restaurant_check_partial_sales ps ON ps.sale_id = pl.sale_id
 WHERE ps.check_id=@CheckId AND ps.status='Posted'",
            new { CheckId = checkId }, tx, cancellationToken: ct)))
            .ToList();
        // Sums are taken per (kind, id); a source never sold falls back to the default (0, 0).
        var soldByKey = soldRows.GroupBy(s => (s.source_kind, s.source_id))
            .ToDictionary(g => g.Key, g => (Quantity: g.Sum(s => s.quantity), Amount: g.Sum(s => s.amount)));
        // Each item's amount is its pool amount minus its share of the check-level discount.
        var items = pool.Select((k, i) => new CheckPartialSaleSlicer.Item(
            k.Kind, k.Id, k.QuantityMilli, k.Amount - shares[i],
            soldByKey.GetValueOrDefault((k.Kind, k.Id)).Quantity,
            soldByKey.GetValueOrDefault((k.Kind, k.Id)).Amount)).ToList();
        return (new PartialSaleContext
        {
            Items = items,
            Lines = lines.ToDictionary(l => l.id, StringComparer.Ordinal),
            LineIkrams = lineComplimentaryTotals,
            LineIkramReasons = ikramReasons,
            ModifiersByLine = modifiersByLine,
            ChargeProducts = chargeProducts,
            SoldTotal = activeSoldTotal,
        }, null!);
    }
}
