/*
 * Four flat mutable classes hold a finished session summary, a finalized order, a withdrawn order
 * and daily statistics per provider code, with no logic between them. The order id is a plain
 * string shared by the two order types. Timestamps and business dates are strings, so no format is
 * checked on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

// Kiosk/QR ve çevrimiçi sipariş kanalı payload'ları (v1).

public sealed class KioskSessionCompletedV1
{
    public string? SessionId { get; set; }
    public string? TerminalId { get; set; }
    public string? State { get; set; }
    public string? Outcome { get; set; }
    public string? ServiceMode { get; set; }
    public string? Language { get; set; }
    public string? StartedAt { get; set; }
    public string? CheckoutStartedAt { get; set; }
    public string? EndedAt { get; set; }
    /// <summary>
    /// These counters and Version are non-nullable longs. A field missing from the JSON reads as 0,
    /// which cannot be told apart from a real zero, and an explicit JSON null makes
    /// System.Text.Json throw instead of reading it.
    /// </summary>
    public long ItemCount { get; set; }
    public long CartTotalMinor { get; set; }
    public long PaymentAttemptCount { get; set; }
    public long DeclineCount { get; set; }
    public string? SaleId { get; set; }
    public long? QueueNo { get; set; }
    public string? LastErrorCode { get; set; }
    public long Version { get; set; }
}

public sealed class OnlineOrderFinalizedV1
{
    public string? OrderId { get; set; }
    public string? ProviderCode { get; set; }
    public string? ProviderOrderId { get; set; }
    public string? SaleId { get; set; }
    public string? FinalStatus { get; set; }
    public long? TotalMinor { get; set; }
    public long? CommissionMinor { get; set; }
    public string? PaymentOwner { get; set; }
    public string? ReceivedAt { get; set; }
    public string? AcceptedAt { get; set; }
    public string? FinalizedAt { get; set; }
}

public sealed class OnlineOrderWithdrawnV1
{
    public string? OrderId { get; set; }
    public string? WithdrawnAt { get; set; }
}

public sealed class OnlineChannelDailyStatsV1
{
    public string? ProviderCode { get; set; }
    public string? BusinessDate { get; set; }
    public long? AcceptedCount { get; set; }
    public long? AutoAcceptedCount { get; set; }
    /// <summary>
    /// This is the only floating-point field in this set of classes; the counts above it are whole
    /// numbers, and nothing ties the average to them.
    /// </summary>
    public double? AvgAcceptSeconds { get; set; }
}
