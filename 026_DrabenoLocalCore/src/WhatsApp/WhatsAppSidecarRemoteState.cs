namespace Drabeno.LocalCore.WhatsApp;

/// <summary>WhatsApp sidecar'ının bildirdiği bağlantı durumu.</summary>
public sealed record WhatsAppSidecarRemoteState(
    string State,
    string Since,
    bool HasQr,
    string? PairingCode,
    string? LinkMethod,
    int? LastDisconnectCode,
    string? LastError,
    string? ConnectedSince,
    string? AccountPhone,
    int InboxPending,
    int InboxDropped,
    string? SidecarVersion);
