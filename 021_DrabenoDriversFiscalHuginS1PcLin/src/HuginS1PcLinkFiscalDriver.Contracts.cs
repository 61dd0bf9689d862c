/*
 * Immutable records that define the JSON body of a document finalize request, with
 * JsonPropertyName fixing each wire name. HuginDocumentFinalizeRequest nests lists of items and
 * payments with a totals block, and the totals carry their own discount list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>
/// Amount, quantity and unit price are strings, so number formatting is left to whoever builds the
/// record; only the VAT rate is an int.
/// </summary>
internal sealed record HuginFinalizeItem(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("vatRate")] int VatRate,
    [property: JsonPropertyName("quantity")] string Quantity,
    [property: JsonPropertyName("unitPrice")] string UnitPrice);

/// <summary>
/// DetailedResponse is nullable, so its JSON output for null depends on the serializer options in
/// use.
/// </summary>
internal sealed record HuginFinalizePayment(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("detailedResponse")] bool? DetailedResponse);

internal sealed record HuginEftAdditionalData(
    [property: JsonPropertyName("acquirerId")] int? AcquirerId,
    [property: JsonPropertyName("bankReferenceNo")] string BankReferenceNo);

/// <summary>
/// Card payment data with an authorization code and a nested additional-data object whose acquirer
/// id may be null.
/// </summary>
internal sealed record HuginEftPayment(
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("authorizationCode")] string AuthorizationCode,
    [property: JsonPropertyName("additionalData")] HuginEftAdditionalData AdditionalData);

internal sealed record HuginFinalizeDiscount(
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("note")] string Note);

/// <summary>
/// Holds document and net totals as given, with no check between them and the discounts.
/// </summary>
internal sealed record HuginFinalizeTotals(
    [property: JsonPropertyName("documentTotal")] string DocumentTotal,
    [property: JsonPropertyName("discounts")] IReadOnlyList<HuginFinalizeDiscount> Discounts,
    [property: JsonPropertyName("netTotal")] string NetTotal);

/// <summary>
/// Renaming these C# properties leaves the JSON keys unchanged, because the attributes set them.
/// </summary>
internal sealed record HuginDocumentFinalizeRequest(
    [property: JsonPropertyName("items")] IReadOnlyList<HuginFinalizeItem> Items,
    [property: JsonPropertyName("payments")] IReadOnlyList<HuginFinalizePayment> Payments,
    [property: JsonPropertyName("totals")] HuginFinalizeTotals Totals);
