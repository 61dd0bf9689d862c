/*
 * Declares immutable records that carry ProCari results: a full calculation outcome with amounts
 * as long values and per-line allocations and breakdown steps, a progress snapshot between two
 * levels, and projected level entries keyed by order number. Being records, instances compare by
 * value and are changed only through copies.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// Result of a ProCari calculation.
/// </summary>
public sealed record ProCariCalculation(
    bool Eligible,
    string ReasonCode,
    string Reason,
    string? RuleId,
    string? RuleName,
    string? Model,
    string? DiscountType,
    long AppliedValue,
    long EffectiveRateBp,
    long DiscountAmount,
    long CalculatedAmount,
    long Subtotal,
    long OtherDiscount,
    long EligibleBase,
    long PayableBeforePro,
    long DiscountedTotal,
    long OrderNumber,
    string? StackingPolicy,
    bool BlocksOtherDiscounts,
    IReadOnlyList<ProCariLineAllocation> Allocations,
    IReadOnlyList<ProCariBreakdownStep> Breakdown)
{
    /// <summary>
    /// Builds an ineligible result in which every discount field is zero, rule fields are null and
    /// both lists are empty, so callers need not null-check them. Payable and discounted totals are
    /// equal, clamped at zero: subtotal 1000 with other discount 200 gives 800, while other
    /// discount 1500 gives 0.
    /// </summary>
    public static ProCariCalculation NotApplied(
        string code,
        string reason,
        long subtotal = 0,
        long otherDiscount = 0)
        => new(
            Eligible: false,
            ReasonCode: code,
            Reason: reason,
            RuleId: null,
            RuleName: null,
            Model: null,
            DiscountType: null,
            AppliedValue: 0,
            EffectiveRateBp: 0,
            DiscountAmount: 0,
            CalculatedAmount: 0,
            Subtotal: subtotal,
            OtherDiscount: otherDiscount,
            EligibleBase: 0,
            PayableBeforePro: Math.Max(0, subtotal - otherDiscount),
            DiscountedTotal: Math.Max(0, subtotal - otherDiscount),
            OrderNumber: 0,
            StackingPolicy: null,
            BlocksOtherDiscounts: false,
            Allocations: [],
            Breakdown: []);
}

/// <summary>
/// Progress toward the next ProCari level.
/// </summary>
public sealed record ProCariProgress(
    ProCariLevel Current,
    ProCariLevel Next,
    long? OrdersToNextLevel,
    long? SpendToNextLevel,
    bool AtMaximum);

/// <summary>
/// A single projection entry: an upcoming storage visit identified by its
/// order number and the level that applies to it.
/// </summary>
public sealed record ProCariScheduleEntry(
    long OrderNumber,
    ProCariLevel Level);
