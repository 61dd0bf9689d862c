/*
 * Immutable records with value equality, carrying the data for pairing a handheld device by code,
 * logging in with device credentials and a username and password, sending heartbeats, and
 * reporting fiscal settings.
 */
namespace Drabeno.LocalCore.Handheld;

public sealed record HandheldLoginUser(string Id, string Username, string FullName);

public sealed record HandheldIdentity(string DeviceId, string TenantId, string BranchId, string TerminalId);

public sealed record HandheldPairRequest(string Code, string DeviceName, string AppVersion, string Ip, string PavoSerial);

public sealed record HandheldPairResult(
    string DeviceId,
    string DeviceSecret,
    string TerminalId,
    string TerminalName,
    string BranchName,
    string TenantName);

public sealed record HandheldLoginRequest(string DeviceId, string DeviceSecret, string Username, string Password);

public sealed record HandheldHeartbeatRequest(string Ip, string AppVersion);

/// <summary>
/// Provider and Host are nullable strings, so a null value is allowed independently of the
/// Configured flag.
/// </summary>
public sealed record HandheldFiscalInfo(bool Configured, string? Provider, string? Host, bool HostUpdated);
