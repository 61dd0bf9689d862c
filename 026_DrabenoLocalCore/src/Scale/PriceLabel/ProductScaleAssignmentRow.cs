namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>Ürünün terazi ataması, terazi adıyla birlikte.</summary>
public sealed class ProductScaleAssignmentRow
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ScaleId { get; set; } = string.Empty;
    public string ScaleName { get; set; } = string.Empty;
    public string Plu { get; set; } = string.Empty;
    public bool Enabled { get; set; }
}
