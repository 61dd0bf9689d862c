/*
 * Declares the immutable records the table-history composer returns: a Composition holds composed
 * checks plus a table lookup, and each ComposedCheck bundles a summary, history events and final
 * lines, beside a private row record with snake_case fields.
 */
namespace Drabeno.LocalCore.Restaurant;

public static partial class TableHistoryComposer
{
    /// <summary>
    /// Money fields are long integers, and VoidReason is nullable, so a voided line can carry no
    /// reason.
    /// </summary>
    public sealed record FinalLine(
        string Name,
        long Quantity,
        string Unit,
        long UnitPrice,
        long LineTotal,
        bool Voided,
        string? VoidReason);

    /// <summary>
    /// Groups one check's summary, events and lines behind read-only list interfaces.
    /// </summary>
    public sealed record ComposedCheck(
        CheckSummary Summary,
        IReadOnlyList<HistoryEvent> Events,
        IReadOnlyList<FinalLine> Lines);

    /// <summary>
    /// Hall name and hall sort order sit beside the table's own fields, so one record can label and
    /// order a table.
    /// </summary>
    public sealed record TableInfo(
        string Id,
        string Name,
        string HallId,
        string HallName,
        long SortOrder,
        long HallSortOrder,
        bool Active);

    /// <summary>
    /// Tables is keyed by string, so table details are found by lookup rather than by scanning.
    /// </summary>
    public sealed record Composition(
        IReadOnlyList<ComposedCheck> Checks,
        IReadOnlyDictionary<string, TableInfo> Tables);

    private sealed partial record CheckRow(
        string id,
        string check_no,
        string check_type,
        string? table_id,
        string lifecycle_status,
        string settlement_status,
        long guest_count,
        string? waiter_user_id,
        string? opened_by_user_id,
        string? last_modified_by_user_id,
        string? opened_at,
        string? closed_at,
        string? cancelled_at,
        string? cancel_reason,
        long grand_total,
        long discount_total,
        long tip_amount,
        string? sale_id,
        string? merged_into_check_id,
        string? supplement_of_check_id,
        string? business_date,
        string? document_no,
        string? sale_status,
        string? fiscal_status,
        string? fiscal_receipt_no);
}
