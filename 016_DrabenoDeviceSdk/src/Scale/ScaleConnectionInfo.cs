using System;

namespace Drabeno.DeviceSdk.Scale;

/// <summary>Describes a concrete connection used by a scale driver probe/tare workflow.</summary>
/// <param name="Driver">Selected scale driver key.</param>
/// <param name="PortName">Serial port name.</param>
/// <param name="BaudRate">Serial baud rate, or null for network drivers.</param>
/// <param name="Model">Discovered or configured model name.</param>
/// <param name="CheckedAtUtc">UTC timestamp when the connection was checked or created.</param>
public sealed record ScaleConnectionInfo(
    string Driver,
    string PortName,
    int? BaudRate,
    string Model,
    DateTimeOffset CheckedAtUtc);
