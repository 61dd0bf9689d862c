/*
 * Turns the driver key in the settings into a pole display device. "generic-serial" builds a
 * serial device from the settings, "mock-pole-display" builds a mock that gets its logger from the
 * injected factory, and any other key throws. The static driver list is what callers can choose
 * from, and RequiresPort reads it.
 */
using Drabeno.DeviceSdk.PoleDisplay;
using Drabeno.Drivers.PoleDisplay.GenericSerial;
using Drabeno.Drivers.PoleDisplay.Mock;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.PoleDisplay;

/// <summary>
/// Surucu anahtari → driver sinifi eslemesi; ayarlardaki surucuye gore cihaz olusturur.
/// </summary>
public sealed class PoleDisplayDeviceFactory : IPoleDisplayDeviceFactory
{
    public static IReadOnlyList<PoleDisplayDriverDescriptor> AvailableDrivers { get; } = new[]
    {
        new PoleDisplayDriverDescriptor("generic-serial", "Seri port gosterge (RS232 / USB-COM)", true),
        new PoleDisplayDriverDescriptor("mock-pole-display", "Mock gosterge (donanimsiz test, loga yazar)", false),
    };

    private readonly ILoggerFactory _loggerFactory;

    public PoleDisplayDeviceFactory(ILoggerFactory loggerFactory) => _loggerFactory = loggerFactory;

    /// <summary>
    /// The keys here must match those in AvailableDrivers. A null key matches no case and throws.
    /// </summary>
    public IPoleDisplayDevice Create(PoleDisplaySettings settings) => settings.DriverKey switch
    {
        "generic-serial" => new GenericSerialPoleDisplayDevice(settings),
        "mock-pole-display" => new MockPoleDisplayDevice(_loggerFactory.CreateLogger<MockPoleDisplayDevice>()),
        _ => throw new InvalidOperationException($"'{settings.DriverKey}' musteri gostergesi surucusu mevcut degil."),
    };

    /// <summary>
    /// An unknown key defaults to true. For example, "mock-pole-display" gives false, while "x"
    /// gives true.
    /// </summary>
    public static bool RequiresPort(string driverKey)
        => AvailableDrivers.FirstOrDefault(d => d.Key == driverKey)?.RequiresPort ?? true;
}
