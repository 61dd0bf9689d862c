/*
 * Finds a window by class and an optional title, then delivers one key press to it by posting
 * key-down and key-up messages to its queue. Before posting, SendKey restores a minimized window
 * and asks for it to come to the front. It then builds each message's lParam from the key's scan
 * code.
 */
using System.Runtime.InteropServices;

namespace Drabeno.RongtaSyncAgent;

/// <summary>
/// user32 ile RLS1000 penceresini bulur ve tuşu pencerenin mesaj kuyruğuna bırakır
/// (PostMessage ön plan kilidine takılmaz). Yalnızca Windows'ta çalışır.
/// </summary>
public sealed class Win32RongtaWindowAutomation : IRongtaWindowAutomation
{
    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_KEYUP = 0x0101;
    private const int SW_RESTORE = 9;

    /// <summary>
    /// A blank or whitespace title becomes null, so the lookup matches on the class alone.
    /// </summary>
    public IntPtr FindWindow(string windowClass, string? windowTitle)
        => FindWindowW(windowClass, string.IsNullOrWhiteSpace(windowTitle) ? null : windowTitle);

    public bool SendKey(IntPtr window, int virtualKey)
    {
        if (IsIconic(window))
        {
            ShowWindow(window, SW_RESTORE);
        }

        // The result is ignored, so the key messages are posted whether or not the window came to
        // the front.
        SetForegroundWindow(window);

        // lParam: tekrar sayısı 1, tarama kodu 16-23. bitlerde; KEYUP'ta 30. ve 31. bitler de set.
        var scan = MapVirtualKeyW((uint)virtualKey, 0) << 16;
        // Map type 0 turns the virtual key into its scan code; a scan code of 0x1C shifts to
        // 0x1C0000, which gives 0x001C0001 for key down and 0xC01C0001 for key up.
        var down = (IntPtr)unchecked((int)(1u | scan));
        // The unchecked cast is needed because the key-up value has bit 31 set and exceeds
        // int.MaxValue.
        var up = (IntPtr)unchecked((int)(1u | scan | 0xC0000000u));
        // The && short-circuits, so no KEYUP is posted when KEYDOWN fails; the result is true only
        // when both messages were queued.
        return PostMessageW(window, WM_KEYDOWN, (IntPtr)virtualKey, down)
            && PostMessageW(window, WM_KEYUP, (IntPtr)virtualKey, up);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowW(string? className, string? windowName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint code, uint mapType);
}
