using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// The opaque activeDocument payload of a DEVICE_PROCESSING heartbeat. DocumentId
/// resolves the durable bank sale on the gateway; CollectedEft lists method-1
/// (kart/EFT) amounts already charged for an in-flight sale.
/// DeviceTransactionId/CollectedCash/DeviceProcessing/DeviceSince mirror the
/// DeviceHeartbeatResult.ActiveDocument payload keys.
/// </summary>
public sealed record ActiveFiscalDocument(
    string DocumentId,
    bool PrintStarted,
    string DocumentTime,
    IReadOnlyList<MoneyMinor> CollectedEft,
    string? DeviceTransactionId = null,
    IReadOnlyList<MoneyMinor>? CollectedCash = null,
    bool DeviceProcessing = false,
    DateTimeOffset? DeviceSince = null)
{
    /// <summary>
    /// Whether the device reported collected CASH amounts whose bank side now
    /// carries a manual-reconciliation requirement.
    /// </summary>
    public bool HasCollectedCash => CollectedCash is { Count: > 0 };
}
