using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Wire;

/// <summary>
/// Wire shape of a single refund line.
/// </summary>
public sealed record RefundLineV2Wire(
    [property: JsonPropertyName("originalSaleLineId")] string OriginalSaleLineId,
    [property: JsonPropertyName("productId")] string? ProductId,
    [property: JsonPropertyName("variantId")] string? VariantId,
    [property: JsonPropertyName("returnedQuantity")] long ReturnedQuantity,
    [property: JsonPropertyName("unitPrice")] long UnitPrice,
    [property: JsonPropertyName("totalAmount")] long TotalAmount,
    [property: JsonPropertyName("disposition")] string? Disposition,
    [property: JsonPropertyName("stockComponents"),
        JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    System.Collections.Generic.IReadOnlyList<StockComponentV2Wire>? StockComponents = null
);
