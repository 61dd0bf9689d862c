namespace Drabeno.LocalCore.WhatsApp;

/// <summary>Kanalın kuyruk ve personel bekleyen sohbet sayaçları.</summary>
public sealed record WhatsAppChannelCounts(
    long   QueuedOutbound,
    long   FailedOutbound,
    long   NeedsStaff,
    string? LastInboundAt);
