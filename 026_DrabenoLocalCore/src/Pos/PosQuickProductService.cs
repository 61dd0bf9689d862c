/*
 * Declares request records for saving quick-product settings and setting a pin state, plus row
 * classes for stored settings, scored tiles and shortcut-to-product links.
 */
namespace Drabeno.LocalCore.Pos;

public sealed record SavePosQuickProductSettingsRequest(
    bool? Enabled,
    int? LookbackDays,
    int? ItemLimit);

public sealed record SetPosQuickProductPinRequest(string State);

internal sealed class PosQuickProductSettingsRow
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Starts at the rules default, so a row whose value is never assigned carries the default
    /// lookback instead of zero; the same holds for ItemLimit.
    /// </summary>
    public long LookbackDays { get; set; } = PosQuickProductRules.DefaultLookbackDays;

    public long ItemLimit { get; set; } = PosQuickProductRules.DefaultItemLimit;
}

internal sealed class PosQuickProductTileRow : PosShortcutRow
{
    public bool Pinned { get; set; }

    public long SalesScore { get; set; }
}

internal sealed class PosQuickProductShortcutRow
{
    public string ShortcutId { get; set; } = string.Empty;

    public string ProductId { get; set; } = string.Empty;

    public string? Color { get; set; }

    public string? ImagePath { get; set; }
}
