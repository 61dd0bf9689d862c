/*
 * Carries settings as plain properties with no logic; the serial number and latency are fixed once
 * initialized, while the flags below stay settable afterwards.
 */
namespace Drabeno.Drivers.Fiscal.Mock;

public sealed class MockFiscalOptions
{
    public string SerialNumber { get; init; } = "MOCK000000001";
    public int LatencyMs { get; init; }
    /// <summary>
    /// Each of these flags defaults to false until set.
    /// </summary>
    public bool FailOnComplete { get; set; }
    public bool FailUnmapped { get; set; }
    public bool UnmappedAfterIssuing { get; set; }
    public bool TimeoutOnComplete { get; set; }
    public bool SimulateDisconnected { get; set; }
    public bool RecoverUncertain { get; set; }
    public bool RecoverReportsCancelled { get; set; }
    public bool DeclareDocumentIdBeforeCompletion { get; set; }
}
