using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Wire;

/// <summary>
/// Pinned record for a line-level entry of a sale ticket envelope.
/// Field names are fixed by the <see cref="JsonPropertyNameAttribute"/>
/// on each member.
/// </summary>
public sealed record SaleLineV2Wire(
    [property: JsonPropertyName("ProductId")] string ProductId,
    [property: JsonPropertyName("quantity")] long Quantity,
    [property: JsonPropertyName("unitPrice")] long UnitPrice,
    [property: JsonPropertyName("lineTotal")] long LineTotal,
    [property: JsonPropertyName("lineNo")] int LineNo,
    [property: JsonPropertyName("saleLineId")] string SaleLineId,
    [property: JsonPropertyName("productName")] string ProductName,
    [property: JsonPropertyName("categoryName")] string CategoryName,
    [property: JsonPropertyName("variantId")] string VariantId,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("vatRateBp")] int VatRateBp,
    [property: JsonPropertyName("taxMode")] string TaxMode,
    [property: JsonPropertyName("discountAmount")] long DiscountAmount,
    [property: JsonPropertyName("lineNet")] long LineNet,
    [property: JsonPropertyName("vatAmount")] long VatAmount,
    [property: JsonPropertyName("sourceBarcode")] string SourceBarcode,
    [property: JsonPropertyName("unitCost")] long UnitCost,
    [property: JsonPropertyName("costSource")] string CostSource,
    [property: JsonPropertyName("recipeVersion")] int? RecipeVersion,
    [property: JsonPropertyName("modifiers")] IReadOnlyList<SaleLineModifierV2Wire> Modifiers,
    [property: JsonPropertyName("categoryId")] string? CategoryId = null,
    // Cashier ikram
    [property: JsonPropertyName("ikramAmount")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? IkramAmount = null,
    // Per-line stock decrement components.
    [property: JsonPropertyName("stockComponents")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<StockComponentV2Wire>? StockComponents = null);
