/*
 * Immutable records for a day-end settings update, a day window of UTC start instants, and a
 * runtime snapshot holding those starts as strings.
 */
using System;

namespace Drabeno.LocalCore.DayEnd;

public sealed record UpdateDayEndSettingsRequest(string Mode, int SafetyHour, bool BlindCount);
/// <summary>
/// PreviousStartUtc is nullable, so a window can exist with no earlier day start.
/// </summary>
public sealed record DayEndWindow(DateTimeOffset CurrentStartUtc, DateTimeOffset? PreviousStartUtc);
public sealed record DayEndRuntime(string Mode, int SafetyHour, bool BlindCount,
    string CurrentDayStartUtc, string? PreviousDayStartUtc);
