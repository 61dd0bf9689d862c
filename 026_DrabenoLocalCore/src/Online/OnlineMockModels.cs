/*
 * Immutable request records for creating an online settlement over a provider's period, and for
 * describing a test online order with its customer and items.
 */
namespace Drabeno.LocalCore.Online;

public sealed record CreateOnlineSettlementRequest(
    string ProviderCode,
    string PeriodStart,
    string PeriodEnd,
    string Source,
    IReadOnlyList<OnlineSettlementLineDto> Lines);

public sealed record TestOnlineOrderRequest(
    string OrderId,
    string PaymentStatus,
    string CustomerName,
    string CustomerPhone,
    string DeliveryAddress,
    IReadOnlyList<TestOnlineOrderItemRequest> Items);

/// <summary>
/// Quantity and unit price are both whole numbers held as long, so prices carry no fractional part.
/// </summary>
public sealed record TestOnlineOrderItemRequest(
    string ProductCode,
    string Name,
    long Quantity,
    long UnitPriceMinor);
