namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

/// <summary>
/// Fiş yazıcılarını yöneten servis. Uygulaması (LocalCore'un Hardware.ReceiptPrinterService'i) bu depoda
/// yok; LocalCore onu kaydetmez ve hiçbir servis bir üyesini çağırmaz.
/// </summary>
public interface IReceiptPrinterManager
{
}
