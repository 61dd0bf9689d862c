/*
 * Declares private record types that carry query rows and resolved values between the order
 * endpoint's methods; one of them gains a deconstructor so its rows can be unpacked into three
 * variables.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using Dapper;
using Microsoft.AspNetCore.Authorization;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private sealed partial record CloseLineModifierRow
    {
        /// <summary>
        /// Enables positional unpacking such as var (lineId, modifierId, qty) = row, copying the
        /// three members in that order; because the out parameters share the member names, this. is
        /// needed to read the members.
        /// </summary>
        public void Deconstruct(out string check_line_id, out string modifier_id, out long quantity)
        {
            check_line_id = this.check_line_id;
            modifier_id = this.modifier_id;
            quantity = this.quantity;
        }
    }

    private sealed record CloseAdjustmentRow(string check_line_id, long amount, string adjustment_type, string reason);
    private sealed record CloseChargeRow(string adjustment_type, long amount);
    private sealed record OnlineCheckLinkRow(string ProviderCode, string ProviderOrderId);
    /// <summary>
    /// The nullable strings are columns that a payment row may leave empty, while all amounts are
    /// long values.
    /// </summary>
    private sealed record ClosePaymentRow(
        string method,
        long tendered_amount,
        long change_amount,
        string? reference,
        string? customer_id,
        long externally_collected,
        string? odenmez_kisi_id,
        string? credit_limit_approved_by_user_id,
        string? payment_method_kod
    );
    /// <summary>
    /// Pairs a stored request hash with its saved JSON response text.
    /// </summary>
    private sealed record CachedOperationRow(string request_hash, string response_json);
    private sealed record ResolvedModifier(string OptionId, string Name, long PriceDelta);
    private sealed record LineModifierNameRow(string check_line_id, string modifier_name_snapshot);
}
