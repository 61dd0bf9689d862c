namespace Drabeno.LocalCore.WhatsApp;

/// <summary>One inbound message/status envelope leased from the sidecar cursor.</summary>
public sealed record WhatsAppSidecarEvent(
    long Seq,
    string WaMessageId,
    string ChatKey,
    string? Phone,
    string? DisplayName,
    string? Text,
    string Kind,
    string? SentAt,
    bool FromMe
);
