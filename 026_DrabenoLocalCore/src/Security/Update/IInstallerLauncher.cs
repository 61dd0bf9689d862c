namespace Drabeno.LocalCore.Security.Update;

/// <summary>Doğrulanmış kurulum paketini başlatır.</summary>
public interface IInstallerLauncher
{
    void Launch(string installerPath);
}
