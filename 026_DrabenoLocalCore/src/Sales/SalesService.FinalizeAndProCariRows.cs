/*
 * Declares private records that hold a pending outbox event, ProCari sale and snapshot rows, and
 * the outcome of applying a ProCari rule to a CreateSaleCommand.
 */
using Drabeno.LocalCore.ProCari;

namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService : ISaleFinalizer
{
    private sealed partial record PaymentForFinalizeRow
    {
    }

    private sealed record PendingOutboxRow(string event_type, long schema_version, string payload_json);

    private sealed record ProCariSaleOutcome(
        CreateSaleCommand Command,
        ProCariContext? Context,
        ProCariRule? Rule,
        ProCariCalculation? Calculation,
        long AppliedAmount,
        string OverrideKind,
        string? OverrideByUserId,
        string? OverrideReason)
    {
        /// <summary>
        /// Builds the outcome for a sale with no ProCari discount, with no context, rule or
        /// calculation, an applied amount of 0 and override kind "NONE".
        /// </summary>
        public static ProCariSaleOutcome None(CreateSaleCommand cmd)
            => new(cmd, null, null, null, 0, "NONE", null, null);
    }

    private sealed record ProCariSaleRow(
        string tenant_id,
        string branch_id,
        string terminal_id,
        string user_id,
        string? customer_id,
        long grand_total);

    private sealed record ProCariSnapshotRow(string membership_id, long discount_amount);
}
