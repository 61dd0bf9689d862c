/*
 * Records describe a sale request: its channel, whether to apply the discount, an optional manual
 * override, and an optional precomputed rule, calculation and applied amount.
 */
namespace Drabeno.LocalCore.ProCari;

public sealed record ProCariSaleRequest(
    string Channel,
    bool Apply,
    long? ExpectedDiscountAmount = null,
    ProCariSaleOverride? Override = null,
    ProCariPrecomputed? Precomputed = null);

public sealed record ProCariSaleOverride(
    string Kind,
    long? Amount,
    string? Reason,
    string UserId);

public sealed record ProCariPrecomputed(
    ProCariRule Rule,
    ProCariCalculation Calculation,
    string MembershipId,
    long AppliedAmount,
    string OverrideKind = "NONE",
    string? OverrideByUserId = null,
    string? OverrideReason = null);
