/*
 * Immutable records for a refund policy, a single flag with a shared default, and a ledger entry
 * recording order, spend and discount changes for a cari.
 */
namespace Drabeno.LocalCore.ProCari;

public sealed record ProCariRefundPolicy(bool PartialRefundKeepsOrder)
{
    public static readonly ProCariRefundPolicy Default = new(PartialRefundKeepsOrder: true);
}

/// <summary>
/// As a record it compares all fields for equality, Id and OccurredAt included; the deltas are
/// signed longs, so they may be negative.
/// </summary>
public sealed record ProCariLedgerEntry(
    string Id,
    string TenantId,
    string BranchId,
    string? TerminalId,
    string? UserId,
    string CariId,
    string? MembershipId,
    string EventType,
    string SourceId,
    string? SaleId,
    long OrderDelta,
    long SpendDelta,
    long DiscountDelta,
    DateTimeOffset OccurredAt,
    string? Reason);
