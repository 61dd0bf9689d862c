namespace Drabeno.LocalCore.DayEnd;

/// <summary>
/// Request to record a day-end report as taken.
/// </summary>
/// <param name="ConfirmNotPrinted">
/// Confirmation that the report was not printed by the system.
/// </param>
public sealed record DayEndTakeZRequest(bool ConfirmNotPrinted);
