/*
 * Holds the string codes shared by the attendance code: work states, session statuses, punch event
 * types and punch sources. It also defines the result kinds an attendance operation can report,
 * and a PIN protector contract.
 */
namespace Drabeno.LocalCore.Attendance;

/// <summary>Session state machine: OFF_WORK ⇄ WORKING ⇄ ON_BREAK.</summary>
public static class WorkState
{
    public const string OffWork = "OFF_WORK";
    public const string Working = "WORKING";
    public const string OnBreak = "ON_BREAK";
}

public static class SessionStatus
{
    public const string Open = "OPEN";
    public const string Closed = "CLOSED";
    public const string MissingClockOut = "MISSING_CLOCK_OUT";
    public const string Manual = "MANUAL";
}

public static class AttendanceEventType
{
    public const string ClockIn = "CLOCK_IN";
    public const string ClockOut = "CLOCK_OUT";
    public const string BreakStart = "BREAK_START";
    public const string BreakEnd = "BREAK_END";
}

public static class AttendanceSource
{
    public const string PinTerminal = "PIN_TERMINAL";
    public const string Pos = "POS";
    public const string Manager = "MANAGER";
    public const string System = "SYSTEM";
    public const string Import = "IMPORT";
}

public enum AttendanceResultKind
{
    Ok,
    ValidationError,
    Disabled,
    NotFound,
    Conflict,
    Throttled,
}

public interface IAttendancePinProtector
{
    /// <summary>
    /// The other three methods take a normalized PIN, so Normalize comes first, using the branch's
    /// required PIN length. ComputeLookup also mixes in the tenant id.
    /// </summary>
    string Normalize(string pin, int requiredLength);
    string ComputeLookup(string tenantId, string normalizedPin);
    string Hash(string normalizedPin);
    bool Verify(string hash, string normalizedPin);
}
