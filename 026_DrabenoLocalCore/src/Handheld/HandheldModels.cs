/*
 * Records exchanged with handheld devices: a heartbeat result carrying fiscal info, a pairing-code
 * request and response, and a flat device listing view.
 */
namespace Drabeno.LocalCore.Handheld;

public sealed record HandheldHeartbeatResult(HandheldFiscalInfo Fiscal);
public sealed record HandheldPairingCodeRequest(string Name);
public sealed record HandheldPairingCodeResponse(string Code, string ExpiresAtUtc, string QrPayload);
/// <summary>
/// Every field is a string, including the timestamps and identifiers.
/// </summary>
public sealed record HandheldDeviceView(string Id, string Name, string TerminalId, string TerminalName,
    string LastIp, string LastSeenAtUtc, string AppVersion, string PavoSerial, string Status,
    string FiscalProfileId, string FiscalProfileHost);
