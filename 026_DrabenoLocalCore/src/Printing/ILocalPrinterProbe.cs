namespace Drabeno.LocalCore.Printing;

/// <summary>Bu makinede kurulu işletim sistemi yazıcılarını yoklar.</summary>
public interface ILocalPrinterProbe
{
    bool IsSupported { get; }

    IReadOnlyCollection<string> ListInstalledNames();

    bool CanOpen(string printerName, out int win32Error);
}
