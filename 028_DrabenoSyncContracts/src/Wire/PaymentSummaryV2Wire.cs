using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Wire;

/// <summary>
/// Pinned record for a payment-tender entry of a sale ticket envelope.
/// Reports the payment method and total amount applied for the
/// transaction.
/// </summary>
public sealed record PaymentSummaryV2Wire(
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("amount")] long Amount);
