/*
 * Ranks the products for the POS quick-access list. Pinned rows come first, in their stored order.
 * Products that are not pinned then fill the remaining slots, highest sales score first, up to the
 * item limit. The constants give the defaults and the bounds for the lookback window and the list
 * size.
 */
namespace Drabeno.LocalCore.Pos;

internal static class PosQuickProductRules
{
    public const string Pinned = "PINNED";
    public const string Hidden = "HIDDEN";
    public const string SyntheticShortcutPrefix = "quick:";
    public const int DefaultLookbackDays = 30;
    public const int MinLookbackDays = 1;
    public const int MaxLookbackDays = 365;
    public const int DefaultItemLimit = 24;
    public const int MinItemLimit = 4;
    public const int MaxItemLimit = 96;

    /// <summary>
    /// Units listed here, ignoring case, are scored by quantity sold; every other unit is scored by
    /// how many sales it had.
    /// </summary>
    private static readonly HashSet<string> CountUnits = new(
        ["ADET", "KOLI"],
        StringComparer.OrdinalIgnoreCase);

    public static bool CountsByQuantity(string unit, bool isWeighted)
        => !isWeighted && CountUnits.Contains(unit.Trim());

    /// <summary>
    /// For example, an ADET row with NetQuantity 7 scores 7, a negative net quantity scores 0, and
    /// a weighted row with SaleCount 3 scores 3000.
    /// </summary>
    public static long Score(PosQuickProductSalesRow row)
        => CountsByQuantity(row.Unit, row.IsWeighted)
            ? Math.Max(0, row.NetQuantity)
            : row.SaleCount * 1000L;

    public static IReadOnlyList<(string ProductId, bool Pinned, long Score)> Rank(
        IReadOnlyList<PosQuickProductPinRow> pins,
        IReadOnlyList<PosQuickProductSalesRow> sales,
        int itemLimit)
    {
        // The sales list must hold at most one row per product id, because ToDictionary throws on
        // a duplicate key.
        var scores = sales.ToDictionary(s => s.ProductId, Score, StringComparer.Ordinal);
        // Every pin row is excluded from the sales fill, whatever its state, so HIDDEN products
        // never appear. Pinned products are excluded too, so they are not listed twice.
        var excluded = new HashSet<string>(pins.Select(p => p.ProductId), StringComparer.Ordinal);
        // Pinned rows are not capped by itemLimit. A pinned product with no sales row gets score
        // 0.
        var result = pins
            .Where(p => p.State == Pinned)
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.ProductId, StringComparer.Ordinal)
            .Select(p => (p.ProductId, true, scores.GetValueOrDefault(p.ProductId)))
            .ToList();
        // For example, 30 pinned rows with a limit of 24 give remaining = 0, so no sales rows are
        // added.
        var remaining = Math.Max(0, itemLimit - result.Count);
        result.AddRange(sales
            .Where(s => !excluded.Contains(s.ProductId))
            .Select(s => new { Row = s, Score = Score(s) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Row.NetAmount)
            .ThenBy(x => x.Row.Name, StringComparer.Ordinal)
            .ThenBy(x => x.Row.ProductId, StringComparer.Ordinal)
            .Take(remaining)
            .Select(x => (x.Row.ProductId, false, x.Score)));
        return result;
    }
}
