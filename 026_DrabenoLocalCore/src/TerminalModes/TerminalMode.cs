using Drabeno.LocalCore.Kiosk;

namespace Drabeno.LocalCore.TerminalModes;

/// <summary>
/// Bir terminalin sabit kullanım moduna ve kendi ayarlarına göre çalışma karakteristiği.
/// Garson Modu POS'u ayrı bir ürün değil; <c>TerminalModeService</c> okur, geri kalan
/// endpoint ve ekranlar bu sözleşmeyi okur. Single-tenant kuralından sapma yok.
/// </summary>
/// <param name="Kind">Mod anahtarı: POS (kasa), WAITER (garson), PRICE_CHECK (fiyat gör).</param>
/// <param name="WaiterCloseEnabled">Garson o terminalden bazı masaları kapatabilir mi.</param>
public sealed record TerminalMode(string Kind, bool WaiterCloseEnabled, bool OnlineDeliveryEnabled = false,
    string OnlineCloseMode = OnlineCloseModes.NoFiscal, bool OnlineTabHidden = false)
{
    /// <summary>
    /// The fallback mode: POS with waiter close off, which collects payment.
    /// </summary>
    public static readonly TerminalMode Pos = new(TerminalKinds.Pos, false);

    /// <summary>Bu terminal tahsilatı kapatabiliyor mu? PRICE_CHECK hiçbir şey kapatmaz; WAITER ayarına bağlı.</summary>
    public bool CanCollectPayment => !IsPriceCheck && (Kind != TerminalKinds.Waiter || WaiterCloseEnabled);

    /// <summary>
    /// CanCollectPayment does not look at this flag, so an Online terminal reports that it can
    /// collect payment.
    /// </summary>
    public bool IsOnlineOnly => Kind == TerminalKinds.Online;
    /// <summary>
    /// A price-check terminal never collects payment, whatever WaiterCloseEnabled holds.
    /// </summary>
    public bool IsPriceCheck => Kind == TerminalKinds.PriceCheck;
}
