/*
 * Names a discount rule and level applied to a receipt and builds its printed label.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

public sealed record ReceiptProCari(
    string RuleName,
    string LevelText,
    MoneyMinor DiscountAmount,
    string? NextLevelText = null)
{
    /// <summary>
    /// A null or empty LevelText drops it, giving "prefix • RuleName" with no trailing space.
    /// </summary>
    public string Label(ReceiptStrings s) =>
        LevelText is { Length: > 0 }
            ? $"{s.ProCariPrefix} • {RuleName} {LevelText}"
            : $"{s.ProCariPrefix} • {RuleName}";
}
