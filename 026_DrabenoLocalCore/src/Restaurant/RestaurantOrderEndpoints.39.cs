namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Dapper binds this record through its constructor, so the selected columns must match these
    /// parameter names and order.
    /// </summary>
    private sealed record TransferLineRow(
        string id,
        string check_id,
        long quantity,
        string? product_id,
        string product_name,
        string unit,
        long unit_price,
        long vat_rate_bp,
        string tax_mode,
        string note,
        string kitchen_status,
        long sent_revision,
        string? sent_to_kitchen_at,
        long? course_no,
        string? added_by_user_id,
        long? list_unit_price,
        string? happy_hour_rule_id,
        long? happy_hour_bp);
    private sealed record AdjustmentSplitRow(
        string id,
        string adjustment_type,
        long amount,
        long? percent_bp,
        long? vat_rate_bp,
        string tax_mode,
        string reason,
        string requested_by_user_id,
        string authorized_by_user_id,
        string created_at);
    /// <summary>
    /// Dapper matches names case-insensitively, so Id and Quantity still bind to lowercase columns.
    /// </summary>
    private sealed record MergeLineRow(string Id, long Quantity);
}
