/*
 * One log line chosen by NotificationPollSchedule: its kind, failure count, outage minutes and
 * trimmed exception type and message.
 */
namespace Drabeno.LocalCore.Notifications;

/// <summary>輪詢排程決定要記的一行日誌（None＝不記）。</summary>
public readonly record struct NotificationPollLogDecision(
    NotificationPollLogKind Kind,
    int Attempts,
    int Minutes,
    string? ExceptionType,
    string? Message)
{
    public static readonly NotificationPollLogDecision None =
        new(NotificationPollLogKind.None, 0, 0, null, null);
}
