/*
 * Holds the attendance configuration as one immutable record; the calculator reads its break,
 * tolerance and overtime fields, such as the late tolerance and the minimum overtime.
 */
namespace Drabeno.LocalCore.Attendance;

/// <summary>
/// Minute tolerances are strict thresholds: a clock-in 5 minutes late with LateToleranceMinutes 5
/// is not late, while 6 minutes late records 6.
/// </summary>
public sealed record AttendanceSettings(
    bool AttendanceEnabled,
    bool BreakTrackingEnabled,
    int PinLength,
    int LateToleranceMinutes,
    int EarlyArrivalToleranceMinutes,
    bool EarlyArrivalCountsAsOvertime,
    bool AutoOvertimeAfterShift,
    int MinOvertimeMinutes,
    bool CountPreShiftWork,
    bool CountPostShiftWork,
    bool UnpaidBreakDeductsNet,
    int? BreakLimitMinutes,
    bool AutoCloseBreakOnClockOut,
    bool MissingClockOutAlert,
    int TerminalAutoLockSeconds,
    bool EmployeeCanViewOwn,
    int KioskReturnSeconds,
    bool AllowCrossBranch,
    bool SoundEnabled,
    int MaxFailedPinAttempts,
    int PinLockoutSeconds)
{
    /// <summary>
    /// With these defaults breaks are ignored, and clocking out 20 minutes after planned end yields
    /// 20 overtime minutes, while 10 minutes yields 0 because it is below 15.
    /// </summary>
    public static AttendanceSettings Defaults { get; } = new(
        AttendanceEnabled: false, BreakTrackingEnabled: false, PinLength: 4,
        LateToleranceMinutes: 5, EarlyArrivalToleranceMinutes: 5,
        EarlyArrivalCountsAsOvertime: false, AutoOvertimeAfterShift: false,
        MinOvertimeMinutes: 15, CountPreShiftWork: false, CountPostShiftWork: true,
        UnpaidBreakDeductsNet: true, BreakLimitMinutes: null,
        AutoCloseBreakOnClockOut: false, MissingClockOutAlert: true,
        TerminalAutoLockSeconds: 20, EmployeeCanViewOwn: true,
        KioskReturnSeconds: 3, AllowCrossBranch: false, SoundEnabled: true,
        MaxFailedPinAttempts: 5, PinLockoutSeconds: 30);
}
