namespace Drabeno.DeviceSdk.PoleDisplay;

/// <summary>Müşteri ekranı ayarlarının kalıcı deposu (<c>Drabeno.LocalCore.PoleDisplay.PoleDisplaySettingsStore</c>).</summary>
public interface IPoleDisplaySettingsStore
{
    Task<PoleDisplaySettings> GetAsync(CancellationToken ct);

    Task<PoleDisplaySettings> SaveAsync(PoleDisplaySettings settings, CancellationToken ct);
}
