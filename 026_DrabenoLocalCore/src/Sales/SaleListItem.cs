namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Sales List row.
/// </summary>
public sealed record SaleListItem(
    string SaleId,
    string ReceiptNumber,
    DateTimeOffset CompletedAt,
    string Cashier,
    string Status,
    long GrandTotal,
    long LineCount,
    string FiscalStatus,
    string? CancelKind,
    string? EInvoiceKind = null,
    string? EInvoiceStatus = null,
    string? EInvoiceNo = null);
