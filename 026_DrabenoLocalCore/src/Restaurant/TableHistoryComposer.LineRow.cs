namespace Drabeno.LocalCore.Restaurant;

public static partial class TableHistoryComposer
{
    private sealed partial record LineRow(
        string id,
        string check_id,
        string? source_check_id,
        string? source_table_id,
        long line_no,
        string product_name,
        long quantity,
        string unit,
        long unit_price,
        long line_total,
        long is_voided,
        string? voided_reason,
        string? voided_at,
        string? voided_by_user_id,
        string? authorized_by_user_id,
        string? sent_to_kitchen_at,
        string added_at,
        string added_by_user_id,
        long price_overridden,
        long? price_override_original_unit_price,
        string? price_overridden_by_user_id,
        string? price_override_approved_by_user_id,
        string? price_overridden_at);
}
