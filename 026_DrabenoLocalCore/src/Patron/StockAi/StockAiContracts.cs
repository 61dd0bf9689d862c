namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// One choice offered to the operator: a display label, the value it stands
/// for and an optional hint.
/// </summary>
public sealed record StockAiOption(
    string Label,
    string Value,
    string? Hint = null);

/// <summary>
/// What a kiosk's StockAi agent renders before the operator approves.
/// </summary>
public sealed record StockAiPreviewCard(
    string PreviewToken,
    string ProductId,
    string ProductName,
    decimal InputQuantity,
    string InputUnit,
    decimal ConversionMultiplier,
    decimal BaseQuantity,
    string BaseUnit,
    decimal CurrentStock,
    decimal ResultingStock,
    string WarehouseName,
    DateTimeOffset ExpiresAt,
    string MovementKind = "STOCK_IN");
