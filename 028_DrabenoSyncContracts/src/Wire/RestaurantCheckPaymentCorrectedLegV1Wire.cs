namespace Drabeno.Sync.Contracts.Wire;

using System.Text.Json.Serialization;

// -------------------------------------------- CheckPaymentCorrected leg wire (v1)

/// <summary>
/// One computed line inside a <c>restaurant.check.payment.corrected.v1</c> payload, with the camelCase
/// wire shape <c>{id, method, tenderedMinor, changeMinor, externallyCollected}</c>.
/// </summary>
public sealed record RestaurantCheckPaymentCorrectedLegV1Wire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("tenderedMinor")] long TenderedMinor,
    [property: JsonPropertyName("changeMinor")] long ChangeMinor,
    [property: JsonPropertyName("externallyCollected")] bool ExternallyCollected);
