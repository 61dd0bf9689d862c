namespace Drabeno.LocalCore.Bridge;

/// <summary>Cloud-side waiter liveness probe, injectable so it is testable.</summary>
public interface IWaiterCloudProbe
{
    /// <summary>
    /// Detail comes back alongside Ok whether the probe passed or not.
    /// </summary>
    Task<(bool Ok, string Detail)> ProbeAsync(string cloudBaseUrl, CancellationToken ct);
}
