/*
 * Immutable records describing a sale and its nested tax lines and added payments, each list being
 * optional and composed of the smaller records declared below.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Every list may be null, so readers must check before iterating; SaleDate stays an unparsed
/// string.
/// </summary>
public sealed record PavoSaleData(
    long Id, string? SaleNumber, string? SaleUid, string? OrderNo, int StatusId,
    string? SaleDate, decimal GrossPrice, decimal TotalPrice, decimal TotalVATAmount, bool IsOffline,
    IReadOnlyList<PavoTax>? Taxes, IReadOnlyList<PavoAddedPayment>? AddedPayments,
    IReadOnlyList<PavoFinancialDocument>? FinancialDocuments, IReadOnlyList<string>? Errors);

public sealed record PavoTax(decimal TaxRate, decimal TotalTaxAmount, decimal TotalAmount);

/// <summary>
/// Callers omitting the last two arguments get OperationTypeId 1 and no RelatedPaymentId.
/// </summary>
public sealed record PavoAddedPayment(
    long Id, decimal PaymentAmount, int PaymentTypeId, int PaymentMediatorId, int StatusId,
    bool IsExternal, PavoOnlinePayment? OnlinePayment,
    int OperationTypeId = 1, long? RelatedPaymentId = null);
