/*
 * Wraps the Windows print spooler API from winspool.drv so managed code can open a printer by
 * name, push a RAW document through it, list installed printers and read status flags. A raw job
 * uses one handle in a fixed order: TryOpen, StartDocument, StartPage, Write, EndPage,
 * EndDocument, then Close. The enumeration and status queries use a two-call pattern. A first call
 * with no buffer reports the byte size needed, unmanaged memory of that size is allocated, and the
 * second call fills it; the memory is freed in a finally block. Failures come back as false, null,
 * empty arrays or a captured Win32 error code rather than as exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

/// <summary>
/// winspool.drv P/Invoke sarmalayıcısı.
/// <para>
/// POS yazıcıları çoğu Windows'ta ham (raw) veri için grafik sürücüye ihtiyaç duymadan
/// doğrudan yazdırma kuyruğuna spool'lanabilir. Aşağıdaki fonksiyonlar:
/// <list type="bullet">
///   <item><description><see cref="OpenPrinterW"/> / <see cref="ClosePrinter"/>: yazıcı tanıtıcısı.</description></item>
///   <item><description><see cref="StartDocPrinterW"/> / <see cref="EndDocPrinter"/>: bir iş başlat/bitir.</description></item>
///   <item><description><see cref="StartPagePrinter"/> / <see cref="EndPagePrinter"/>: iş içindeki "sayfa"yı paketle.</description></item>
///   <item><description><see cref="WritePrinter"/>: ham baytları gönder.</description></item>
///   <item><description><see cref="EnumPrintersW"/>: yerel+bağlı yazıcıları listele.</description></item>
///   <item><description><see cref="GetDefaultPrinterW"/>: varsayılan yazıcı adı.</description></item>
///   <item><description><see cref="GetPrinterW"/> + <c>PRINTER_INFO_2</c>: durum/hata bayraklarını oku.</description></item>
/// </list>
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsSpoolerInterop
{
    // --- Kütüphane çağrıları ---------------------------------------------------------

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinterW(
        string pPrinterName,
        out IntPtr phPrinter,
        IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// Returns the spooler's job id; StartDocument treats zero or less as failure.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinterW(
        IntPtr hPrinter,
        int level,
        ref DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    /// <summary>
    /// dwWritten reports how many bytes the spooler accepted, which can be fewer than dwCount.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(
        IntPtr hPrinter,
        byte[] pBytes,
        int dwCount,
        out int dwWritten);

    /// <summary>
    /// Called first with a zero-sized buffer so pcbNeeded reports the required size; on the second
    /// call pcReturned is the number of records written.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrintersW(
        int flags,
        string? name,
        int level,
        IntPtr pPrinterEnum,
        int cbBuf,
        out int pcbNeeded,
        out int pcReturned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinterW(
        StringBuilder pszBuffer,
        ref int pcchBuffer);

    /// <summary>
    /// Uses the same size-probe pattern as EnumPrintersW; level 2 fills a PRINTER_INFO_2 record
    /// followed by the string data it points to.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinterW(
        IntPtr hPrinter,
        int level,
        IntPtr pPrinter,
        int cbBuf,
        out int pcbNeeded);

    // --- Sabitler --------------------------------------------------------------------

    private const int PRINTER_ENUM_LOCAL = 0x00000002;
    private const int PRINTER_ENUM_CONNECTIONS = 0x00000004;

    /// <summary>
    /// These are bit flags of PRINTER_INFO_2.Status. GetStatus returns the whole field and callers
    /// test single bits with bitwise AND, so several can be set at once.
    /// </summary>
    public const uint PRINTER_STATUS_PAPER_JAM = 0x00000008;
    public const uint PRINTER_STATUS_PAPER_OUT = 0x00000010;
    public const uint PRINTER_STATUS_PAPER_PROBLEM = 0x00000040;
    public const uint PRINTER_STATUS_OFFLINE = 0x00000080;
    public const uint PRINTER_STATUS_ERROR = 0x00000002;
    public const uint PRINTER_STATUS_DOOR_OPEN = 0x00400000;
    public const uint PRINTER_STATUS_NOT_AVAILABLE = 0x00001000;

    // --- Public yardımcı metodlar ----------------------------------------------------

    public static bool TryOpen(string printerName, out IntPtr handle, out int win32Error)
    {
        // No defaults structure is passed, so the spooler applies its own defaults. The last error
        // is read straight after the call, before another P/Invoke can overwrite it.
        var ok = OpenPrinterW(printerName, out handle, IntPtr.Zero);
        win32Error = ok ? 0 : Marshal.GetLastWin32Error();
        return ok;
    }

    public static void Close(IntPtr handle)
    {
        // The ClosePrinter result is discarded, so a failed close produces no signal.
        ClosePrinter(handle);
    }

    public static (bool Success, int JobId, int Win32Error) StartDocument(
        IntPtr handle,
        string documentName)
    {
        // The RAW data type has the spooler pass the bytes to the port unchanged instead of
        // rendering them through the driver. A null output file sends the job to the printer
        // rather than to a file.
        var info = new DOC_INFO_1
        {
            pDocName = documentName,
            pOutputFile = null,
            pDataType = "RAW",
        };
        // Level 1 tells the spooler that the structure passed is a DOC_INFO_1.
        var jobId = StartDocPrinterW(handle, 1, ref info);
        if (jobId <= 0)
        {
            return (false, 0, Marshal.GetLastWin32Error());
        }
        return (true, jobId, 0);
    }

    public static bool StartPage(IntPtr handle)
    {
        return StartPagePrinter(handle);
    }

    public static bool EndPage(IntPtr handle)
    {
        return EndPagePrinter(handle);
    }

    public static bool EndDocument(IntPtr handle)
    {
        return EndDocPrinter(handle);
    }

    public static (bool Success, int Written, int Win32Error) Write(IntPtr handle, byte[] data)
    {
        // written is returned even on failure so callers can report a partial count.
        if (!WritePrinter(handle, data, data.Length, out var written))
        {
            return (false, written, Marshal.GetLastWin32Error());
        }
        return (true, written, 0);
    }

    /// <summary>Kurulu (yerel + bağlı) yazıcı adlarını listeler.</summary>
    public static string[] ListPrinterNames()
    {
        // Asks for both locally installed printers and printer connections.
        var flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
        // Size probe: only needed is used, and the call's own result is ignored.
        EnumPrintersW(flags, null, 4, IntPtr.Zero, 0, out var needed, out _);

        // A zero size means the probe has nothing to return, so an empty array comes back without
        // any allocation.
        if (needed == 0)
        {
            return Array.Empty<string>();
        }

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrintersW(flags, null, 4, buffer, needed, out _, out var returned))
            {
                return Array.Empty<string>();
            }

            var names = new string[returned];
            // PRINTER_INFO_4 records sit back to back at the start of the buffer, so record i is
            // at buffer + i * infoSize. The strings they point to also live in this buffer, so the
            // names are marshaled into managed strings before FreeHGlobal runs.
            var infoSize = Marshal.SizeOf<PRINTER_INFO_4>();

            for (var i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + i * infoSize);
                names[i] = info.pPrinterName;
            }
            return names;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Windows'un varsayılan yazıcısını döner; yoksa <c>null</c>.</summary>
    public static string? GetDefaultPrinterName()
    {
        // This is the buffer capacity in characters. If the name does not fit, the call fails and
        // null is returned, with no retry using the size written back into size.
        var size = 256;
        var sb = new StringBuilder(size);
        if (!GetDefaultPrinterW(sb, ref size))
        {
            return null;
        }
        return sb.ToString();
    }

    /// <summary>Yazıcının (<c>PRINTER_INFO_2</c>) durum bayrağını döner veya <c>null</c>.</summary>
    public static uint? GetStatus(string printerName)
    {
        // Opens a short-lived handle of its own, independent of any handle an adapter holds, and
        // the outer finally closes it.
        if (!TryOpen(printerName, out var handle, out _))
        {
            return null;
        }

        try
        {
            // Size probe for the level-2 record; a zero size ends the query with null.
            GetPrinterW(handle, 2, IntPtr.Zero, 0, out var needed);
            if (needed == 0)
            {
                return null;
            }

            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinterW(handle, 2, buffer, needed, out _))
                {
                    return null;
                }

                // Only Status is used, but PtrToStructure still marshals every string field of the
                // record.
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer);
                return info.Status;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            Close(handle);
        }
    }

    // --- Yapılar ---------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        /// <summary>
        /// The field order must match the native DOC_INFO_1 layout because the struct is passed by
        /// reference with sequential layout.
        /// </summary>
        public string pDocName;
        public string? pOutputFile;
        public string pDataType;
    }

    /// <summary>
    /// This must mirror the native PRINTER_INFO_2 field for field. Status is read from the right
    /// offset only if every field before it keeps its order and size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public string? pServerName;
        public string pPrinterName;
        public string? pShareName;
        public string? pPortName;
        public string? pDriverName;
        public string? pComment;
        public string? pLocation;
        public IntPtr pDevMode;
        public string? pSepFile;
        public string? pPrintProcessor;
        public string? pDatatype;
        public string? pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>
    /// The marshaled size of this struct is the stride used to walk the EnumPrintersW buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        public string pPrinterName;
        public string? pServerName;
        public uint Attributes;
    }
}
