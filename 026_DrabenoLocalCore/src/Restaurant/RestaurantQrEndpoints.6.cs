using System.Security.Claims;
using System.Security.Cryptography;
using Dapper;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantQrEndpoints
{
    private sealed partial record BulkTableRow(string id, string name, string? hall_name);

    /// <summary>
    /// Dapper fills these records through the constructor, so parameter names must match the
    /// query's column names.
    /// </summary>
    private sealed record PublicCheckRow(
        string id,
        string check_no,
        string lifecycle_status,
        string settlement_status,
        string check_type,
        string order_source,
        string table_id,
        long grand_total,
        long paid_total,
        long remaining_amount,
        string check_requested_at,
        string opened_at,
        string? closed_at);

    /// <summary>
    /// is_voided is an integer flag, held as long.
    /// </summary>
    private sealed record PublicLineRow(
        string id,
        long line_no,
        string product_id,
        string product_name,
        long quantity,
        string unit,
        long line_total,
        string? note,
        string line_source,
        string kitchen_status,
        long is_voided,
        string added_at,
        string? voided_reason);

    private sealed record TableCallRow(string id, string service_call_at);

    private sealed partial record PublicMenuInfoRow(
        string branch_name,
        string table_name,
        string? table_hall_name,
        string? venue_hall_name,
        string? menu_name)
    {
        /// <summary>
        /// The table's own hall name wins, falling back to the venue's; null only when both are
        /// null.
        /// </summary>
        public string? hall_name => table_hall_name ?? venue_hall_name;
    }
}
