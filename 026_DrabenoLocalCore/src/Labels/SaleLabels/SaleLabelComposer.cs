namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>
/// Fiş etiketleri: builds the completed-sale label list.
/// Modes: PER_LINE (default — one label per sale line, its total) and
/// PER_UNIT (each whole-unit countable piece of a ≥2 line gets its own
/// label with the exact rounded share; kg lines and 1 x picks stay one
/// label). At most 30 labels are composed; the flag reports that the
/// list was cut off at the cap.
/// </summary>
public static class SaleLabelComposer
{
    public const int MaxLabelsPerSale = 30;
    /// <summary>
    /// Quantities are in thousandths, so 1000 is one whole unit and 3000 is three pieces.
    /// </summary>
    private const long ScaledOne = 1000L;

    public static (IReadOnlyList<SaleLabelItem> Items, bool LabelCountExceeded) Compose(
        IEnumerable<SaleLabelLine> lines,
        string mode = "PER_LINE")
    {
        var items = new List<SaleLabelItem>();
        foreach (var line in lines)
        {
            // Lines with zero or negative quantity give no label and never count toward the cap.
            if (line.Quantity <= 0) continue;
            // The cap is checked before adding, so the flag is true only when a further label
            // would have been dropped; exactly 30 labels returns false.
            if (items.Count == MaxLabelsPerSale)
                return (items, true);
            // A line with any paid amount stays a priced label even if it also carries ikram
            // value.
            var ikramOnly = line.LineTotal == 0 && line.IkramAmount > 0;
            var item = new SaleLabelItem(
                line.ProductName,
                line.VariantName,
                line.LineTotal,
                ikramOnly,
                line.Quantity,
                line.Unit,
                line.UnitPrice,
                UnitIndex: 0,
                UnitCount: 0,
                line.Options is { Count: > 0 } ? line.Options : null);
            // The mode check is ordinal and case-sensitive, so any other string, including
            // "per_unit", behaves as PER_LINE.
            if (mode != "PER_UNIT" || !IsCountable(line))
            {
                items.Add(item);
                continue;
            }
            // PER_UNIT: only whole-unit countable lines (integer
            // kullanıcı birimi, ADET/AD/KOLI/blank) of qty ≥ 2 are
            // exploded; kg and 1 x picks stay one label.
            // Each piece takes the exact rounded share (a remainder
            // distributed one minor unit over the first pieces), so the
            // labels always sum to LineTotal.
            var units = (int)Math.Min(int.MaxValue, line.Quantity / ScaledOne);
            // Example: LineTotal 1001 over 3 pieces gives base 333 and remainder 2, so the labels
            // read 334, 334, 333.
            var baseAmount = line.LineTotal / units;
            var remainder = line.LineTotal % units;
            for (var u = 0; u < units; u++)
            {
                if (items.Count == MaxLabelsPerSale)
                    return (items, true);
                items.Add(item with
                {
                    PriceMinor = baseAmount + (u < remainder ? 1 : 0),
                    Quantity = ScaledOne,
                    UnitIndex = u + 1,
                    UnitCount = units
                });
            }
        }
        return (items, false);
    }

    /// <summary>
    /// True for whole-unit countable lines: integer quantity ≥ 2 and a
    /// piece-type unit (ADET/AD/KOLI/blank — never KG).
    /// </summary>
    private static bool IsCountable(SaleLabelLine line)
    {
        // Rejects one piece (1000) and fractional amounts (1500), so units is always at least 2
        // below.
        if (line.Quantity <= ScaledOne || line.Quantity % ScaledOne != 0) return false;
        // Trimmed and upper-cased, so " adet " matches ADET.
        var unit = line.Unit?.Trim().ToUpperInvariant();
        return unit is null or "" or "ADET" or "AD" or "KOLI";
    }
}
