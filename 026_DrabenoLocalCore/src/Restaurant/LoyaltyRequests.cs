/*
 * Immutable request records for loyalty point redemption, courier assignment, moving check lines
 * between checks, and adding or cancelling restaurant adjustments.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record LoyaltyRedeemRequest(string ClientRequestId, int Points);
public sealed record AssignCourierRequest(string CourierUserId, string PromisedAt, string? CourierId = null);
public sealed record TransferLineItem(string LineId, long? Quantity = null);

/// <summary>
/// LineIds and Items are both optional and default to null, so a caller can list lines by id alone
/// or with a quantity.
/// </summary>
public sealed record TransferLinesRequest(
    string ClientRequestId,
    string TargetCheckId,
    IReadOnlyList<string>? LineIds = null,
    IReadOnlyList<TransferLineItem>? Items = null,
    long? ExpectedVersion = null,
    string? TargetTableId = null);
/// <summary>
/// CheckLineId, Amount and PercentBp are nullable but have no default, so callers must still pass
/// them by position, unlike ManagerApproval.
/// </summary>
public sealed record AddRestaurantAdjustmentRequest(
    string ClientRequestId,
    string AdjustmentType,
    string? CheckLineId,
    long? Amount,
    int? PercentBp,
    string Reason,
    Drabeno.LocalCore.Sales.ManagerApprovalRequest? ManagerApproval = null);
public sealed record CancelRestaurantAdjustmentRequest(string ClientRequestId);
