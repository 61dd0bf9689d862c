/*
 * Carries one stock count line: a copy of the product's name, unit and cost, the expected
 * quantity, up to two counted quantities and the resulting variance.
 */
namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Full stock_count_line row with product snapshot.
/// </summary>
internal sealed class StockCountLineRow
{
    public string  Id                    { get; set; } = string.Empty;
    public long    LineNo                { get; set; }
    public string  ProductId             { get; set; } = string.Empty;
    public string  VariantId             { get; set; } = string.Empty;
    public string  ProductName           { get; set; } = string.Empty;
    public string  Unit                  { get; set; } = string.Empty;
    public long    ExpectedQuantity      { get; set; }
    /// <summary>
    /// The counted, variance and cost fields are nullable, so a line that has not been counted yet
    /// has no values in them.
    /// </summary>
    public long?   CountedQuantity       { get; set; }
    public long?   SecondCountedQuantity { get; set; }
    public long?   VarianceQuantity      { get; set; }
    public long?   VarianceCost          { get; set; }
    public long    UnitCost              { get; set; }

    /// <summary>
    /// A second count, when present, wins over the first. Counted 8 with a second count of 10 gives
    /// 10. Counted 8 alone gives 8. Neither gives null.
    /// </summary>
    public long? EffectiveCounted =>
        SecondCountedQuantity ?? CountedQuantity;
}
