/*
 * Carries the fields of a happy hour rule as a request; Id may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.Restaurant;

public sealed record UpsertHappyHourRuleRequest(
    string? Id,
    string Name,
    int DiscountPercentBp,
    int DaysMask,
    int StartMinute,
    int EndMinute,
    string ScopeType,
    string? ScopeId,
    bool IsActive,
    int SortOrder);
