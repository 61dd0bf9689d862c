namespace Drabeno.DeviceSdk.Scale;

/// <summary>Terazi ayarlarının kalıcı deposu (<c>Drabeno.LocalCore.Scale.ScaleSettingsStore</c>).</summary>
public interface IScaleSettingsStore
{
    Task<ScaleSettings> GetAsync(CancellationToken ct);

    Task<ScaleSettings> SaveAsync(ScaleSettings settings, CancellationToken ct);
}
