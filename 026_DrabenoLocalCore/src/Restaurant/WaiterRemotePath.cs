namespace Drabeno.LocalCore.Restaurant;

/// <summary>Which remote exposure path(s) the waiter surface accepts.</summary>
public static class WaiterRemotePath
{
    /// <summary>
    /// The values are lowercase because Normalize trims and lower-cases its input first, so "
    /// Tunnel " matches.
    /// </summary>
    public const string Both = "both";
    public const string Tunnel = "tunnel";
    public const string Cloud = "cloud";

    /// <summary>Returns the canonical value, or null when the value is unset or
    /// unrecognised.</summary>
    public static string? Normalize(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            Both => Both,
            Tunnel => Tunnel,
            Cloud => Cloud,
            _ => null,
        };
}
