namespace Drabeno.LocalCore.Pos;

internal sealed class PosQuickProductPinRow
{
    public string ProductId { get; set; } = string.Empty;

    public string State { get; set; } = string.Empty;

    public long SortOrder { get; set; }

    /// <summary>
    /// Ürün pasif, silinmiş ya da başka kiracıya aitse null.
    /// </summary>
    public string? Name { get; set; }
}
