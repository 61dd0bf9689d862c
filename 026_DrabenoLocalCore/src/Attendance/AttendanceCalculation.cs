namespace Drabeno.LocalCore.Attendance;

using System;

/// <summary>
/// A single break inside a clock-in/out pair, as input to the pure calculator.
/// </summary>
public sealed record BreakInput(DateTimeOffset Start, DateTimeOffset End, bool Paid);

/// <summary>
/// The attendance calculation is a pure static function: no DI, no
/// IO, no database.
/// </summary>
public static class AttendanceCalculation
{
    /// <summary>
    /// Floor all durations to whole minutes (never round up, no midpoint rule).
    /// </summary>
    private static long WholeMinutes(TimeSpan span) => (long)Math.Floor(span.TotalMinutes);

    /// <summary>Computes the worked-time breakdown of a clock-in/out pair.</summary>
    public static AttendanceCalcResult Compute(AttendanceCalcInput input)
    {
        var s = input.Settings;

        // A clock-out before the clock-in gives zero worked time rather than a negative value.
        var gross = WholeMinutes(input.ClockOut - input.ClockIn);
        if (gross < 0) {
            gross = 0;
        }

        var unpaidBreakMinutes = 0L;
        var paidBreakMinutes = 0L;
        if (s.BreakTrackingEnabled) {
            foreach (var b in input.Breaks) {
                var minutes = WholeMinutes(b.End - b.Start);
                // Because of flooring, a break shorter than one minute, or a reversed one, adds
                // nothing.
                if (minutes <= 0) {
                    continue;
                }

                if (b.Paid) {
                    paidBreakMinutes += minutes;
                } else {
                    unpaidBreakMinutes += minutes;
                }
            }
        }

        // Paid breaks are reported but never taken off net time.
        var net = gross - (s.UnpaidBreakDeductsNet ? unpaidBreakMinutes : 0L);
        if (net < 0) {
            net = 0;
        }

        long lateMinutes = 0;
        long earlyLeaveMinutes = 0;
        long earlyArrivalMinutes = 0;
        long overtimeMinutes = 0;

        if (input.PlannedStart is { } plannedStart) {
            var startVariance = WholeMinutes(input.ClockIn - plannedStart);
            // The tolerance only decides whether lateness counts. Past it, the full variance is
            // kept: with tolerance 5, clocking in 7 minutes late gives 7, not 2.
            if (startVariance > s.LateToleranceMinutes) {
                lateMinutes = startVariance;
            }

            var earlyStart = WholeMinutes(plannedStart - input.ClockIn);
            if (earlyStart > s.EarlyArrivalToleranceMinutes) {
                earlyArrivalMinutes = earlyStart;
            }
        }

        if (input.PlannedEnd is { } plannedEnd) {
            var endVariance = WholeMinutes(plannedEnd - input.ClockOut);
            // Early leave has no tolerance, so any whole minute before the planned end counts.
            if (endVariance > 0) {
                earlyLeaveMinutes = endVariance;
            }
        }

        if (input.PlannedStart is { } plannedStart2 && input.PlannedEnd is { } plannedEnd2) {
            // Pre-shift minutes worked before planned start (configurable bucket flags).
            long preShiftMinutes = 0;
            long postShiftMinutes = 0;

            // The early-arrival tolerance does not apply here. Any whole minute before the planned
            // start counts once either flag is set.
            if (s.CountPreShiftWork || s.EarlyArrivalCountsAsOvertime) {
                var preShift = WholeMinutes(plannedStart2 - input.ClockIn);
                if (preShift > 0) {
                    preShiftMinutes = preShift;
                }
            }

            if (s.CountPostShiftWork || s.AutoOvertimeAfterShift) {
                var postShift = WholeMinutes(input.ClockOut - plannedEnd2);
                if (postShift > 0) {
                    postShiftMinutes = postShift;
                }
            }

            overtimeMinutes = preShiftMinutes + postShiftMinutes;

            // The minimum applies to the combined total. With a 15-minute minimum, 10 pre-shift
            // plus 10 post-shift gives 20 and is kept, while 14 alone becomes 0.
            if (overtimeMinutes < s.MinOvertimeMinutes) {
                overtimeMinutes = 0;
            }
        }

        return new AttendanceCalcResult(
            gross,
            unpaidBreakMinutes,
            paidBreakMinutes,
            net,
            lateMinutes,
            earlyArrivalMinutes,
            earlyLeaveMinutes,
            overtimeMinutes);
    }
}

/// <summary>
/// Stable codes for a clock-in/out adjustment reason.
/// </summary>
public static class AdjustmentReasonCode
{
    public static readonly string[] All =
    {
        "TERMINAL_FAULT",
        "FORGOT_CLOCK_IN",
        "FORGOT_CLOCK_OUT",
        "WRONG_ACTION",
        "MANAGER_CORRECTION",
        Other,
    };

    /// <summary>Checks a code is one of the fixed set.</summary>
    public static bool IsValid(string? code) => code is not null && Array.IndexOf(All, code) >= 0;

    /// <summary>
    /// Other is a const, so it is inlined into All and its place after the array does not matter.
    /// </summary>
    public const string Other = "OTHER";
}

/// <summary>
/// Stable codes for the leave register.
/// </summary>
public static class LeaveType
{
    public static readonly string[] All =
    {
        "ANNUAL",
        "UNPAID",
        "SICK",
        "EXCUSE",
        "WEEKLY_OFF",
        "PUBLIC_HOLIDAY",
        "OTHER",
    };

    /// <summary>Checks a leave type is one of the fixed set.</summary>
    public static bool IsValid(string? code) => code is not null && Array.IndexOf(All, code) >= 0;
}
