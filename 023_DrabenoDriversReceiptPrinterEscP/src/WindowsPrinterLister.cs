/*
 * Lists Windows printer queues and checks whether one can be opened through WindowsSpoolerInterop.
 * On other platforms both methods return an empty list or false without calling it. Each listed
 * printer is flagged as default by a case-insensitive name match, and as online unless its spooler
 * status has the offline bit.
 */
namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

public sealed record WindowsPrinterInfo(string Name, bool IsDefault, bool IsOnline);

public static class WindowsPrinterLister
{
    public static IReadOnlyList<WindowsPrinterInfo> List()
    {
        if (!OperatingSystem.IsWindows())
            return Array.Empty<WindowsPrinterInfo>();

        var defaultName = WindowsSpoolerInterop.GetDefaultPrinterName();
        var names = WindowsSpoolerInterop.ListPrinterNames();
        var list = new List<WindowsPrinterInfo>(names.Length);

        foreach (var name in names)
        {
            var isDefault = string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase);
            var status = WindowsSpoolerInterop.GetStatus(name);
            // A null status counts as offline. For example, status 0x80 gives false and 0 gives
            // true.
            bool isOnline = status is { } s && (s & 0x00000080u) == 0; // PRINTER_STATUS_OFFLINE
            list.Add(new WindowsPrinterInfo(name, isDefault, isOnline));
        }

        return list;
    }

    public static bool CanOpen(string printerName, out int win32Error)
    {
        // win32Error stays 0 when the platform check or a blank name stops the attempt before any
        // open.
        win32Error = 0;
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(printerName))
            return false;

        if (!WindowsSpoolerInterop.TryOpen(printerName, out var handle, out win32Error))
            return false;

        // The handle only serves as a probe and is closed at once.
        WindowsSpoolerInterop.Close(handle);
        return true;
    }
}
