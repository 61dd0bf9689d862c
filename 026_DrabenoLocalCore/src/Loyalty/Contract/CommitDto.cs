/*
 * The loyalty commit request body. It ties an external sale and its reservation to a fiscal
 * receipt number and resends the sale snapshot in the same shape as a quote request.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

public class CommitDto
{
    [JsonPropertyName("externalSaleId")]
    public string? ExternalSaleId { get; set; }

    [JsonPropertyName("reservationId")]
    public string? ReservationId { get; set; }

    [JsonPropertyName("fiscalReceiptNo")]
    public string? FiscalReceiptNo { get; set; }

    [JsonPropertyName("snapshot")]
    public QuoteRequestDto? Snapshot { get; set; }
}
