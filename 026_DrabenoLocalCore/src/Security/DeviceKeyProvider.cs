namespace Drabeno.LocalCore.Security;

/// <summary>Cihaz anahtarının tutulduğu sağlayıcı: TPM donanımı ya da yazılım-korumalı CNG.</summary>
public enum DeviceKeyProvider
{
    HardwareBacked,
    SoftwareProtected,
}
