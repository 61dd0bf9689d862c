/*
 * Request and response records for the redeem flow, where money amounts are long integers named in
 * Kurus. Cancel needs only the sale and check ids, and SpendablePoints is a string while the point
 * limits are long.
 */
namespace Drabeno.LocalCore.Loyalty;

public sealed record LoyaltyRedeemPrepareRequest(
    string Token,
    string SaleId,
    string CheckId,
    long OrderTotalKurus);

public sealed record LoyaltyRedeemReserveRequest(
    string Token,
    string SaleId,
    string CheckId,
    string CustomerId,
    long Points,
    long OrderTotalKurus);

public sealed record LoyaltyRedeemCancelRequest(string SaleId, string CheckId);

public sealed record LoyaltyRedeemPreparation(
    string MemberId,
    string FullName,
    string MembershipNumber,
    string SpendablePoints,
    string CustomerId,
    bool Linked,
    long PointValueKurus,
    long MaxPoints,
    long MaxDiscountKurus);
