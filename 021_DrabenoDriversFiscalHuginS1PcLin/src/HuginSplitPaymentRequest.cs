using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>Request body for <c>eftInit</c>.</summary>
/// <param name="Amount">Split amount in Hugin decimal format.</param>
/// <param name="DetailedResponse">Whether to include additional terminal response fields.</param>
internal sealed record HuginSplitPaymentRequest(
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("detailedResponse")] bool? DetailedResponse);
