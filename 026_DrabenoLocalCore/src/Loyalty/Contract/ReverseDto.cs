/*
 * The loyalty reversal request for a return. It sends the refunded amount and the order total in
 * kuruş, so refunding 25.00 TL of a 100.00 TL order sends 2500 and 10000, with optional per-line
 * detail.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class ReverseDto
{
    [JsonPropertyName("externalSaleId")]
    public string? ExternalSaleId { get; set; }

    [JsonPropertyName("returnId")]
    public string? ReturnId { get; set; }

    [JsonPropertyName("refundedKurus")]
    public long RefundedKurus { get; set; }

    [JsonPropertyName("orderTotalKurus")]
    public long OrderTotalKurus { get; set; }

    [JsonPropertyName("industryType")]
    public string? IndustryType { get; set; }

    [JsonPropertyName("lines")]
    public List<ReverseLineDto>? Lines { get; set; }
}
