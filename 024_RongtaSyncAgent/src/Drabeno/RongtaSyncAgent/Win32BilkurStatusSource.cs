/*
 * Gathers text from every visible top-level window of a running BilkurTerazi process, and from all
 * of that window's child windows, into one newline-separated string. ReadStatusText finds the
 * process ids, and ReadWindowTexts walks the windows with user32 enumeration. AppendText pulls
 * each window's text by message, with a timeout. Null means the system is not Windows, no such
 * process runs, or no window gave any text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Drabeno.RongtaSyncAgent;

/// <summary>
/// BilkurTerazi.exe süreçlerinin görünür pencerelerindeki (onay kutusu dahil) metinleri
/// user32 ile toplar. Windows dışında her zaman null döner.
/// </summary>
public sealed class Win32BilkurStatusSource : IBilkurStatusSource
{
    private const string ProcessName = "BilkurTerazi";

    public string? ReadStatusText()
    {
        // This check runs before Process or user32 is touched, so the Windows-only ReadWindowTexts
        // is never reached on other systems.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Ids are cast to uint to match the owner id that GetWindowThreadProcessId returns, and
        // the set turns each owner check into one lookup.
        var pids = Process.GetProcessesByName(ProcessName).Select(p => (uint)p.Id).ToHashSet();
        return pids.Count == 0 ? null : ReadWindowTexts(pids);
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadWindowTexts(HashSet<uint> pids)
    {
        var sb = new StringBuilder();
        // The callback runs once per top-level window, and returning true keeps the enumeration
        // going, so every matching window is visited.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            // Windows of other processes, and hidden windows of the matched processes, are skipped
            // together with all their children.
            if (pids.Contains(pid) && NativeMethods.IsWindowVisible(hwnd))
            {
                AppendText(sb, hwnd);
                // Child enumeration also reaches nested descendants, so control texts follow the
                // parent's own text in enumeration order.
                NativeMethods.EnumChildWindows(hwnd, (child, _) =>
                {
                    AppendText(sb, child);
                    return true;
                }, IntPtr.Zero);
            }

            return true;
        }, IntPtr.Zero);
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>Başka sürecin kontrol metni GetWindowText ile gelmez; WM_GETTEXT gönderilir.
    /// Askıda kalan pencere ajanı kilitlemesin diye zaman aşımlı.</summary>
    private static void AppendText(StringBuilder sb, IntPtr hwnd)
    {
        // A zero return means the call failed or timed out after 500 ms, and a length of zero
        // means there is no text; in both cases nothing is appended.
        if (NativeMethods.SendMessageTimeoutW(hwnd, NativeMethods.WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero,
                NativeMethods.SMTO_ABORTIFHUNG, 500, out var length) == IntPtr.Zero || length <= 0)
        {
            return;
        }

        // The reported length excludes the terminating null, so one extra slot is allocated; a
        // length of 5 gives a 6-char buffer.
        var buffer = new char[(int)length + 1];
        // wParam passes the full buffer size including the null slot, and copied counts only the
        // chars written, so for length 5 the five chars and a newline are appended.
        if (NativeMethods.SendMessageTimeoutW(hwnd, NativeMethods.WM_GETTEXT, (IntPtr)buffer.Length, buffer,
                NativeMethods.SMTO_ABORTIFHUNG, 500, out var copied) == IntPtr.Zero || copied <= 0)
        {
            return;
        }

        sb.Append(buffer, 0, (int)copied).Append('\n');
    }

    private static class NativeMethods
    {
        public const uint WM_GETTEXT = 0x000D;
        public const uint WM_GETTEXTLENGTH = 0x000E;
        public const uint SMTO_ABORTIFHUNG = 0x0002;

        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageTimeoutW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeoutMs, out IntPtr result);

        /// <summary>
        /// The char array is marshalled back out, so the text written by the target window lands in
        /// the caller's buffer.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageTimeoutW(IntPtr hwnd, uint msg, IntPtr wParam, [Out] char[] lParam, uint flags, uint timeoutMs, out IntPtr result);
    }
}
