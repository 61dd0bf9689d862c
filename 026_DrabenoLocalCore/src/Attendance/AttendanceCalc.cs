namespace Drabeno.LocalCore.Attendance;

/// <summary>Mesai hesaplama girdisi: giriş/çıkış, planlanan vardiya, molalar ve ayarlar.</summary>
public sealed record AttendanceCalcInput(
    DateTimeOffset ClockIn,
    DateTimeOffset ClockOut,
    DateTimeOffset? PlannedStart,
    DateTimeOffset? PlannedEnd,
    IReadOnlyList<BreakInput> Breaks,
    AttendanceSettings Settings);

/// <summary>Tüm değerler <see cref="long"/> dakika olarak.</summary>
public sealed record AttendanceCalcResult(
    long GrossMinutes,
    long UnpaidBreakMinutes,
    long PaidBreakMinutes,
    long NetMinutes,
    long LateMinutes,
    long EarlyArrivalMinutes,
    long EarlyLeaveMinutes,
    long OvertimeMinutes);
