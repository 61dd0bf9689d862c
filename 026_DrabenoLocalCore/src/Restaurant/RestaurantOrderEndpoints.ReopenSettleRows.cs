/*
 * Declares private nested records that carry intermediate results and row data for the order
 * endpoints' reopen, settle and transfer steps; here they hold data only.
 */
using Dapper;
using System.Security.Claims;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private sealed partial record ReopenEvaluation(
        ReopenCandidateRow? Check,
        string BlockedCode,
        string BlockedReason,
        IReadOnlyList<string> Methods,
        bool TableOccupied,
        string ContinueBlockedReason);
    /// <summary>
    /// Every field is nullable, so a money step can return an error result, identifiers or a
    /// warning in any mix.
    /// </summary>
    private sealed record MoneyStepResult(
        IResult? Error,
        string? ReturnId,
        string? CancelDocumentNo,
        string? Warning);
    private sealed record TableResolution(string TableId, IResult? Error);
    /// <summary>
    /// Properties use column-style snake_case names, which Dapper matches by name when mapping
    /// query rows.
    /// </summary>
    private sealed record SettleSourceRow(
        string check_type,
        string lifecycle_status,
        string collection_method,
        long remaining_amount,
        long settled_at_order,
        long? declared_tendered_amount,
        string order_source,
        string sale_id);
    private sealed record OnlineSettleRow(string delivery_owner, string payment_status);
    /// <summary>
    /// row_version travels with the row.
    /// </summary>
    private sealed record TransferCheckRow(
        string check_type,
        string lifecycle_status,
        string table_id,
        long row_version);

}
