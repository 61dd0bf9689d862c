namespace Drabeno.CidshowSidecar;

/// <summary>
/// Current T3000 hardware state for the central office. When the cable unplugs or the box powers
/// off, the whole object is <c>Connected=false, Model=null, Serial=null, LineSignals=null</c> —
/// the wire format per the architecture decision.
/// </summary>
public sealed record HardwareSnapshot(bool? Connected, string? Model, string? Serial, int[]? LineSignals);
