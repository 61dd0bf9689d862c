namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Sunucunun diğer cihazlara dağıttığı bir domain olayı ("events" dizisindeki bir öğe).
/// </summary>
public sealed record CloudSyncEvent(
    string EventId,
    long Seq,
    string TenantId,
    string StoreId,
    string AggregateType,
    string AggregateId,
    string EventType,
    int SchemaVersion,
    string OccurredAt,
    string Payload,
    string? TerminalId = null,
    long? AggregateVersion = null,
    string? CorrelationId = null,
    string? CausationId = null);
