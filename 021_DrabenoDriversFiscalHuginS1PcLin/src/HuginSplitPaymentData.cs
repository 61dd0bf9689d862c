using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>Response data from <c>eftInit</c>.</summary>
/// <param name="TransactionId">Terminal transaction ID.</param>
/// <param name="Amount">Authorized amount.</param>
/// <param name="AuthorizationCode">Provider authorization code.</param>
/// <param name="AdditionalData">Additional EFT data.</param>
internal sealed record HuginSplitPaymentData(
    [property: JsonPropertyName("transactionId")] long? TransactionId,
    [property: JsonPropertyName("amount")] string? Amount,
    [property: JsonPropertyName("authorizationCode")] string? AuthorizationCode,
    [property: JsonPropertyName("additionalData")] HuginEftAdditionalData AdditionalData);
