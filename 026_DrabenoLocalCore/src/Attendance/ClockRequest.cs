namespace Drabeno.LocalCore.Attendance;

/// <summary>Clock-in/out 入參</summary>
/// <param name="Pin">POS PIN（PIN 認證策略，MVP 限定）</param>
/// <param name="DeviceTime">裝置本機時間（ISO 8601）；null = 用 server time</param>
/// <param name="IdempotencyKey">client 產生的 uuid + 操作類型（10s 內網絡抖動重送 → 重複事件）</param>
/// <param name="BreakType">Clock-out 時填 'regular' | 'mealBreak'（v1.6.5 新增；Clock-in 給 null）</param>
public sealed record ClockRequest(
    string Pin,
    string? DeviceTime = null,
    string? IdempotencyKey = null,
    string? BreakType = null);
