/*
 * String codes for the state of a day-end Z report, with a check for which codes count as final.
 */
namespace Drabeno.LocalCore.DayEnd;

public static class DayEndZStatus
{
    public const string Pending = "PENDING";
    public const string Running = "RUNNING";
    public const string Taken = "TAKEN";
    public const string TakenManually = "TAKEN_MANUALLY";
    public const string Failed = "FAILED";
    public const string Uncertain = "UNCERTAIN";
    /// <summary>
    /// IsDone treats NoDevice as final but not Failed or Uncertain, and matches only these exact,
    /// case-sensitive strings.
    /// </summary>
    public const string NoDevice = "NO_DEVICE";

    /// <summary>Whether the Z is in a final state.</summary>
    public static bool IsDone(string status) =>
        status is Taken or TakenManually or NoDevice;
}
