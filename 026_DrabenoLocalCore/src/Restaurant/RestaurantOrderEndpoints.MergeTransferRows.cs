/*
 * Declares private, immutable positional records that hold row data for the check merge, unmerge
 * and line transfer code of the restaurant order endpoints. Parameter names are snake_case and
 * money fields are whole longs.
 */
namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Holds a check's lifecycle, table, merge target, row version, customer snapshot and totals;
    /// table and merge target may be null.
    /// </summary>
    private sealed record MergeCheckRow(
        string id,
        string lifecycle_status,
        string? table_id,
        long guest_count,
        string? merged_into_check_id,
        long row_version,
        string? waiter_user_id,
        string? cari_id,
        string? customer_id,
        string? customer_name_snapshot,
        string? customer_phone_snapshot,
        long grand_total,
        long paid_total,
        long remaining_amount);

    /// <summary>
    /// Keeps moved line, payment and adjustment ids as JSON text, plus the destination's
    /// line-number maximum and payment count before the merge.
    /// </summary>
    private sealed record MergeLogRow(
        string id,
        string source_check_id,
        string destination_check_id,
        string source_table_id,
        string destination_table_id,
        string moved_line_ids_json,
        string moved_payment_ids_json,
        string moved_adjustment_ids_json,
        long destination_max_line_no_before,
        long destination_payment_count_before);

    /// <summary>
    /// Holds only the id and lifecycle status of a check.
    /// </summary>
    private sealed record UnmergeCheckRow(string id, string lifecycle_status);

    /// <summary>
    /// Holds one order line's pricing, tax, kitchen-send and happy-hour fields; course, list price
    /// and happy-hour values may be null.
    /// </summary>
    private sealed record TransferLineRow(
        string id,
        string check_id,
        long quantity,
        string product_id,
        string product_name,
        string? unit,
        long unit_price,
        long vat_rate_bp,
        string tax_mode,
        string? note,
        string kitchen_status,
        long sent_revision,
        string? sent_to_kitchen_at,
        long? course_no,
        string? added_by_user_id,
        long? list_unit_price,
        string? happy_hour_rule_id,
        long? happy_hour_bp);
}
