/*
 * Records that bring an aggregator order into the restaurant core, change its status, and report
 * the ingest outcome, which gives a code and message, the created order and check identifiers,
 * whether the order was already received, and any unmapped codes.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>Aggregator sipariş girdisi.</summary>
public sealed record IngestAggregatorOrderRequest(
    string ExternalOrderId,
    string? CustomerName,
    string? CustomerPhone,
    string? DeliveryAddress,
    IReadOnlyList<AggregatorOrderLineInput> Lines);

/// <summary>Aggregator durum güncelleme isteği.</summary>
public sealed record UpdateAggregatorOrderStatusRequest(string Status);

/// <summary>Aggregator sipariş alma sonucu.</summary>
public sealed record AggregatorIngestResult(
    bool Ok,
    string Code,
    string Message,
    string? AggregatorOrderId,
    string? CheckId,
    string? CheckNo,
    string? Status,
    bool AlreadyReceived,
    string[]? UnmappedCodes)
{
    /// <summary>
    /// Sets Ok and AlreadyReceived to false and leaves every identifier and the status null, so
    /// only the code, the message and the optional unmapped codes describe the failure.
    /// </summary>
    public static AggregatorIngestResult Fail(string code, string message, string[]? unmapped = null)
        => new(false, code, message, null, null, null, null, false, unmapped);
}
