namespace Drabeno.LocalCore.Security.Update;

/// <summary>Bir programı etkin kullanıcı oturumunda başlatır.</summary>
public interface IUserSessionProcessLauncher
{
    bool LaunchAsUserInActiveSession(string exePath, string arguments, string workingDirectory, out string detail);
}
