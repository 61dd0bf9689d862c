/*
 * Immutable records carrying a terminal's fiscal, label-scale and network-outage counters, plus an
 * update directive whose time window can be tested against a given instant.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Licensing;

public sealed record FiscalCapabilityHeartbeat(
    bool IntegrationEnabled,
    IReadOnlyList<string> Providers,
    bool DeviceForTerminal,
    int Receipts30d,
    int NonFiscalSales30d,
    int MockSales30d,
    int FailedSales30d,
    DateTimeOffset? LastReceiptAtUtc,
    DateTimeOffset? LastDeviceTestOkAtUtc);

public sealed record ScaleCapabilityHeartbeat(
    int LabelScales,
    IReadOnlyList<string> LabelScaleVendors,
    bool WeightedBarcode,
    bool OnlineScale,
    int WeighedLines30d);

public sealed record NetworkOutageHeartbeat(
    int Count7d,
    int Seconds7d,
    int Count30d,
    int Seconds30d,
    DateTimeOffset? LastStartedAtUtc,
    string? LastCause,
    bool Ongoing);

public sealed record UpdateDirective(
    Guid CommandId,
    string TargetVersion,
    string Mode,
    DateTimeOffset WindowStartUtc,
    DateTimeOffset WindowEndUtc)
{
    /// <summary>
    /// Both bounds are inclusive, so an instant exactly equal to WindowStartUtc or WindowEndUtc
    /// counts as inside; DateTimeOffset comparison uses the absolute UTC instant, so differing
    /// offsets do not change the result.
    /// </summary>
    public bool IsWithinWindow(DateTimeOffset at) =>
        at >= WindowStartUtc && at <= WindowEndUtc;
}
