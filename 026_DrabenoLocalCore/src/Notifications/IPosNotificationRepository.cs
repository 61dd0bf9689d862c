namespace Drabeno.LocalCore.Notifications;

/// <summary>Terminal-scoped notification store (see <see cref="PosNotificationRepository"/>).</summary>
public interface IPosNotificationRepository
{
    Task<long> GetCursorAsync(CancellationToken ct);
    Task SetCursorAsync(long value, DateTimeOffset now, CancellationToken ct);
    Task UpsertFromServerAsync(IEnumerable<ServerNotificationItem> items, DateTimeOffset now, CancellationToken ct);
    Task<IReadOnlyList<PosNotification>> GetNonDismissedAsync(CancellationToken ct);
    Task<IReadOnlyList<PosNotification>> GetHistoryAsync(DateTimeOffset since, int limit, CancellationToken ct);
    Task MarkSeenAsync(string id, DateTimeOffset now, CancellationToken ct);
    Task MarkAckAsync(string id, DateTimeOffset now, CancellationToken ct);
    Task MarkDismissedAsync(string id, CancellationToken ct);
    Task MarkSyncedAsync(string id, bool delivered, bool seen, bool ack, CancellationToken ct);
    Task<IReadOnlyList<PendingNotificationSync>> GetPendingSyncAsync(CancellationToken ct);
}
