namespace Drabeno.LocalCore.CloudSync;

/// <summary>Outcome of <see cref="CloudClockSkewLog.Decide"/>: which line to log, if any.</summary>
public sealed record ClockSkewLogDecision(ClockSkewLogKind Kind, double SkewSeconds, double? PreviousSkewSeconds, long Count, TimeSpan Duration)
{
    /// <summary>No line to emit.</summary>
    public static readonly ClockSkewLogDecision None = new(ClockSkewLogKind.None, 0, null, 0, TimeSpan.Zero);
}
