namespace Drabeno.LocalCore.Pos;

internal sealed class PosQuickProductSalesRow
{
    public string ProductId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Unit { get; set; } = string.Empty;

    public bool IsWeighted { get; set; }

    public long NetQuantity { get; set; }

    public long SaleCount { get; set; }

    public long NetAmount { get; set; }
}
