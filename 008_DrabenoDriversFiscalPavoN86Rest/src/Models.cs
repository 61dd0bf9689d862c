/*
 * Immutable positional records with no logic of their own; equality compares every member by
 * value.
 */
using System;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Only the trailing three members are optional and default to null.
/// </summary>
public sealed record PavoExternalPayment(
    int Type,
    int Mediator,
    int Brand,
    decimal Amount,
    string? AuthorizationCode = null,
    string? CardNo = null,
    string? ExternalReferenceText = null);

public sealed record PavoAllowedMediator(int Mediator);

public sealed record PavoAbandonOptions(
    bool IsVoid,
    bool EnableRefundMediatorsOnVoidFailure);

public sealed record PavoReceiptInformation(
    bool PrintCustomerReceipt,
    bool PrintCustomerReceiptCopy,
    bool PrintMerchantReceipt,
    string? ReceiptWidth);

/// <summary>
/// Every key defaults to null, so a caller may set any subset by name.
/// </summary>
public sealed record PavoSaleQuery(
    string? OrderNo = null,
    string? SaleNumber = null,
    string? InvoiceNo = null);
