using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class ReverseLineDto
{
    [JsonPropertyName("lineId")]
    public string? LineId { get; set; }

    [JsonPropertyName("refundKurus")]
    public long RefundKurus { get; set; }
}
