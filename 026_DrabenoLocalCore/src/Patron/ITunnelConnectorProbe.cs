namespace Drabeno.LocalCore.Patron;

/// <summary>Tünel bağlayıcısının (cloudflared) bu makinede çalışıp çalışmadığını yoklar.</summary>
public interface ITunnelConnectorProbe
{
    bool IsRunning();
}
