using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>Request body for <c>eftRefund</c>.</summary>
/// <param name="Amount">Refund amount in Hugin decimal format.</param>
/// <param name="AcquirerId">Acquirer ID reported by the EFT terminal.</param>
/// <param name="BankReferenceNo">Reference number of the original payment transaction.</param>
internal sealed record HuginRefundRequest(
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("acquirerId")] int AcquirerId,
    [property: JsonPropertyName("bankReferenceNo")] string BankReferenceNo);
