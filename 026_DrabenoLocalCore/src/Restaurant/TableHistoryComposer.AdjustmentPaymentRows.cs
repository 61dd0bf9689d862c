/*
 * Declares the private record shapes that TableHistoryComposer uses for adjustment, payment and
 * table-event rows. Being nested and private, they are visible only inside the composer's own
 * partial class parts.
 */
namespace Drabeno.LocalCore.Restaurant;

public static partial class TableHistoryComposer
{
    /// <summary>
    /// Timestamps stay as strings rather than parsed dates. The amount is a whole long, while
    /// percent_bp may be null.
    /// </summary>
    private sealed record AdjustmentRow(
        string id, string check_id, string check_line_id,
        string adjustment_type, long amount, long? percent_bp, string reason,
        string requested_by_user_id, string? authorized_by_user_id,
        string created_at, string? cancelled_at, string? line_name);

    /// <summary>
    /// As positional records, two payment rows with equal fields compare as equal.
    /// </summary>
    private sealed record PaymentRow(
        string id, string check_id, string payment_kind, string method, long applied_amount,
        string status, string? payer_name, string? odenmez_kisi_adi,
        string? received_by_user_id, string? authorized_by_user_id,
        string received_at, string? cancelled_at, string? cancelled_by_user_id, string? cancellation_reason);

    private sealed partial record TableEventRow(
        string id, string event_type, string table_id, string? check_id,
        string? user_id, string? metadata_json, string created_at);
}
