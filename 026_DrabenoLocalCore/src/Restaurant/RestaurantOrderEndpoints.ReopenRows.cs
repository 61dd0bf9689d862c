/*
 * Declares four private positional records nested in RestaurantOrderEndpoints: a reopen candidate
 * check with sale and fiscal fields, a terminal shift window, a dispatch state pair, and a reopen
 * trace entry. Each parameter becomes an init-only property with the same snake_case name, so
 * renaming one changes the property every reader uses.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Restaurant
{
    public static partial class RestaurantOrderEndpoints
    {
        private sealed partial record ReopenCandidateRow(
            string id,
            string? check_no,
            string check_type,
            string? table_id,
            string? table_name,
            long guest_count,
            string lifecycle_status,
            string? sale_id,
            string order_source,
            string? cari_id,
            string? customer_phone_snapshot,
            string? customer_name_snapshot,
            string? delivery_address_snapshot,
            string? delivery_region_snapshot,
            string? delivery_courier_name,
            string? collection_method,
            long settled_at_order,
            string? business_date,
            string? closed_at,
            long grand_total,
            long online_link,
            string? sale_status,
            string? fiscal_status,
            string? sale_terminal_id,
            string? document_no,
            string? sale_completed_at,
            string? sale_created_at,
            long loyalty_discount,
            string? fiscal_receipt_no);

        /// <summary>
        /// Only closed_at is nullable, so this row can describe a shift that has opened but not yet
        /// closed.
        /// </summary>
        private sealed record ShiftWindowRow(
            string terminal_id,
            string status,
            string opened_at,
            string? closed_at);

        /// <summary>
        /// Both statuses are non-nullable strings, so each row always carries a delivery and a
        /// settlement value.
        /// </summary>
        private sealed record DispatchStateRow(
            string delivery_status,
            string settlement_status);

        /// <summary>
        /// Only id, check_id and method are required; every other link may be null.
        /// </summary>
        private sealed record ReopenTraceRow(
            string id,
            string check_id,
            string method,
            string? status,
            string? original_sale_id,
            string? return_id,
            string? fiscal_cancel_document_no,
            string? new_check_id,
            string? to_table_id);

    }
}
