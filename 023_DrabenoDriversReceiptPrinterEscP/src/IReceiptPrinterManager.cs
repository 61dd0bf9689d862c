namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

/// <summary>
/// Fiş yazıcılarını yöneten servis. LocalCore bunu tekil kaydeder ve yazdırma, çekmece ve stok raporu
/// servislerine verir; bu servislerin hiçbiri henüz bir üyesini çağırmıyor.
/// </summary>
public interface IReceiptPrinterManager
{
}
