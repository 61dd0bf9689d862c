namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Internal candidate row for query → freeze pipeline.
/// </summary>
internal sealed class CountCandidateRow
{
    /// <summary>
    /// Same product columns as StockCountLineRow, but without line id, name or counted quantities.
    /// </summary>
    public string ProductId      { get; set; } = string.Empty;
    public string VariantId      { get; set; } = string.Empty;
    public string Unit           { get; set; } = string.Empty;
    public long   UnitCost       { get; set; }
    public long   ExpectedQuantity { get; set; }
}
