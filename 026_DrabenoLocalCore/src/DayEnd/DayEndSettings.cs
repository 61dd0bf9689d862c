namespace Drabeno.LocalCore.DayEnd;

/// <summary>
/// Device mode + safety window. Mode: "CLOCK" or "DAY_END".
/// </summary>
public sealed record DayEndSettings(string Mode, int SafetyHour, bool BlindCount)
{
    public const string ModeClock = "CLOCK";
    public const string ModeDayEnd = "DAY_END";

    /// <summary>
    /// Clock mode, safety hour 6, cash not counted blind.
    /// </summary>
    public static readonly DayEndSettings Default = new(ModeClock, 6, false);
}
