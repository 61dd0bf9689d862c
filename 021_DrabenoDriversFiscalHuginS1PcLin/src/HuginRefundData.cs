using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>Response data from <c>eftRefund</c>.</summary>
/// <param name="TransactionId">Terminal transaction ID.</param>
/// <param name="AcquirerId">Acquirer ID reported by the EFT terminal.</param>
/// <param name="Amount">Refund amount.</param>
/// <param name="AuthorizationCode">Provider authorization code.</param>
internal sealed record HuginRefundData(
    [property: JsonPropertyName("transactionId")] long? TransactionId,
    [property: JsonPropertyName("acquirerId")] int? AcquirerId,
    [property: JsonPropertyName("amount")] string? Amount,
    [property: JsonPropertyName("authorizationCode")] string? AuthorizationCode);
