namespace Drabeno.LocalCore.ClientMode;

/// <summary>Identity of a client device after pairing completes.</summary>
public sealed record ClientDeviceIdentity(string DeviceId, string TenantId, string BranchId, string TerminalId);

/// <summary>A pairing-code request as delivered to the agent.</summary>
public sealed record ClientPairRequest(string Code, string MachineName, string AgentVersion);

/// <summary>Outcome of a pairing attempt. Carries the device identity plus the
/// terminal/branch/tenant labels.</summary>
public sealed record ClientPairResult(
    string DeviceId,
    string DeviceSecret,
    string TerminalId,
    string? TerminalName,
    string? BranchName,
    string? TenantName);

// === Paired-device management ===

public sealed record ClientPairingCodeResult(
    string? Code,
    DateTimeOffset ExpiresAt,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// Success is judged by ErrorCode alone, so a result with a null Code still counts as Ok unless
    /// ErrorCode is set.
    /// </summary>
    public bool Ok => ErrorCode is null;
    /// <summary>
    /// Failures leave Code null and ExpiresAt at default (DateTimeOffset.MinValue), so check Ok
    /// before reading either.
    /// </summary>
    public static ClientPairingCodeResult Fail(string code, string message)
        => new(null, default, code, message);
}

/// <summary>
/// Row for the administrators' device list; unlike ClientPairResult it carries no DeviceSecret.
/// </summary>
public sealed record ClientDeviceView(
    string Id,
    string Name,
    string TerminalId,
    string? TerminalName,
    string? TerminalCode,
    string? MachineName,
    string? AgentVersion,
    string? LastIp,
    string? LastSeenAtUtc,
    string Status);

// === Print job spooling ===

public sealed record ClientPrintJob(
    string JobId,
    Drabeno.DeviceSdk.Printing.PrinterDeviceConfig Config,
    byte[] Data);
