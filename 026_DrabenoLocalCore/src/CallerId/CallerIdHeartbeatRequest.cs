namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// Periodic device heartbeat. Android devices fill the permission flags; landline (CIDShow)
/// devices fill the hardware fields. Unreported items stay null.
/// </summary>
public sealed record CallerIdHeartbeatRequest(
    string DeviceId,
    string Token,
    string? AppVersion = null,
    bool? CallLogPermission = null,
    bool? ScreeningRole = null,
    bool? BatteryOptimizationExempt = null,
    string? LastNumberlessRingAt = null,
    bool? HardwareConnected = null,
    string? HardwareModel = null,
    string? HardwareSerial = null,
    int[]? LineSignals = null,
    string? DllVersion = null);
