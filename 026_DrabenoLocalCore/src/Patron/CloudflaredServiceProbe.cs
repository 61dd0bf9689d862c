using System.ServiceProcess;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// <c>cloudflared</c> kurulu hizmetinin (<c>Cloudflared</c>) çalışıp çalışmadığını yoklar; yalnızca Windows üzerinde
/// sorgular, diğer platformlarda ve hizmete erişilemediğinde false döner. Sadece okuma yapar.
/// </summary>
public sealed class CloudflaredServiceProbe : ITunnelConnectorProbe
{
    public const string ServiceName = "Cloudflared";

    /// <summary>
    /// Only Running returns true. A missing service, denied access, non-Windows hosts and states
    /// such as StartPending or Paused all return false.
    /// </summary>
    public bool IsRunning()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var controller = new ServiceController(ServiceName);
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
