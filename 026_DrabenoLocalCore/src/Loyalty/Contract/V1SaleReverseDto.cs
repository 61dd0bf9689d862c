using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class V1SaleReverseDto
{
    [JsonPropertyName("externalSaleId")]
    public string? ExternalSaleId { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
