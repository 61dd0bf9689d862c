namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// Unattended-mode probe result and where it came from.
/// </summary>
public sealed record UnattendedModeState(bool IsUnattended, string Source);
