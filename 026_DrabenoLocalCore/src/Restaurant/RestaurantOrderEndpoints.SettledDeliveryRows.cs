/*
 * Declares private record shapes for the partial RestaurantOrderEndpoints class. The snake_case
 * positional parameters match column names, so Dapper can map query rows onto them by name.
 * Nullable members are those a row may lack.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Devices;
using Drabeno.LocalCore.Platform;
using Drabeno.LocalCore.Receipts;
using Drabeno.LocalCore.Sales;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// One settled check per row. sale_id, sale_status and the customer and delivery snapshots are
    /// nullable, so a check with no linked sale or customer still maps. sale_total and
    /// returned_total are non-nullable longs, so every row must supply a value.
    /// </summary>
    private sealed record SettledCheckRow(
        string id,
        string check_no,
        string check_type,
        string lifecycle_status,
        string fulfillment_status,
        long settled_at_order,
        string collection_method,
        string? sale_id,
        string? sale_status,
        long sale_total,
        long returned_total,
        // Parekende-cari ve teslimat gövdesi.
        string? cari_id,
        string? customer_phone_snapshot,
        string? customer_name_snapshot,
        string? delivery_address_snapshot,
        string? delivery_region_snapshot,
        string? delivery_courier_name);

    /// <summary>
    /// Delivery zone whose fee is held as a whole-number long.
    /// </summary>
    private sealed record DeliveryZoneRow(string id, string name, long fee);

    /// <summary>Mevcut satır fiyat/mali alanları.</summary>
    private sealed record LinePriceRow(
        string id,
        long is_voided,
        long quantity,
        long unit_price,
        long vat_rate_bp,
        string tax_mode,
        long row_version);

    /// <summary>Bağlı fiş toplamı + tahsil toplamı.</summary>
    private sealed record CheckPaidRow(long grand_total, long paid_total);

    /// <summary>
    /// Unlike the row records, this uses PascalCase members and pairs a void reason with the id of
    /// the user who authorized it.
    /// </summary>
    private sealed record SiblingVoid(string Reason, string AuthorizedByUserId);
}
