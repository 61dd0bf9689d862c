/*
 * One outbox row as read by ClaimBatchAsync; its attempt counters drive the Dead decision and
 * backoff in MarkFailedAsync, and its string properties default to empty rather than null.
 */
namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>Çağrı ekranı outbox tablosundan okunan gönderim satırı.</summary>
public sealed class CallerDisplayOutboxRow
{
    public int AttemptCount { get; set; }

    public int MaxAttempts { get; set; }

    public string Id { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;

    public string BranchId { get; set; } = string.Empty;

    public string Command { get; set; } = string.Empty;

    public string ExternalOrderId { get; set; } = string.Empty;

    public string PayloadJson { get; set; } = string.Empty;
}
