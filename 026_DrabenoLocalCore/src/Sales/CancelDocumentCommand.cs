using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// A single line in a totally-cancel command — caller-supplied identity,
/// quantity, and pricing.
/// </summary>
public sealed record CancelDocumentLine(
    string ProductId,
    QuantityScaled Quantity,
    MoneyMinor? UnitPriceOverride,
    MoneyMinor DiscountAmount,
    string SourceBarcode,
    string VariantId = "");

/// <summary>
/// Inputs to <see cref="ISaleService.CancelDocumentAsync"/>.
/// </summary>
public sealed record CancelDocumentCommand(
    string IdempotencyKey,
    string TenantId,
    string BranchId,
    string TerminalId,
    string UserId,
    string ShiftId,
    MoneyMinor TotalDiscount,
    IReadOnlyList<CancelDocumentLine> Lines,
    string? Reason = null);
