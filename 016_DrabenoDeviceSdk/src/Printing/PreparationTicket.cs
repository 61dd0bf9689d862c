using Drabeno.DeviceSdk.Printing;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>Hazırlama fişi satırı.</summary>
public sealed record PreparationTicketItem(
    string SaleLineId,
    string ProductId,
    string ProductName,
    string? VariantName,
    QuantityScaled Quantity,
    string UnitName,
    string? ItemNote,
    IReadOnlyList<string> Modifiers,
    long? UnitPriceMinor = null,
    long? LineTotalMinor = null);

/// <summary>Hazırlama fişi bilgi satırı: ürün, miktar, birim, istasyon ve iptal durumu.</summary>
public sealed record PreparationTicketInfoItem(
    string ProductName,
    QuantityScaled Quantity,
    string UnitName,
    string StationName,
    bool IsCancelled = false);
