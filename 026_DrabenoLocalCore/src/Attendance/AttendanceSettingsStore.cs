/*
 * Keeps one row of attendance settings per branch in branch_attendance_settings, using Dapper.
 * LoadAsync reads the row into the private SettingsRow and converts it to an AttendanceSettings.
 * It turns integer flags into booleans and returns AttendanceSettings.Defaults when the branch has
 * no row. SaveAsync works the other way: it writes booleans as 1 or 0 and upserts on branch_id,
 * setting updated_at to the time the caller passes in. Both methods hand the optional transaction
 * and the cancellation token to the command, so a load or save can run inside a caller's
 * transaction.
 */
using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Attendance;

/// <summary>Per-branch attendance settings.</summary>
public static class AttendanceSettingsStore
{
    /// <summary>
    /// Returns the settings stored for branchId, or the defaults when nothing is stored. tx may be
    /// null to run outside a transaction, and ct cancels the query.
    /// </summary>
    public static async Task<AttendanceSettings> LoadAsync(
        IDbConnection conn, IDbTransaction? tx, string branchId, CancellationToken ct)
    {
        // Each alias equals a SettingsRow property name because Dapper fills the row by matching
        // names. If one side is renamed without the other, that property stays at zero.
        const string sql = """
            SELECT attendance_enabled AS AttendanceEnabled, break_tracking_enabled AS BreakTrackingEnabled,
                   pin_length AS PinLength, late_tolerance_minutes AS LateToleranceMinutes,
                   early_arrival_tolerance_minutes AS EarlyArrivalToleranceMinutes,
                   early_arrival_counts_as_overtime AS EarlyArrivalCountsAsOvertime,
                   auto_overtime_after_shift AS AutoOvertimeAfterShift,
                   min_overtime_minutes AS MinOvertimeMinutes,
                   count_pre_shift_work AS CountPreShiftWork, count_post_shift_work AS CountPostShiftWork,
                   unpaid_break_deducts_net AS UnpaidBreakDeductsNet, break_limit_minutes AS BreakLimitMinutes,
                   auto_close_break_on_clock_out AS AutoCloseBreakOnClockOut,
                   missing_clock_out_alert AS MissingClockOutAlert,
                   terminal_auto_lock_seconds AS TerminalAutoLockSeconds,
                   employee_can_view_own AS EmployeeCanViewOwn, kiosk_return_seconds AS KioskReturnSeconds,
                   allow_cross_branch AS AllowCrossBranch, sound_enabled AS SoundEnabled,
                   max_failed_pin_attempts AS MaxFailedPinAttempts, pin_lockout_seconds AS PinLockoutSeconds
              FROM branch_attendance_settings
             WHERE branch_id=@BranchId
            """;
        // QuerySingleOrDefaultAsync gives null for no rows and throws for more than one. The ON
        // CONFLICT (branch_id) upsert in SaveAsync needs branch_id to be unique, so at most one
        // row can match.
        var row = await conn.QuerySingleOrDefaultAsync<SettingsRow>(
            new CommandDefinition(sql, new { BranchId = branchId }, tx, cancellationToken: ct));
        // A branch that was never saved reads as AttendanceSettings.Defaults instead of null.
        if (row is null) return AttendanceSettings.Defaults;
        // The arguments are positional and must follow the constructor's order. Flags map nonzero
        // to true (1 or 2 give true, 0 gives false). Counts are narrowed from long with (int). A
        // NULL break limit stays null, while 45 stays 45. A new setting needs a column alias, a
        // SettingsRow property and an argument in the matching slot here.
        return new AttendanceSettings(
            row.AttendanceEnabled != 0, row.BreakTrackingEnabled != 0,
            (int)row.PinLength, (int)row.LateToleranceMinutes, (int)row.EarlyArrivalToleranceMinutes,
            row.EarlyArrivalCountsAsOvertime != 0, row.AutoOvertimeAfterShift != 0,
            (int)row.MinOvertimeMinutes, row.CountPreShiftWork != 0, row.CountPostShiftWork != 0,
            row.UnpaidBreakDeductsNet != 0, row.BreakLimitMinutes is long v ? (int)v : null,
            row.AutoCloseBreakOnClockOut != 0, row.MissingClockOutAlert != 0,
            (int)row.TerminalAutoLockSeconds, row.EmployeeCanViewOwn != 0, (int)row.KioskReturnSeconds,
            row.AllowCrossBranch != 0, row.SoundEnabled != 0,
            (int)row.MaxFailedPinAttempts, (int)row.PinLockoutSeconds);
    }

    /// <summary>
    /// Creates or overwrites the branch's row from s and sets updated_at to now. It returns
    /// Dapper's task without awaiting it, so database errors surface where the caller awaits.
    /// </summary>
    public static Task SaveAsync(
        IDbConnection conn, IDbTransaction? tx, string branchId, AttendanceSettings s,
        DateTimeOffset now, CancellationToken ct)
    {
        // On a second save for the same branch, the insert conflicts on branch_id. Every other
        // column, updated_at included, is then replaced, so the stored row reflects the last s
        // saved.
        const string sql = """
            INSERT INTO branch_attendance_settings
              (branch_id, attendance_enabled, break_tracking_enabled, pin_length,
               late_tolerance_minutes, early_arrival_tolerance_minutes, early_arrival_counts_as_overtime,
               auto_overtime_after_shift, min_overtime_minutes, count_pre_shift_work, count_post_shift_work,
               unpaid_break_deducts_net, break_limit_minutes, auto_close_break_on_clock_out,
               missing_clock_out_alert, terminal_auto_lock_seconds, employee_can_view_own,
               kiosk_return_seconds, allow_cross_branch, sound_enabled, max_failed_pin_attempts,
               pin_lockout_seconds, updated_at)
            VALUES
              (@BranchId, @AttendanceEnabled, @BreakTrackingEnabled, @PinLength,
               @LateToleranceMinutes, @EarlyArrivalToleranceMinutes, @EarlyArrivalCountsAsOvertime,
               @AutoOvertimeAfterShift, @MinOvertimeMinutes, @CountPreShiftWork, @CountPostShiftWork,
               @UnpaidBreakDeductsNet, @BreakLimitMinutes, @AutoCloseBreakOnClockOut,
               @MissingClockOutAlert, @TerminalAutoLockSeconds, @EmployeeCanViewOwn,
               @KioskReturnSeconds, @AllowCrossBranch, @SoundEnabled, @MaxFailedPinAttempts,
               @PinLockoutSeconds, @Now)
            ON CONFLICT (branch_id) DO UPDATE SET
               attendance_enabled=excluded.attendance_enabled,
               break_tracking_enabled=excluded.break_tracking_enabled,
               pin_length=excluded.pin_length,
               late_tolerance_minutes=excluded.late_tolerance_minutes,
               early_arrival_tolerance_minutes=excluded.early_arrival_tolerance_minutes,
               early_arrival_counts_as_overtime=excluded.early_arrival_counts_as_overtime,
               auto_overtime_after_shift=excluded.auto_overtime_after_shift,
               min_overtime_minutes=excluded.min_overtime_minutes,
               count_pre_shift_work=excluded.count_pre_shift_work,
               count_post_shift_work=excluded.count_post_shift_work,
               unpaid_break_deducts_net=excluded.unpaid_break_deducts_net,
               break_limit_minutes=excluded.break_limit_minutes,
               auto_close_break_on_clock_out=excluded.auto_close_break_on_clock_out,
               missing_clock_out_alert=excluded.missing_clock_out_alert,
               terminal_auto_lock_seconds=excluded.terminal_auto_lock_seconds,
               employee_can_view_own=excluded.employee_can_view_own,
               kiosk_return_seconds=excluded.kiosk_return_seconds,
               allow_cross_branch=excluded.allow_cross_branch,
               sound_enabled=excluded.sound_enabled,
               max_failed_pin_attempts=excluded.max_failed_pin_attempts,
               pin_lockout_seconds=excluded.pin_lockout_seconds,
               updated_at=excluded.updated_at
            """;
        // Booleans go in as 1 or 0, which LoadAsync reads back with != 0. The projected
        // s.BreakLimitMinutes keeps the name @BreakLimitMinutes, so a null binds as NULL and loads
        // back as null.
        return conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            BranchId = branchId,
            AttendanceEnabled = s.AttendanceEnabled ? 1 : 0,
            BreakTrackingEnabled = s.BreakTrackingEnabled ? 1 : 0,
            PinLength = s.PinLength,
            LateToleranceMinutes = s.LateToleranceMinutes,
            EarlyArrivalToleranceMinutes = s.EarlyArrivalToleranceMinutes,
            EarlyArrivalCountsAsOvertime = s.EarlyArrivalCountsAsOvertime ? 1 : 0,
            AutoOvertimeAfterShift = s.AutoOvertimeAfterShift ? 1 : 0,
            MinOvertimeMinutes = s.MinOvertimeMinutes,
            CountPreShiftWork = s.CountPreShiftWork ? 1 : 0,
            CountPostShiftWork = s.CountPostShiftWork ? 1 : 0,
            UnpaidBreakDeductsNet = s.UnpaidBreakDeductsNet ? 1 : 0,
            s.BreakLimitMinutes,
            AutoCloseBreakOnClockOut = s.AutoCloseBreakOnClockOut ? 1 : 0,
            MissingClockOutAlert = s.MissingClockOutAlert ? 1 : 0,
            TerminalAutoLockSeconds = s.TerminalAutoLockSeconds,
            EmployeeCanViewOwn = s.EmployeeCanViewOwn ? 1 : 0,
            KioskReturnSeconds = s.KioskReturnSeconds,
            AllowCrossBranch = s.AllowCrossBranch ? 1 : 0,
            SoundEnabled = s.SoundEnabled ? 1 : 0,
            MaxFailedPinAttempts = s.MaxFailedPinAttempts,
            PinLockoutSeconds = s.PinLockoutSeconds,
            Now = now,
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// The raw shape of one row: integer columns arrive as long and are converted in LoadAsync.
    /// Only BreakLimitMinutes is nullable.
    /// </summary>
    private sealed class SettingsRow
    {
        public long AttendanceEnabled { get; set; }
        public long BreakTrackingEnabled { get; set; }
        public long PinLength { get; set; }
        public long LateToleranceMinutes { get; set; }
        public long EarlyArrivalToleranceMinutes { get; set; }
        public long EarlyArrivalCountsAsOvertime { get; set; }
        public long AutoOvertimeAfterShift { get; set; }
        public long MinOvertimeMinutes { get; set; }
        public long CountPreShiftWork { get; set; }
        public long CountPostShiftWork { get; set; }
        public long UnpaidBreakDeductsNet { get; set; }
        public long? BreakLimitMinutes { get; set; }
        public long AutoCloseBreakOnClockOut { get; set; }
        public long MissingClockOutAlert { get; set; }
        public long TerminalAutoLockSeconds { get; set; }
        public long EmployeeCanViewOwn { get; set; }
        public long KioskReturnSeconds { get; set; }
        public long AllowCrossBranch { get; set; }
        public long SoundEnabled { get; set; }
        public long MaxFailedPinAttempts { get; set; }
        public long PinLockoutSeconds { get; set; }
    }
}
