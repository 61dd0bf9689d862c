using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// Result of a standalone card refund transaction (payment-device refund, NOT a
/// fiscal sale). TransactionId correlates the EnvanterSatis receipt with the
/// master-station financial transaction.
/// </summary>
public sealed record CardRefundResult(long? TransactionId, MoneyMinor Amount, string? AuthorizationCode);
