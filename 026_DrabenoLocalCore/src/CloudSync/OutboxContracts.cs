namespace Drabeno.LocalCore.CloudSync;

/// <summary>Outbox kuyrugundaki bir satir. PayloadJson ham olay zarfi.</summary>
public sealed class OutboxRow
{
    /// <summary>
    /// The string properties default to empty, so only the nullable ones can hold null on a new
    /// row.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// SeqRange bounds are compared against this value.
    /// </summary>
    public long Seq { get; set; }
    public string? TerminalId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string AggregateType { get; set; } = string.Empty;
    public string AggregateId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public int SchemaVersion { get; set; }
    public long? AggregateVersion { get; set; }
    public string PayloadJson { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int AttemptCount { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string? LastError { get; set; }
    public string? FailureCategory { get; set; }
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string? OccurredAt { get; set; }
}

/// <summary>[from..to] seq araligi.</summary>
public sealed record SeqRange(long FromSeq, long ToSeq);

/// <summary>Yeniden gonder sonucu: tekrar kuyruga alinan, zaten kuyrukta olan,
/// DEAD oldugu icin atlanan ve aralikta eslesen satir sayilari.</summary>
public sealed record ResendRangeResult(long Requeued, long AlreadyQueued, long SkippedDead, long Matched);

/// <summary>Kasa tarafinda outbox derinligi ve son gonderim durumu.</summary>
public sealed record OutboxHealth(
    long PendingCount,
    long DeadCount,
    double? OldestPendingAgeSeconds,
    string PushCursor,
    string? LastSuccessAt,
    string? LastError);
