/*
 * Holds the data for one printed preparation or courier ticket as an immutable record, with two
 * flags derived from the order type string.
 */
using System.Text.Json;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Amounts ending in Minor are whole minor currency units. Trailing parameters default to null or
/// false, so callers supply only what applies. Generated record equality compares the list members
/// by reference, not by content.
/// </summary>
public sealed record PreparationTicketData(
    string SaleId,
    string ReceiptNumber,
    string PrinterProfileId,
    string PrinterName,
    DateTimeOffset CreatedAt,
    string CashierName,
    string TerminalName,
    string OrderType,
    string TableName,
    string CustomerName,
    string SaleNote,
    IReadOnlyList<PreparationTicketItem> Items,
    bool IsReprint,
    string? DeliveryAddress = null,
    string? DeliveryPhone = null,
    long? DeliveryAmountMinor = null,
    string? CollectionMethodLabel = null,
    bool IsInfoOnly = false,
    long? GrandTotalMinor = null,
    int? QueueNo = null,
    string? Locale = null,
    string? ParkedCode = null,
    ReceiptProCari? ProCari = null,
    string? Banner = null,
    IReadOnlyList<PreparationTicketInfoItem>? InfoItems = null,
    string? PlatformCode = null,
    string? PlatformOrderCode = null,
    string? PlatformPickupCode = null,
    string? PlatformScheduledLabel = null,
    string? PlatformPayment = null,
    string? CourierNote = null,
    string? RoundNote = null,
    IReadOnlyList<TicketFiscalShare>? FiscalShares = null,
    long? RemainingMinor = null,
    string? ReturnBarcode = null,
    IReadOnlyList<TicketAdjustment>? Adjustments = null,
    long? OtherPaidMinor = null)
{
    /// <summary>
    /// Ordinal comparison is case-sensitive, so "takeaway" gives false. This matches the exact
    /// pattern in IsCourier, so every pickup order is also a courier order.
    /// </summary>
    public bool IsPickupOrder => string.Equals(OrderType, "Takeaway", StringComparison.Ordinal);

    /// <summary>
    /// Courier (package) ticket: a delivery or a pickup order.
    /// </summary>
    public bool IsCourier => OrderType is "Delivery" or "Takeaway";
}
