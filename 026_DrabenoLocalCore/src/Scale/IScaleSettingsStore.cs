namespace Drabeno.DeviceSdk.Scale;

/// <summary>Kayitli terazi ayarlari (bkz. Drabeno.LocalCore.Scale.ScaleSettingsStore).</summary>
public interface IScaleSettingsStore
{
    Task<ScaleSettings> GetAsync(CancellationToken ct);

    Task<ScaleSettings> SaveAsync(ScaleSettings settings, CancellationToken ct);
}

/// <summary>Bilgisayardaki seri portlarin adlari.</summary>
public interface ISerialPortLister
{
    IReadOnlyList<string> ListPorts();
}
