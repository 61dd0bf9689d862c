using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>
/// Typed view of Hugin's <c>getstatus</c> response <c>data</c> envelope: the printer state, the
/// active document and the most recent documents.
/// </summary>
internal sealed record HuginStatusData(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("activeDocument")] HuginStatusDocument? ActiveDocument,
    [property: JsonPropertyName("lastDocuments")] IReadOnlyList<HuginStatusDocument> LastDocuments);

/// <summary>
/// Minimal subset of a Hugin document entry within a status response.
/// </summary>
internal sealed record HuginStatusDocument(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("documentStatus")] string DocumentStatus,
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("documentTime")] string? DocumentTime = null,
    [property: JsonPropertyName("eftPayments")] IReadOnlyList<HuginStatusEftPayment>? EftPayments = null,
    [property: JsonPropertyName("receiptNo")] string? ReceiptNo = null);

/// <summary>
/// One EFT payment within a status document; PaymentId is nullable, so a missing or null paymentId
/// deserializes without failing. Amount stays the raw string from the reply.
/// </summary>
internal sealed record HuginStatusEftPayment(
    [property: JsonPropertyName("paymentId")] long? PaymentId,
    [property: JsonPropertyName("amount")] string Amount);

/// <summary>
/// Typed view of Hugin's <c>getreport</c> response <c>data</c> envelope. Only the receipt header
/// identity is surfaced.
/// </summary>
internal sealed record HuginReportData([property: JsonPropertyName("reportHeader")] HuginReportHeader ReportHeader);

/// <summary>
/// Header identity of a report reply. ReceiptNo and ReceiptDate are kept as strings exactly as
/// sent, so leading zeros and the printer's own date format survive unparsed.
/// </summary>
internal sealed record HuginReportHeader(
    [property: JsonPropertyName("receiptNo")] string ReceiptNo,
    [property: JsonPropertyName("receiptDate")] string ReceiptDate);
