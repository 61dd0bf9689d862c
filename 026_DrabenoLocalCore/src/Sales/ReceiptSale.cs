namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Detail wire-format of one sale's receipt — list-row essentials plus what a
/// return needs: the original sale lines (source of the returnables)
/// and the recorded payments (source of the refund tendering).
/// </summary>
public sealed record ReceiptSale(
    string SaleId,
    string ReceiptNumber,
    DateTimeOffset CompletedAt,
    string Branch,
    string Terminal,
    string Cashier,
    string Status,
    long GrandTotal,
    long ReturnableTotal,
    string? CustomerId,
    IReadOnlyList<ReceiptSaleLine> Lines,
    IReadOnlyList<ReceiptPayment> Payments,
    string SaleTerminalId,
    string? CancelReason = null,
    string? EInvoiceKind = null,
    string? EInvoiceStatus = null,
    string? EInvoiceNo = null);
