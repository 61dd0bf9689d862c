/*
 * Declares private row shapes that Dapper fills from SQLite query results inside the partial
 * RestaurantOrderEndpoints class. The two classes expose settable properties and the records take
 * positional constructor parameters; in both cases Dapper matches the member names against result
 * column names. Being nested and private, they are usable only from the class's other partial
 * parts.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Security;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Restaurant
{
    public static partial class RestaurantOrderEndpoints
    {

        private sealed class AccountAdjustmentRow
        {
            /// <summary>
            /// Starts as an empty string rather than null when nothing assigns it.
            /// </summary>
            public string Type { get; set; } = string.Empty;
            public long Amount { get; set; }
        }

        private sealed class AccountFiscalShareRow
        {
            /// <summary>
            /// Lowercase names mirror the column names rather than C# casing; only amount is
            /// non-nullable, so the other three may be null.
            /// </summary>
            public long amount { get; set; }
            public string? created_at { get; set; }
            public string? method { get; set; }
            public string? fiscal_receipt_no { get; set; }
        }

        private sealed record AccountLineRow(
            string id,
            string product_id,
            string product_name,
            long quantity,
            string unit,
            string note,
            long unit_price,
            long line_total);

        private sealed record CariMatchRow(
            string id,
            string unvan,
            string adres);

        private sealed record TableRow(string id, string name);

        /// <summary>
        /// declared_tendered_amount is the only nullable member, so a check row with no declared
        /// amount still maps.
        /// </summary>
        private sealed record CheckRow(
            string id,
            string lifecycle_status,
            string settlement_status,
            string cari_id,
            string customer_id,
            string customer_name_snapshot,
            string customer_phone_snapshot,
            string delivery_address_snapshot,
            string note,
            long grand_total,
            long remaining_amount,
            string sale_id,
            string collection_method,
            long? declared_tendered_amount);

        private sealed partial record LineForVoidRow(
            string id,
            string check_id,
            string kitchen_status,
            long is_voided,
            long quantity,
            string product_name,
            string unit,
            string note,
            long sent_revision,
            long row_version,
            string product_id,
            string kitchen_name);
    }
}
