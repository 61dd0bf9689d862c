/*
 * Carries one delivery zone's id, name, fee, minimum order, active flag and sort order.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record UpsertDeliveryZoneRequest(
    string Id,
    string Name,
    long Fee,
    long? MinOrderAmount,
    bool IsActive,
    int SortOrder);
