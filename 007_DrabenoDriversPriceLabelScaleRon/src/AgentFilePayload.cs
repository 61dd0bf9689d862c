using System.Text.Json.Serialization;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// Ajana gönderilen bir dosya: adı ve Base64 içeriği.
/// </summary>
public sealed record AgentFilePayload(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("contentBase64")] string ContentBase64);
