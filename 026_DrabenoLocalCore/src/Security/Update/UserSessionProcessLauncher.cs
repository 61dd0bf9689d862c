/*
 * Starts an executable so that it runs in the interactive console user's session rather than in
 * the caller's session. On Windows it gets the active console session, obtains that session's user
 * token, and calls CreateProcessAsUser on the interactive desktop. On other platforms it uses
 * Process.Start in the current session. Both paths return success and set detail to either a pid
 * (plus the session on Windows) or a "detail=" reason code. All native token, process and thread
 * handles are closed before returning, so the caller never receives a handle to the child.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// <see cref="IUserSessionProcessLauncher"/>: Windows'ta servis oturumundan etkin konsol
/// oturumunun kullanıcı token'ı ile (WTSQueryUserToken + CreateProcessAsUser) başlatır; diğer
/// platformlarda programı bu sürecin oturumunda başlatır.
/// </summary>
public sealed class UserSessionProcessLauncher : IUserSessionProcessLauncher
{
    /// <summary>
    /// Returns true only when a child process was created, and detail is assigned on every return
    /// path. Exceptions other than Win32Exception, InvalidOperationException and IOException
    /// propagate to the caller.
    /// </summary>
    public bool LaunchAsUserInActiveSession(string exePath, string arguments, string workingDirectory, out string detail)
    {
        try
        {
            // The OperatingSystem.IsWindows guard lets the [SupportedOSPlatform("windows")] method
            // be called without a platform analyzer warning.
            if (OperatingSystem.IsWindows())
            {
                return LaunchInConsoleSession(exePath, arguments, workingDirectory, out detail);
            }

            // UseShellExecute=false starts the file directly with the given working directory.
            // Disposing the Process object releases only this side's resources; the child keeps
            // running.
            using var process = Process.Start(new ProcessStartInfo(exePath, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
            });
            // Process.Start can return null without throwing, and that case is reported as a
            // failure with a fixed code.
            detail = process is null ? "detail=process_not_started" : $"pid={process.Id}";
            return process is not null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // The exception message is passed through with the same "detail=" prefix as the other
            // failure codes.
            detail = "detail=" + ex.Message;
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool LaunchInConsoleSession(string exePath, string arguments, string workingDirectory, out string detail)
    {
        var session = WTSGetActiveConsoleSessionId();
        // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to the
        // console.
        if (session == 0xFFFFFFFF)
        {
            detail = "detail=no_active_session";
            return false;
        }
        // On failure the Win32 error is read right away, which works because the import sets
        // SetLastError.
        if (!WTSQueryUserToken(session, out var token))
        {
            detail = $"detail=no_user_token session={session} err={Marshal.GetLastWin32Error()}";
            return false;
        }
        try
        {
            // cb must hold the marshalled struct size for the API to accept it. winsta0\default
            // puts the process on the interactive desktop of the user's session.
            var si = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // The path is quoted so that spaces in it are not split into arguments. TrimEnd
            // removes the trailing space when arguments is empty, so C:\A B\x.exe with "" becomes
            // "C:\A B\x.exe" in quotes and nothing more.
            var commandLine = $"\"{exePath}\" {arguments}".TrimEnd();
            // A null application name makes Windows take the executable from the command line.
            // Handles are not inherited, and default security and a null environment block are
            // passed.
            if (!CreateProcessAsUser(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    0x00000400 /* CREATE_UNICODE_ENVIRONMENT */, IntPtr.Zero, workingDirectory, ref si, out var pi))
            {
                detail = $"detail=create_process_failed err={Marshal.GetLastWin32Error()}";
                return false;
            }
            // Both handles in the process information must be closed or they stay open in this
            // process; the child keeps running after they are closed.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            detail = $"pid={pi.dwProcessId} session={session}";
            return true;
        }
        finally
        {
            // The finally block closes the user token whether or not CreateProcessAsUser
            // succeeded.
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Field order and Unicode string marshalling must match the native wide-character STARTUPINFO
    /// layout. Adding, removing or reordering fields changes both the layout and cb.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// CreateProcessAsUser fills this struct. Its field order must match the native
    /// PROCESS_INFORMATION layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
