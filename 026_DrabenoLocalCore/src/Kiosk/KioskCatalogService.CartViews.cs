/*
 * Immutable records describing a kiosk cart for display: lines with modifiers, amount totals,
 * applied promotions, issues and optional upsell suggestions.
 */
namespace Drabeno.LocalCore.Kiosk;

public sealed record KioskCartView(
    IReadOnlyList<KioskCartLineView> Lines,
    long SubtotalMinor,
    long DiscountMinor,
    long TotalMinor,
    IReadOnlyList<KioskAppliedPromotionView> Promotions,
    IReadOnlyList<KioskCartIssueView> Issues,
    IReadOnlyList<KioskUpsellView>? Upsell = null)
{
    /// <summary>
    /// Shared empty cart with zero amounts and empty lists; Upsell stays null rather than empty, so
    /// readers must null-check it.
    /// </summary>
    public static readonly KioskCartView Empty = new(
        Array.Empty<KioskCartLineView>(), 0, 0, 0,
        Array.Empty<KioskAppliedPromotionView>(),
        Array.Empty<KioskCartIssueView>());
}

/// <summary>
/// BundleId and BundleDiscountMinor default to null and 0, so callers can omit them for lines
/// outside a bundle.
/// </summary>
public sealed record KioskCartLineView(
    string? LineId,
    string ProductId,
    string? VariantId,
    string? Name,
    long Quantity,
    long UnitPriceMinor,
    long LineTotalMinor,
    IReadOnlyList<KioskCartModifierView> Modifiers,
    string? Note,
    string? BundleGroupId,
    string? BundleId = null,
    long BundleDiscountMinor = 0);

public sealed record KioskCartModifierView(string OptionId, string Name, long PriceDeltaMinor);

public sealed record KioskAppliedPromotionView(string Kind, string? Title, long SavedMinor);

public sealed record KioskCartIssueView(string? LineId, string Code, string? ProductName);

public sealed record KioskUpsellView(string RuleId, string? Title, IReadOnlyList<string> ProductIds);
