/*
 * Builds the scale driver for a settings record, either the one in the store or an unsaved
 * candidate. The store-based overload loads the current settings and hands them to the settings
 * overload, which picks a driver by its key string. Each of the three hardware drivers gets a
 * config mapped from the settings, while the mock gets the injected options. AvailableDrivers
 * lists the same four keys for the onboarding wizard, and only the mock has RequiresPort set to
 * false.
 */
namespace Drabeno.LocalCore.Scale;

using Drabeno.DeviceSdk.Scale;
using Drabeno.Drivers.Scale.AclasOs2x;
using Drabeno.Drivers.Scale.CasErJr;
using Drabeno.Drivers.Scale.Mock;
using Drabeno.Drivers.Scale.SelesWtp;

/// <summary>Aktif ayara göre <see cref="IScaleDevice"/> üretir.</summary>
public sealed class ScaleDeviceFactory : IScaleDeviceFactory
{
    private readonly IScaleSettingsStore _store;
    private readonly MockScaleOptions _mockOptions;

    public ScaleDeviceFactory(IScaleSettingsStore store, MockScaleOptions mockOptions)
    {
        _store = store;
        _mockOptions = mockOptions;
    }

    public async Task<IScaleDevice> CreateAsync(CancellationToken ct)
    {
        var settings = await _store.GetAsync(ct).ConfigureAwait(false);
        return await CreateAsync(settings, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Verilen (henüz kaydedilmemiş de olabilir) ayarlarla sürücü üretir.
    /// </summary>
    public Task<IScaleDevice> CreateAsync(ScaleSettings settings, CancellationToken ct)
    {
        // Key matching is exact and case-sensitive, so a key such as "CAS-ERJR" falls to the
        // default arm and throws instead of producing any device.
        IScaleDevice device = settings.DriverKey switch
        {
            "mock-scale" => new MockScaleDevice(_mockOptions),
            "cas-erjr" => new CasErJrScaleDevice(ScaleSettingsMapper.ToConfig(settings)),
            "seles-wtp" => new SelesWtpScaleDevice(ScaleSettingsMapper.ToConfig(settings)),
            "aclas-os2x" => new AclasOs2xScaleDevice(ScaleSettingsMapper.ToConfig(settings)),
            // Bilinmeyen sürücüde mock gibi davranmak kasiyeri sahte değeri gerçek sanmaya iter.
            _ => throw new InvalidOperationException(
                $"'{settings.DriverKey}' terazi surucusu mevcut degil. " +
                $"Bkz. docs/devices/CAS_ER_JR_REQUIREMENTS.md"),
        };

        // Construction is synchronous, so the device is wrapped in an already completed task.
        return Task.FromResult(device);
    }

    /// <summary>Onboarding sihirbazının okuyacağı sürücü listesi.</summary>
    public static IReadOnlyList<ScaleDriverDescriptor> AvailableDrivers { get; } = new[]
    {
        new ScaleDriverDescriptor("cas-erjr", "CAS ER/JR (RS232)", true),
        new ScaleDriverDescriptor("seles-wtp", "Seles WTP (RS232)", true),
        new ScaleDriverDescriptor("aclas-os2x", "Aclas OS2X (USB / RS232)", true),
        new ScaleDriverDescriptor("mock-scale", "Mock terazi (donanimsiz test)", false),
    };
}

public sealed record ScaleDriverDescriptor(string Key, string Label, bool RequiresPort);
