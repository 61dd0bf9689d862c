namespace Drabeno.LocalCore.Online;

/// <summary>What turns a just-printed <c>ONLINE_</c>-tagged order <c>READY</c> automatically,
/// without a shopkeeper clicking Hazır.</summary>
public static class OnlineAutoReadyMode
{
    public const string PrepTime = "PREP_TIME";  // timer-driven, after the platform-promised prep window
    public const string Kds = "KDS";
    public const string Off = "OFF";

    /// <summary>
    /// Ordinal comparison makes membership case-sensitive, so "off" is not a recognized mode.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [PrepTime, Kds, Off],
        StringComparer.Ordinal);
}
