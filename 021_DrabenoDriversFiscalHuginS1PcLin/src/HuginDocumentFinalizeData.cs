using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>Totals updated by <c>setDocumentFinalize</c>.</summary>
/// <param name="DocumentTotal">Document total.</param>
/// <param name="VatTotal">VAT total.</param>
/// <param name="CashReturn">Cash return amount.</param>
internal sealed record HuginDocumentTotals(
    [property: JsonPropertyName("documentTotal")] string DocumentTotal,
    [property: JsonPropertyName("vatTotal")] string VatTotal,
    [property: JsonPropertyName("cashReturn")] string CashReturn);

/// <summary>Request data for <c>setDocumentFinalize</c>.</summary>
/// <param name="ReceiptNo">Receipt number.</param>
/// <param name="EftPayment">EFT payment data when the receipt is paid with EFT.</param>
/// <param name="Totals">Fiscal document totals.</param>
internal sealed record HuginDocumentFinalizeData(
    [property: JsonPropertyName("receiptNo")] string ReceiptNo,
    [property: JsonPropertyName("eftPayment")] HuginEftPayment EftPayment,
    [property: JsonPropertyName("totals")] HuginDocumentTotals Totals);
