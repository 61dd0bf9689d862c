namespace Drabeno.LocalCore.Notifications;

/// <summary>輪詢排程要記的日誌種類。</summary>
public enum NotificationPollLogKind
{
    None,
    FirstFailure,
    DownSummary,
    Recovered,
}
