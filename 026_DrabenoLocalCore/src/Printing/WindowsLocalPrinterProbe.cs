/*
 * Exposes the operating system's list of installed printers and an open test, both through
 * WindowsPrinterLister.
 */
namespace Drabeno.LocalCore.Printing;

using Drabeno.Drivers.ReceiptPrinter.EscPos;

/// <summary>İşletim sistemi yazıcı envanteri (winspool). Windows dışında "desteklenmiyor".</summary>
public sealed class WindowsLocalPrinterProbe : ILocalPrinterProbe
{
    public bool IsSupported => OperatingSystem.IsWindows();

    public IReadOnlyCollection<string> ListInstalledNames() =>
        WindowsPrinterLister.List().Select(p => p.Name).ToArray();

    /// <summary>
    /// Returns the lister's result unchanged, including the Win32 error code set through the out
    /// parameter.
    /// </summary>
    public bool CanOpen(string printerName, out int win32Error) => WindowsPrinterLister.CanOpen(printerName, out win32Error);
}
