namespace Drabeno.LocalCore.Kiosk;

/// <summary>Describes a terminal's current screen for the terminal health report.</summary>
public interface ITerminalHealthReporter
{
    Task<string> DescribeAsync(CancellationToken ct);
}
