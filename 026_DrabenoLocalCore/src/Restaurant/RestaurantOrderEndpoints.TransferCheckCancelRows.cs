/*
 * Opens a replacement table check when lines are transferred off an existing check, and holds the
 * lookup sets, response and date helpers, and small row records that the cancel, reopen, charge
 * and discount paths share. OpenTableCheckForTransferAsync runs every step on the caller's
 * connection and transaction: it resolves the branch business date, reads the source check's
 * waiter, allocates a check number, inserts the check, writes a change-log entry and attaches the
 * check to the table session. ComputeLineAmounts derives a line's net, VAT and gross minor amounts
 * under inclusive or exclusive tax.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Security;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private sealed record CancelStockSettings(string Mode, int WasteAfterMinutes);

    /// <summary>
    /// Nothing is committed here; the caller's transaction decides whether the check, log entry and
    /// session attachment persist together. If the source check row is absent, waiterId is null and
    /// the new check opens without a waiter.
    /// </summary>
    private static async Task<string> OpenTableCheckForTransferAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string sourceCheckId, string tableId, string clientRequestId, DateTimeOffset now, CancellationToken ct)
    {
        string businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
        string? waiterId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT waiter_user_id FROM restaurant_checks WHERE id=@Id",
            new { Id = sourceCheckId }, tx, cancellationToken: ct));
        // The id is generated from the same timestamp written as opened_at.
        string checkId = Ulid.NewUlid(now).ToString();
        string checkNo = await NextCheckNoAsync(conn, tx, dialect, scope, businessDate, ct);
        // The request id gets a "transfer-lines:" prefix, so the stored value differs from the
        // caller's raw id.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO restaurant_checks
             (id, tenant_id, branch_id, terminal_id, check_no, business_date, check_type,
              table_id, opened_by_user_id, waiter_user_id, guest_count, opened_at, client_request_id, row_version)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @CheckNo, @BusinessDate, 'Table',
              @TableId, @UserId, @WaiterId, 1, @Now, @ClientRequestId, 1)
            """,
            new
            {
                Id = checkId, scope.TenantId, scope.BranchId, scope.TerminalId, CheckNo = checkNo,
                BusinessDate = businessDate, TableId = tableId, scope.UserId, WaiterId = waiterId,
                Now = now, ClientRequestId = "transfer-lines:" + clientRequestId,
            }, tx, cancellationToken: ct));
        await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheck", checkId, "CheckOpened", now, ct);
        // The guest count of 1 passed to the session matches the guest_count inserted above.
        await RestaurantTableSessions.OpenOrAttachSessionAsync(
            conn, tx, scope, tableId, checkId, 1,
            waiterId, now, ct);
        return checkId;
    }

    /// <summary>
    /// These sets compare ordinally, so a differently cased value is not a member.
    /// </summary>
    private static readonly HashSet<string> AdjustmentTypes = new(["Discount", "Complimentary"], StringComparer.Ordinal);
    private static readonly HashSet<string> ChargeTypes = new(["ServiceCharge", "CoverCharge", "DeliveryFee"], StringComparer.Ordinal);
    /// <summary>
    /// Each array lists a check type's fulfillment statuses in order, and the three types end in
    /// "Completed".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> FulfillmentSequences = new Dictionary<string, string[]>
    {
        ["Table"] = ["New", "Preparing", "Ready", "Served", "Completed"],
        ["Takeaway"] = ["New", "Preparing", "ReadyForPickup", "Completed"],
        ["Delivery"] = ["New", "Preparing", "Ready", "OutForDelivery", "Delivered", "Completed"],
    };
    private static readonly HashSet<string> CheckTypes = new(["Table", "Delivery", "Takeaway"], StringComparer.Ordinal);
    private static readonly JsonSerializerOptions TicketJsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly HashSet<string> ReopenReasonCodes = new(["WRONG_TABLE", "CLOSED_EARLY", "WRONG_PAYMENT", "OTHER"], StringComparer.Ordinal);
    /// <summary>
    /// The output is always rendered in UTC with a literal "+00:00" suffix, whatever the input
    /// offset, and it drops fractional seconds.
    /// </summary>
    internal static string FormatDateTime(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "+00:00";

    /// <summary>
    /// The 409 body carries both a readable message and a machine reason code.
    /// </summary>
    internal static IResult Conflict(string message, string code) => Results.Conflict(new { error = message, reasonCode = code });

    /// <summary>
    /// The evaluation has no items, but it keeps the table-occupied and continue-blocked flags
    /// already gathered in state.
    /// </summary>
    private static ReopenEvaluation ConflictEvaluation(
        string code,
        string reason,
        ref EvalState state) =>
        new ReopenEvaluation(state.CheckId, code, reason, Array.Empty<string>(), state.tableOccupied, state.continueBlocked);

    private sealed record ChargeSettingsRow(
        string? ServiceProductId,
        string? CoverProductId,
        string? DeliveryProductId,
        long ServicePercentBp,
        long CoverAmount);

    /// <summary>
    /// The members keep snake_case names so they line up with the queried column names.
    /// </summary>
    private sealed record DiscountSettingsRow(long require_manager, long? threshold);

    /// <summary>Computes (NetMinor, VatMinor, GrossMinor) for a sale line.</summary>
    private static (long Net, long Vat, long Gross) ComputeLineAmounts(long qtyScaled, in LineInsertRow line)
    {
        // Gross is unit price times scaled quantity, rounded half away from zero; under inclusive
        // tax that product already contains the VAT.
        var qty = new QuantityScaled(qtyScaled);
        var unitPrice = new MoneyMinor(line.unit_price);
        var rate = new VatRateBp((int)line.vat_rate_bp);
        var gross = MoneyMath.MultiplyByQuantity(unitPrice, qty, RoundingMode.HalfAwayFromZero);
        // Only the exact string "inclusive" selects this branch; any other tax_mode is treated as
        // exclusive.
        if (line.tax_mode == "inclusive")
        {
            // The extracted amount is returned as the VAT part, and net is the gross minus it.
            MoneyMinor exVat = MoneyMath.ExtractVatFromGross(gross, rate, RoundingMode.HalfAwayFromZero);
            return ((gross - exVat).Minor, exVat.Minor, gross.Minor);
        }
        // Under exclusive tax the price product is the net amount, and VAT is added on top to form
        // gross.
        MoneyMinor vat = MoneyMath.MultiplyByRate(gross, rate, RoundingMode.HalfAwayFromZero);
        return (gross.Minor, vat.Minor, (gross + vat).Minor);
    }

    /// <summary>
    /// A null waste-after value is possible, so readers must supply their own default.
    /// </summary>
    private sealed record CancelStockSettingsRow(
        string recipe_cancel_prepared_mode,
        long? recipe_cancel_waste_after_minutes);

    private sealed record CancelCandidate(
        string Id,
        string ProductId,
        string Unit,
        long QuantityScaled);

    private sealed record FirstSentRow(string LineId, string FirstSentAt);

    private sealed partial record CancelTicketLine(
        string LineId,
        long SentRevision,
        long Quantity,
        string ProductName,
        string Unit);
}
