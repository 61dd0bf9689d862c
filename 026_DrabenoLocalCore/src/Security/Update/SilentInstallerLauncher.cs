/*
 * Hands a downloaded installer path to the operating system shell with the silent flag, returning
 * as soon as the process is started.
 */
using System.Diagnostics;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// 預設的安裝器交棒:以靜默旗標(<c>/S</c>)啟動下載到的安裝程式。
///
/// 此類別只負責交棒啟動,不做任何驗證,也不結束本程式。
/// </summary>
public sealed class SilentInstallerLauncher : IInstallerLauncher
{
    public void Launch(string installerPath)
    {
        // /S 為安裝程式的靜默模式。
        ProcessStartInfo psi = new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/S",
            UseShellExecute = true,
        };

        // Nothing here catches exceptions, so an exception from Process.Start, such as a missing
        // installer file, reaches the caller of Launch.
        Process.Start(psi);

        // 刻意不呼叫 Environment.Exit:Process.Start 是非阻塞的,安裝程式會自行繼續執行。
    }
}
