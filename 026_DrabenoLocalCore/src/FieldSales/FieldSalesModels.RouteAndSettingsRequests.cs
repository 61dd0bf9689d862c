/*
 * Immutable request records that carry field sales input for creating routes, recording visits,
 * updating settings, and sending id lists and price lists; they only hold values and check
 * nothing.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Route creation payload. <see cref="RouteDate"/> is passed as a string.
/// </summary>
public sealed record CreateRouteRequest(
    string SalespersonUserId,
    string RouteDate,
    string? Name,
    List<string> CustomerIds);

/// <summary>
/// Payload for recording a store visit.
/// </summary>
public sealed record RecordVisitRequest(
    string CustomerId,
    string Outcome,
    string? NoOrderReason,
    string? OrderId,
    string? DeviceId,
    string? Note);

/// <summary>
/// Policy and visibility options are free strings, and the day and percent limits are long values,
/// so this record does not check their ranges.
/// </summary>
public sealed record FieldSalesSettingsRequest(
    bool Enabled,
    string? DefaultWarehouseId,
    bool AllowOfflineOrders,
    long OfflineCacheDays,
    bool AllowDiscount,
    long MaxDiscountPercent,
    string CustomerVisibility,
    string CreditLimitPolicy,
    string StockPolicy,
    bool RequireStoreApproval);

/// <summary>
/// Ids may be null as well as empty.
/// </summary>
public sealed record FieldSalesIdListRequest(List<string>? Ids);

public sealed record FieldSalesPriceListRequest(string? Name, bool IsActive);

/// <summary>
/// Items may be null.
/// </summary>
public sealed record FieldSalesPriceListItemsRequest(List<FieldSalesPricingService.PriceListItemInput>? Items);
