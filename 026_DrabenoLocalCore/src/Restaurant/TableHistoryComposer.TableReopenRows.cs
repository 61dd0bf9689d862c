/*
 * Declares private, immutable row records nested in the partial TableHistoryComposer class, so
 * only its other parts can use them; amounts are long integers and timestamps are kept as strings.
 */
namespace Drabeno.LocalCore.Restaurant;

public static partial class TableHistoryComposer
{
    // ---------- Record types ----------

    private sealed record TableRow(
        string id,
        string name,
        string? hall_id,
        string? hall_name,
        long sort_order,
        long? hall_sort_order,
        long is_active,
        string? deleted_at);

    private sealed record UserRow(string id, string full_name);

    /// <summary>
    /// Only original_total, original_closed_at, original_document_no and refund_amount may be null;
    /// every other field is a required string.
    /// </summary>
    private sealed record ReopenRow(
        string id,
        string check_id,
        string method,
        string original_sale_id,
        long? original_total,
        string? original_closed_at,
        string return_id,
        string new_check_id,
        string reason_code,
        string reason,
        string from_table_id,
        string to_table_id,
        string user_id,
        string created_at,
        string? original_document_no,
        long? refund_amount);

    /// <summary>
    /// Unlike the amounts in ReopenRow, total_amount here is a non-nullable long, so a value is
    /// always present.
    /// </summary>
    private sealed record ReturnRow(
        string id,
        string original_sale_id,
        long total_amount,
        string reason,
        string performed_by,
        string created_at);
}
