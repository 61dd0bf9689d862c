/*
 * Holds loyalty point redemption data: a mutable record row, a narrower read-only view, and an
 * exception that pairs an HTTP status and an error code with its message.
 */
using System;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>Offline-led puan bozma kaydi</summary>
public sealed class LoyaltyRedemptionRow
{
    public string Id { get; set; } = "";
    public string TenantId { get; set; } = "";
    public string SaleId { get; set; } = "";
    public string MemberId { get; set; } = "";
    public string? CheckId { get; set; }
    public string CustomerId { get; set; } = "";
    /// <summary>
    /// Points is text defaulting to "0", while money amounts are whole kurus in long integers.
    /// </summary>
    public string Points { get; set; } = "0";
    public long DiscountKurus { get; set; }
    public long OrderTotalKurus { get; set; }
    public string ReservationId { get; set; } = "";
    public string Status { get; set; } = "";
    public long Attempts { get; set; }
}

/// <summary>
/// Leaves out the row's tenant, member, reservation, status and attempts fields.
/// </summary>
public sealed record LoyaltyRedemptionView(
    string RedemptionId,
    string SaleId,
    string? CheckId,
    string CustomerId,
    string Points,
    long DiscountKurus);

/// <summary>
/// HTTP hata kodu tasiyan domain hatasi.
/// </summary>
public sealed class LoyaltyRedeemException : Exception
{
    /// <summary>
    /// The message goes to the base Exception.
    /// </summary>
    public LoyaltyRedeemException(int httpStatus, string code, string message) : base(message)
    {
        HttpStatus = httpStatus;
        Code = code;
    }
    public int HttpStatus { get; }
    public string Code { get; }
}
