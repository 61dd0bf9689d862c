/*
 * Checks order status changes against a fixed table of allowed next statuses, and throws a
 * validation exception with HTTP 409 when a move is not allowed. Also reports which statuses a rep
 * may cancel or edit.
 */
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.FieldSales;

public static class FieldSalesOrderStateMachine
{
    /// <summary>
    /// Terminal statuses map to empty arrays. FISCAL_PENDING may go back to READY.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Allowed = new Dictionary<string, string[]>
    {
        ["DRAFT"] = ["SUBMITTED", "CANCELLED"],
        ["SUBMITTED"] = [
            "ACCEPTED", "REJECTED",
            "ON_HOLD", "CANCELLED"
        ],
        ["ACCEPTED"] = [
            "PREPARING", "ON_HOLD", "CANCELLED"
        ],
        ["PREPARING"] = [
            "READY", "ON_HOLD", "CANCELLED"
        ],
        ["READY"] = ["FISCAL_PENDING", "CANCELLED"],
        ["FISCAL_PENDING"] = ["COMPLETED", "READY"],
        ["ON_HOLD"] = [
            "ACCEPTED", "PREPARING", "CANCELLED"
        ],
        ["COMPLETED"] = [],
        ["REJECTED"] = [],
        ["CANCELLED"] = [],
    };

    /// <summary>
    /// A status missing from the table fails the lookup, so it allows no transition.
    /// </summary>
    public static bool CanTransition(string from, string to) =>
        Allowed.TryGetValue(from, out var targets) && Array.IndexOf(targets, to) >= 0;

    public static void EnsureTransition(string from, string to)
    {
        // Staying in the same status passes even for terminal or unknown statuses, e.g. COMPLETED
        // → COMPLETED.
        if (from == to) return;
        if (!CanTransition(from, to))
            throw new FieldSalesValidationException(
                $"Geçersiz sipariş durumu geçişi: {from} → {to}.",
                "FIELD_SALES_INVALID_TRANSITION",
                StatusCodes.Status409Conflict);
    }

    public static bool IsRepCancellable(string status) =>
        status is "DRAFT" or "SUBMITTED";

    public static bool IsEditable(string status) => status == "DRAFT";
}
