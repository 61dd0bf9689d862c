namespace Drabeno.LocalCore.Diagnostics;

/// <summary>
/// Raw shape returned by the combined readiness probe query (one round-trip
/// instead of three).
/// </summary>
internal sealed class HealthProbeRow
{
    /// <summary>
    /// COUNT(*) results map to long. Readiness requires each to equal exactly 1.
    /// </summary>
    public long SchemaApplied { get; set; }
    public long TerminalConfigured { get; set; }
    public string? TerminalKind { get; set; }
}
