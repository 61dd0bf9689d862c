namespace Drabeno.LocalCore.TerminalModes;

/// <summary>terminals.terminal_kind değerleri ve sektör kuralları.</summary>
public static class TerminalKinds
{
    public const string Pos = "POS";
    public const string Waiter = "WAITER";
    public const string Delivery = "DELIVERY";
    public const string Online = "ONLINE";
    public const string PriceCheck = "PRICE_CHECK";
    public const string Kiosk = "KIOSK";
    public const string MenuScreen = "MENU_SCREEN";

    public static readonly IReadOnlyList<string> All = [Pos, Waiter, Delivery, Online, PriceCheck, Kiosk, MenuScreen];

    // Terminal modu ekranından yönetilenler; kiosk ve menü ekranı kendi ayarlarından kurulur.
    private static readonly IReadOnlyList<string> UsageModes = [Pos, Waiter, Delivery, Online, PriceCheck];

    public static bool IsValid(string? kind) => kind is not null && All.Contains(kind);

    public static bool IsUsageMode(string? kind) => kind is not null && UsageModes.Contains(kind);

    // Garson PC, Paket PC ve Online PC yalnız restoran sektöründe.
    public static bool IsRestaurantOnly(string kind) => kind is Waiter or Delivery or Online;

    public static bool IsAllowedInSector(string? kind, bool isRestaurant, bool isRetail) =>
        IsRestaurantOnly(kind ?? Pos) ? isRestaurant : kind != PriceCheck || isRetail;

    // Sektörle uyumsuz mod kasa (POS) olarak çalışır.
    public static string EffectiveKind(string kind, bool isRestaurant, bool isRetail) =>
        IsAllowedInSector(kind, isRestaurant, isRetail) ? kind : Pos;
}
