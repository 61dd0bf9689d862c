/*
 * Declares two private immutable records inside the restaurant order endpoints class, each
 * carrying one row of values.
 */
namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// percent_bp and vat_rate_bp may be null while amount may not; created_at is held as a string.
    /// </summary>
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
    /// Pairs a line id with its quantity.
    /// </summary>
    private sealed record MergeLineRow(string Id, long Quantity);
}
