namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Running state of a reopen evaluation, passed by ref so a conflict keeps what was found so far.
    /// </summary>
    private struct EvalState
    {
        public ReopenCandidateRow? CheckId;
        public bool tableOccupied;
        public string? continueBlocked;
    }

    /// <summary>
    /// Price inputs of a line being inserted; snake_case names match the selected columns.
    /// </summary>
    private readonly record struct LineInsertRow(long unit_price, long vat_rate_bp, string? tax_mode);
}
