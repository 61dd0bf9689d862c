using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// TX3 köprü programı (Drabeno.TokenBridge) bu makinede kurulu mu: yol <c>Fiscal:Token:BridgePath</c>
/// ayarından, yoksa uygulamanın kendi klasöründen okunur.
/// </summary>
public static class TokenBridgeSupervisor
{
    public static bool IsBridgeInstalled(IConfiguration config)
    {
        var configured = config["Fiscal:Token:BridgePath"];
        if (!string.IsNullOrWhiteSpace(configured)) return File.Exists(configured);
        return File.Exists(Path.Combine(AppContext.BaseDirectory, "Drabeno.TokenBridge.exe"))
            || File.Exists(Path.Combine(AppContext.BaseDirectory, "Drabeno.TokenBridge.dll"));
    }
}
