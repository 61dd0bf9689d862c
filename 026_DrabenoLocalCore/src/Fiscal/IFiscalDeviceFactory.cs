using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// An implementation that defines only the two-argument Create ignores behavior flags.
/// </summary>
public interface IFiscalDeviceFactory
{
    IFiscalDevice Create(FiscalDeviceProfileRow profile, string decryptedApiKey);

    // Overload taking behaviour flags; by default it falls back to the older overload.
    IFiscalDevice Create(FiscalDeviceProfileRow profile, string decryptedApiKey, FiscalDeviceBehavior behavior)
        => Create(profile, decryptedApiKey);
}
