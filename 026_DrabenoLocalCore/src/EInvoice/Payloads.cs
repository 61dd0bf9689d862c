/*
 * Positional records carry a sale's header, lines and payments as plain values; SaleSnapshot holds
 * the line and payment records in read-only lists beside an optional customer type from the fiscal
 * SDK.
 */
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>Immutable subset of Sale for EInvoice construction.</summary>
public sealed record SaleSnapshot(
    string SaleId,
    string DocumentNo,
    string TerminalLabel,
    long GrandTotal,
    IReadOnlyList<SaleLineSnapshot> Lines,
    IReadOnlyList<SalePaymentSnapshot> Payments,
    FiscalInvoiceCustomer? Customer);

/// <summary>
/// One sale line; its net, VAT and total amounts are stored as given, not computed from price and
/// quantity here.
/// </summary>
public sealed record SaleLineSnapshot(
    int LineNo,
    string ProductName,
    string? VariantName,
    long Quantity,
    string Unit,
    long UnitPrice,
    long VatRateBp,
    string TaxMode,
    long DiscountAmount,
    long LineNet,
    long VatAmount,
    long LineTotal);

/// <summary>
/// One payment: its method and net amount.
/// </summary>
public sealed record SalePaymentSnapshot(
    string Method,
    long NetAmount);
