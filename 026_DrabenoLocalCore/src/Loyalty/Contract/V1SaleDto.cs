using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class V1SaleDto
{
    [JsonPropertyName("externalSaleId")]
    public string? ExternalSaleId { get; set; }

    [JsonPropertyName("receiptNo")]
    public string? ReceiptNo { get; set; }

    [JsonPropertyName("totalKurus")]
    public long TotalKurus { get; set; }

    [JsonPropertyName("discountKurus")]
    public long DiscountKurus { get; set; }

    [JsonPropertyName("closedAt")]
    public string? ClosedAt { get; set; }
}
