using System.Collections.Generic;

namespace Drabeno.LocalCore.DayEnd;

/// <summary>Result of a day-end close.</summary>
/// <param name="ClosedShift">The shift that was closed.</param>
/// <param name="DayClosed">True when the day is now closed.</param>
/// <param name="ClosingId">Identifier of this close action.</param>
/// <param name="ZReport">The day-end report, if any.</param>
/// <param name="ClosedPlatforms">Codes of the platforms closed by this action.</param>
public sealed record DayEndCloseResponse(
    DayEndClosedShift ClosedShift,
    bool DayClosed,
    string ClosingId,
    DayEndZReport? ZReport,
    IReadOnlyList<string> ClosedPlatforms);
