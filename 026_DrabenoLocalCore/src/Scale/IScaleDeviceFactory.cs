namespace Drabeno.LocalCore.Scale;

using Drabeno.DeviceSdk.Scale;

/// <summary>Ayarlardaki surucu anahtarina gore <see cref="IScaleDevice"/> uretir.</summary>
public interface IScaleDeviceFactory
{
    Task<IScaleDevice> CreateAsync(CancellationToken ct);

    Task<IScaleDevice> CreateAsync(ScaleSettings settings, CancellationToken ct);
}
