/*
 * Defines the immutable result and view shapes for attendance operations: a generic outcome
 * wrapper plus the status view and clock-out summary it can carry. Each record spells out its own
 * constructor and Deconstruct, so it can be built positionally or with named arguments and taken
 * apart with tuple syntax. Instances can be copied with `with` expressions because all properties
 * are init-only. None of the types check their inputs; any validation has to happen before
 * construction.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Attendance;

/// <summary>オーケストレーター処理結果。</summary>
public sealed record AttendanceResult
{
    /// <summary>
    /// Kind gives callers a category to branch on, while Code carries the finer-grained string
    /// identifier for the same outcome.
    /// </summary>
    public AttendanceResultKind Kind { get; init; }
    public string Code { get; init; }
    public string Message { get; init; }
    /// <summary>
    /// Typed as object, so a receiver must cast it to the expected payload type; only the Ok
    /// factory supplies a value, and every failure factory leaves it null.
    /// </summary>
    public object? Data { get; init; }

    /// <summary>
    /// Parameter names are capitalised to match the properties, so named arguments read like a
    /// positional record; values are stored exactly as given, with no checks.
    /// </summary>
    public AttendanceResult(AttendanceResultKind Kind, string Code, string Message, object? Data = null)
    {
        this.Kind = Kind;
        this.Code = Code;
        this.Message = Message;
        this.Data = Data;
    }

    /// <summary>
    /// Lets callers write `var (kind, code, msg, data) = result;`, with the outputs in the same
    /// order as the constructor.
    /// </summary>
    public void Deconstruct(out AttendanceResultKind Kind, out string Code, out string Message, out object? Data)
    {
        Kind = this.Kind;
        Code = this.Code;
        Message = this.Message;
        Data = this.Data;
    }

    /// <summary>
    /// Success always gets the fixed code "OK" and an empty message. The non-nullable data
    /// parameter is only an annotation, and null is not rejected at runtime.
    /// </summary>
    public static AttendanceResult Ok(object data)
        => new(AttendanceResultKind.Ok, "OK", "", data);
    /// <summary>
    /// The failure factories differ only in the Kind they set; the caller chooses the code and
    /// message, and Data stays null.
    /// </summary>
    public static AttendanceResult Invalid(string code, string msg)
        => new(AttendanceResultKind.ValidationError, code, msg);
    public static AttendanceResult Disabled(string code, string msg)
        => new(AttendanceResultKind.Disabled, code, msg);
    public static AttendanceResult NotFound(string code, string msg)
        => new(AttendanceResultKind.NotFound, code, msg);
    public static AttendanceResult Conflict(string code, string msg)
        => new(AttendanceResultKind.Conflict, code, msg);
    public static AttendanceResult Throttled(string code, string msg)
        => new(AttendanceResultKind.Throttled, code, msg);
}

/// <summary>状態画面 ViewModel / キオスク返却 / 管理 API 共通。</summary>
public sealed record AttendanceStatusView
{
    public string EmployeeId { get; init; }
    public string FullName { get; init; }
    public string JobTitle { get; init; }
    public string? WorkState { get; init; }
    public string? SessionId { get; init; }
    /// <summary>
    /// Timestamps are kept as strings rather than DateTime values, so any formatting or parsing
    /// happens wherever the view is built or read.
    /// </summary>
    public string? ClockInAtUtc { get; init; }
    public string? PlannedStartAtUtc { get; init; }
    public string? PlannedEndAtUtc { get; init; }
    /// <summary>
    /// The minute counts are longs and are stored as passed in; this record does not derive them
    /// from the timestamps.
    /// </summary>
    public long LateMinutes { get; init; }
    public long WorkedMinutesSoFar { get; init; }
    public long BreakMinutesSoFar { get; init; }
    public bool BreakTrackingEnabled { get; init; }
    public bool EmployeeCanViewOwn { get; init; }
    public int KioskReturnSeconds { get; init; }
    public bool SoundEnabled { get; init; }
    /// <summary>
    /// The constructor keeps the list reference it receives, so a mutable list passed in is shared
    /// with the caller rather than copied.
    /// </summary>
    public IReadOnlyList<string> AllowedActions { get; init; }
    public string? Message { get; init; }
    public AttendanceClockOutSummary? ClockOut { get; init; }

    /// <summary>
    /// Only Message and ClockOut are optional and default to null. Every other value, including
    /// AllowedActions, must be supplied.
    /// </summary>
    public AttendanceStatusView(string EmployeeId, string FullName, string JobTitle, string? WorkState, string? SessionId, string? ClockInAtUtc, string? PlannedStartAtUtc, string? PlannedEndAtUtc, long LateMinutes, long WorkedMinutesSoFar, long BreakMinutesSoFar, bool BreakTrackingEnabled, bool EmployeeCanViewOwn, int KioskReturnSeconds, bool SoundEnabled, IReadOnlyList<string> AllowedActions, string? Message = null, AttendanceClockOutSummary? ClockOut = null)
    {
        this.EmployeeId = EmployeeId;
        this.FullName = FullName;
        this.JobTitle = JobTitle;
        this.WorkState = WorkState;
        this.SessionId = SessionId;
        this.ClockInAtUtc = ClockInAtUtc;
        this.PlannedStartAtUtc = PlannedStartAtUtc;
        this.PlannedEndAtUtc = PlannedEndAtUtc;
        this.LateMinutes = LateMinutes;
        this.WorkedMinutesSoFar = WorkedMinutesSoFar;
        this.BreakMinutesSoFar = BreakMinutesSoFar;
        this.BreakTrackingEnabled = BreakTrackingEnabled;
        this.EmployeeCanViewOwn = EmployeeCanViewOwn;
        this.KioskReturnSeconds = KioskReturnSeconds;
        this.SoundEnabled = SoundEnabled;
        this.AllowedActions = AllowedActions;
        this.Message = Message;
        this.ClockOut = ClockOut;
    }

    /// <summary>
    /// Unpacking requires all eighteen targets in constructor order, though discards (`_`) can
    /// stand in for unwanted ones.
    /// </summary>
    public void Deconstruct(out string EmployeeId, out string FullName, out string JobTitle, out string? WorkState, out string? SessionId, out string? ClockInAtUtc, out string? PlannedStartAtUtc, out string? PlannedEndAtUtc, out long LateMinutes, out long WorkedMinutesSoFar, out long BreakMinutesSoFar, out bool BreakTrackingEnabled, out bool EmployeeCanViewOwn, out int KioskReturnSeconds, out bool SoundEnabled, out IReadOnlyList<string> AllowedActions, out string? Message, out AttendanceClockOutSummary? ClockOut)
    {
        EmployeeId = this.EmployeeId;
        FullName = this.FullName;
        JobTitle = this.JobTitle;
        WorkState = this.WorkState;
        SessionId = this.SessionId;
        ClockInAtUtc = this.ClockInAtUtc;
        PlannedStartAtUtc = this.PlannedStartAtUtc;
        PlannedEndAtUtc = this.PlannedEndAtUtc;
        LateMinutes = this.LateMinutes;
        WorkedMinutesSoFar = this.WorkedMinutesSoFar;
        BreakMinutesSoFar = this.BreakMinutesSoFar;
        BreakTrackingEnabled = this.BreakTrackingEnabled;
        EmployeeCanViewOwn = this.EmployeeCanViewOwn;
        KioskReturnSeconds = this.KioskReturnSeconds;
        SoundEnabled = this.SoundEnabled;
        AllowedActions = this.AllowedActions;
        Message = this.Message;
        ClockOut = this.ClockOut;
    }
}

/// <summary>退勤確定後の概況（GrossMinutes / NetMinutes / 休憩・遅刻・早退・残業）。</summary>
public sealed record AttendanceClockOutSummary
{
    public long GrossMinutes { get; init; }
    public long NetMinutes { get; init; }
    public long BreakMinutes { get; init; }
    public long LateMinutes { get; init; }
    public long EarlyLeaveMinutes { get; init; }
    public long OvertimeMinutes { get; init; }

    /// <summary>
    /// No relationship between the six values is enforced here. Negative or inconsistent numbers
    /// are stored unchanged.
    /// </summary>
    public AttendanceClockOutSummary(long GrossMinutes, long NetMinutes, long BreakMinutes, long LateMinutes, long EarlyLeaveMinutes, long OvertimeMinutes)
    {
        this.GrossMinutes = GrossMinutes;
        this.NetMinutes = NetMinutes;
        this.BreakMinutes = BreakMinutes;
        this.LateMinutes = LateMinutes;
        this.EarlyLeaveMinutes = EarlyLeaveMinutes;
        this.OvertimeMinutes = OvertimeMinutes;
    }

    /// <summary>
    /// The outputs follow constructor order, so `var (gross, net, brk, late, early, ot) = summary;`
    /// lines up with the six arguments.
    /// </summary>
    public void Deconstruct(out long GrossMinutes, out long NetMinutes, out long BreakMinutes, out long LateMinutes, out long EarlyLeaveMinutes, out long OvertimeMinutes)
    {
        GrossMinutes = this.GrossMinutes;
        NetMinutes = this.NetMinutes;
        BreakMinutes = this.BreakMinutes;
        LateMinutes = this.LateMinutes;
        EarlyLeaveMinutes = this.EarlyLeaveMinutes;
        OvertimeMinutes = this.OvertimeMinutes;
    }
}
