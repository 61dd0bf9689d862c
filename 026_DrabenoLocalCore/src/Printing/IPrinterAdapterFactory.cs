namespace Drabeno.LocalCore.Printing;

using Drabeno.DeviceSdk.Printing;

/// <summary>Bir yazıcı profili yapılandırmasından gönderici bağdaştırıcı üretir.</summary>
public interface IPrinterAdapterFactory
{
    IPosPrinter Create(PrinterDeviceConfig config);
}
