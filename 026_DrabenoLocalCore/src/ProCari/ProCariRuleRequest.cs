/*
 * Converts an admin create/update request, where every field may be absent, into a ProCariRule
 * snapshot without any IO. Missing values get defaults and enum-like strings are trimmed and
 * upper-cased. Dates are shifted to UTC, and list inputs are cleaned and de-duplicated. Fields
 * that apply only to some models are dropped or zeroed for the others.
 */
using System;
using System.Linq;

namespace Drabeno.LocalCore.ProCari;

/// <summary>Admin request body for create / update.</summary>
public sealed record ProCariRuleRequest(
    string? Name,
    string? Description,
    bool? IsActive,
    string? Model,
    string? DiscountType,
    long? DiscountValue,
    long? ProgressionStep,
    long? ProgressionCap,
    long? MinimumOrderAmount,
    long? MinimumOrderCount,
    long? MaximumDiscountAmount,
    long? MaximumDiscountRateBp,
    string? StackingPolicy,
    string? ResetPolicy,
    int? ResetInactivityDays,
    DateTimeOffset? ResetAnchorAt,
    string? SpendPeriod,
    DateTimeOffset? SpendPeriodFrom,
    DateTimeOffset? SpendPeriodUntil,
    DateTimeOffset? ValidFrom,
    DateTimeOffset? ValidUntil,
    System.Collections.Generic.List<string>? Channels,
    string? BranchScope,
    System.Collections.Generic.List<string>? BranchIds,
    string? ProductScope,
    System.Collections.Generic.List<ProCariScopeDto>? Scopes,
    System.Collections.Generic.List<ProCariTierDto>? Tiers,
    int? Priority,
    long? RowVersion)
{
    /// <summary>Build the immutable rule snapshot (pure; no IO).</summary>
    public ProCariRule ToRule(string id, long rowVersion = 1)
    {
        // The later exact "PROGRESSIVE" comparison and the IsTiered check both depend on this
        // trimmed, upper-cased value; a missing model becomes "FIXED".
        var model = (Model ?? "FIXED").Trim().ToUpperInvariant();
        // Tiers are built before the rule's discount type because that type can come from the
        // first tier; a tier with no discount type gets "" rather than a default.
        var tiers = (Tiers ?? new System.Collections.Generic.List<ProCariTierDto>()).Select(t =>
            new ProCariTier(t.ThresholdFrom, (t.DiscountType ?? "").Trim().ToUpperInvariant(),
                t.DiscountValue)).ToList();
        // Fallback order is request value, then first tier, then "PERCENT". Because ?? only skips
        // null, a first tier whose type normalized to "" yields "".
        var discountType = (DiscountType ?? tiers.FirstOrDefault()?.DiscountType
            ?? "PERCENT").Trim().ToUpperInvariant();

        // Progression step and cap survive only for PROGRESSIVE (otherwise 0 and null), and tiers
        // only for tiered models. Channels are upper-cased before the ordinal Distinct, so "pos"
        // and "POS" merge; blank branch ids are dropped. Priority defaults to 100.
        return new ProCariRule(
            id,
            (Name ?? "").Trim(),
            string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            IsActive ?? true,
            model,
            discountType,
            DiscountValue ?? 0,
            model == "PROGRESSIVE" ? ProgressionStep ?? 0 : 0,
            model == "PROGRESSIVE" ? ProgressionCap : null,
            MinimumOrderAmount ?? 0,
            MinimumOrderCount ?? 0,
            MaximumDiscountAmount,
            MaximumDiscountRateBp,
            (StackingPolicy ?? "BEST_DISCOUNT").Trim().ToUpperInvariant(),
            (ResetPolicy ?? "NEVER").Trim().ToUpperInvariant(),
            ResetInactivityDays,
            ResetAnchorAt?.ToUniversalTime(),
            (SpendPeriod ?? "LIFETIME").Trim().ToUpperInvariant(),
            SpendPeriodFrom?.ToUniversalTime(),
            SpendPeriodUntil?.ToUniversalTime(),
            ValidFrom?.ToUniversalTime(),
            ValidUntil?.ToUniversalTime(),
            (Channels?.Select(c => c.Trim().ToUpperInvariant()) ?? ProCariChannels.Defaults)
                .Distinct(StringComparer.Ordinal).ToList(),
            (BranchScope ?? "ALL").Trim().ToUpperInvariant(),
            (BranchIds ?? new System.Collections.Generic.List<string>()).Where(b => !string.IsNullOrWhiteSpace(b))
                .Select(b => b.Trim()).Distinct(StringComparer.Ordinal).ToList(),
            (ProductScope ?? "ALL").Trim().ToUpperInvariant(),
            (Scopes ?? new System.Collections.Generic.List<ProCariScopeDto>()).Select(s =>
                new ProCariScope((s.ScopeType ?? "").Trim().ToUpperInvariant(),
                    (s.ScopeId ?? "").Trim(),
                    (s.Mode ?? "INCLUDE").Trim().ToUpperInvariant())).ToList(),
            ProCariModels.IsTiered(model) ? tiers : new System.Collections.Generic.List<ProCariTier>(),
            Priority ?? 100,
            rowVersion);
    }
}
