namespace Drabeno.DeviceSdk.PoleDisplay;

/// <summary>Kayitli musteri gostergesi ayarlari (bkz. Drabeno.LocalCore.PoleDisplay.PoleDisplaySettingsStore).</summary>
public interface IPoleDisplaySettingsStore
{
    Task<PoleDisplaySettings> GetAsync(CancellationToken ct);

    Task<PoleDisplaySettings> SaveAsync(PoleDisplaySettings settings, CancellationToken ct);
}
