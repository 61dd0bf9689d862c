using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>Cancellation result returned by <c>setDocumentCancel</c>.</summary>
/// <param name="DocumentStatus">Hugin document status.</param>
/// <param name="EDocumentNo">Hugin document number.</param>
/// <param name="ReceiptNo">Receipt number.</param>
internal sealed record HuginCancelData(
    [property: JsonPropertyName("documentStatus")] string? DocumentStatus,
    [property: JsonPropertyName("eDocumentNo")] string? EDocumentNo,
    [property: JsonPropertyName("receiptNo")] string? ReceiptNo)
{
    /// <summary>Returns the fiscal number to print on the cancellation receipt.</summary>
    public string? Number => string.IsNullOrWhiteSpace(EDocumentNo) ? ReceiptNo : EDocumentNo;
}
