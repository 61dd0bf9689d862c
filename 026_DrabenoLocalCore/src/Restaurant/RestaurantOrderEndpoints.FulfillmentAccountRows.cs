/*
 * Row shapes that query results in this partial endpoint class are read into, plus the public
 * request body for printing an account ticket.
 */
using System.Net.NetworkInformation;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Devices;
using Drabeno.Sync.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{

    private sealed record LinePrinterRow(string LineId, string PrinterId);

    private sealed record InfoLineRow(string Id, string LineId, string PrinterId, long Quantity);

    /// <summary>
    /// Parameter names copy the result column names so Dapper can bind them to this constructor.
    /// </summary>
    private sealed record FulfillmentRow(string check_type, string fulfillment_status, string order_source);

    private sealed record BulkFulfillmentRow(string CheckType, string FulfillmentStatus, string LifecycleStatus, string OrderSource);

    private sealed record LoyaltyRedeemSettingsRow(long is_enabled, long kurus_per_point);

    /// <summary>
    /// PrinterId is nullable, so the body may leave it out.
    /// </summary>
    public sealed record PrintAccountTicketRequest(string? PrinterId);

    /// <summary>
    /// Money amounts are whole long values.
    /// </summary>
    private sealed record CheckAccountRow(
        string check_no,
        long grand_total,
        string? customer_name,
        string? table_name,
        string? note,
        long remaining_amount,
        string lifecycle_status);
}
