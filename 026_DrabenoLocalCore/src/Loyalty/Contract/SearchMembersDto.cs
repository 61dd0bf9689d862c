using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class SearchMembersDto
{
    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("externalId")]
    public string? ExternalId { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("cardBarcode")]
    public string? CardBarcode { get; set; }

    [JsonPropertyName("loyaltyQr")]
    public string? LoyaltyQr { get; set; }
}
