namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// The shared WhatsApp connection snapshot: supervisor state, restart
/// bookkeeping, the last remote state reported by the sidecar and the bridge
/// target. This record carries no UI strings.
/// </summary>
public sealed record WhatsAppSidecarSnapshot(
    string State,
    DateTimeOffset StateSince,
    int? LastExitCode,
    int RestartCount,
    WhatsAppSidecarRemoteState? Remote,
    WhatsAppBridgeTarget Target);
