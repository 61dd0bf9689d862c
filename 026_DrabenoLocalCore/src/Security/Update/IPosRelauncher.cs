namespace Drabeno.LocalCore.Security.Update;

/// <summary>Güncelleme sonrası POS uygulamasını yeniden açar.</summary>
public interface IPosRelauncher
{
    bool TryRelaunch(string reason);
}
