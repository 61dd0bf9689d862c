/*
 * Immutable records for client pairing codes, the device list with listener and certificate
 * details, and toggling the listener on or off.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.ClientMode;

public sealed record ClientPairingCodeRequest(string TerminalId, string Name);

public sealed record ClientPairingCodeResponse(string Code, string ExpiresAtUtc, int Port, string CertSha256);

/// <summary>
/// The last three parameters default to false, false and null, so callers may leave them out.
/// </summary>
public sealed record ClientDeviceListResponse(bool ListenerEnabled, int Port, string CertSha256, IReadOnlyList<ClientDeviceView> Devices, bool ConfiguredEnabled = false, bool RestartRequired = false, string? LanHost = null);

public sealed record ClientListenerToggleRequest(bool Enabled);
