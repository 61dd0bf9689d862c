using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Finansal Belge (aka Offline Queue Item) in PosTransactionList response
///</summary>
public sealed record PavoFinancialDocument(
    [property: JsonPropertyName("InvoiceNo")] string? InvoiceNo,
    [property: JsonPropertyName("DocumentNo")] string? DocumentNo);
