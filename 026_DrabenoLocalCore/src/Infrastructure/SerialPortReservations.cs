/*
 * Reads the pole display and scale settings to find the serial port each device claims, so that
 * one COM port is not given to both. Each lookup returns a port name only when the device's driver
 * needs a port and a name is set, and null otherwise. SamePort never matches a null or blank name,
 * so a device that uses no port cannot cause a conflict. ConflictMessage builds the text shown to
 * the user from the port and the owner label.
 */
using Drabeno.DeviceSdk.PoleDisplay;
using Drabeno.DeviceSdk.Scale;
using Drabeno.LocalCore.PoleDisplay;
using Drabeno.LocalCore.Scale;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Bir COM portunu hangi cihazin kullandigi: ayni port iki cihaza verilmesin diye
/// musteri gostergesi ve terazi ayarlarindaki portlar karsilastirilir.</summary>
public static class SerialPortReservations
{
    public const string PoleDisplayOwner = "Musteri gostergesi";
    public const string ScaleOwner = "Terazi";

    public const string PoleDisplayOwnerKey = "pole-display";

    /// <summary>Musteri gostergesi etkin, surucusu port gerektiriyor ve port secilmisse portun adi; aksi halde null.</summary>
    public static async Task<string?> PoleDisplayPortAsync(IPoleDisplaySettingsStore store, CancellationToken ct)
    {
        var settings = await store.GetAsync(ct).ConfigureAwait(false);
        return settings.Enabled
               && PoleDisplayDeviceFactory.RequiresPort(settings.DriverKey)
               && !string.IsNullOrWhiteSpace(settings.PortName)
            ? settings.PortName
            : null;
    }

    public static async Task<string?> ScalePortAsync(IScaleSettingsStore store, CancellationToken ct)
    {
        var settings = await store.GetAsync(ct).ConfigureAwait(false);
        // The scale's driver key is matched against the known drivers. An unknown key gives no
        // descriptor, so no port is reported.
        var descriptor = ScaleDeviceFactory.AvailableDrivers.FirstOrDefault(d => d.Key == settings.DriverKey);
        return descriptor is not null && descriptor.RequiresPort && !string.IsNullOrWhiteSpace(settings.PortName)
            ? settings.PortName
            : null;
    }

    /// <summary>
    /// Whitespace is trimmed and case is ignored, so " com3" and "COM3 " count as the same port.
    /// </summary>
    public static bool SamePort(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    public static string ConflictMessage(string portName, string owner) =>
        $"{portName} portu bu kasada {owner.ToLowerInvariant()} tarafindan kullaniliyor. " +
        "Ayni porta iki cihaz baglanamaz; cihazin takili oldugu diger portu secin.";
}
