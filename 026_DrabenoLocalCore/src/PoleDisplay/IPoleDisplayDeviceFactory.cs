using Drabeno.DeviceSdk.PoleDisplay;

namespace Drabeno.LocalCore.PoleDisplay;

/// <summary>Ayarlardaki surucu anahtarina gore <see cref="IPoleDisplayDevice"/> uretir.</summary>
public interface IPoleDisplayDeviceFactory
{
    IPoleDisplayDevice Create(PoleDisplaySettings settings);
}
