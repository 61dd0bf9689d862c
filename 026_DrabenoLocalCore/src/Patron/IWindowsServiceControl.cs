namespace Drabeno.LocalCore.Patron;

/// <summary>Windows servislerinin durumunu okur, başlatma türünü ayarlar, başlatır ve durdurur.</summary>
internal interface IWindowsServiceControl
{
    CompanionServiceState GetState(string serviceName);
    bool SetAutomaticStart(string serviceName, bool automatic);
    void Start(string serviceName);
    void Stop(string serviceName);
}
