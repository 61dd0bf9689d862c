namespace Drabeno.Drivers.Fiscal.PlusPay;

using System.Globalization;

/// <summary>
/// Payment result from a PlusPay transaction, covering identity, status
/// terminals, and the invoice/card trail.
/// </summary>
public sealed record PlusPayPaymentResult(
    string? TransactionId,
    string? Status,
    bool? ActionStatus,
    long? TotalPaidMinor,
    long? AmountDueMinor,
    string? InvoiceNumber,
    string? InvoiceEttn,
    string? InvoiceType,
    string? InvoiceUrl,
    string? Rrn,
    string? CardMasked)
{
    /// <summary>Single-line summary for diagnostic log lines.</summary>
    public string Describe() => $"tx={TransactionId ?? "-"} status={Status ?? "-"} action={ActionStatus?.ToString() ?? "-"} paid={TotalPaidMinor?.ToString(CultureInfo.InvariantCulture) ?? "-"} due={AmountDueMinor?.ToString(CultureInfo.InvariantCulture) ?? "-"} invoice={InvoiceNumber ?? InvoiceEttn ?? "-"}";
}

/// <summary>
/// Order create result from PlusPay.
/// </summary>
public sealed record PlusPayOrderCreated(
    string? Id,
    long? TotalMinor,
    long? AmountDueMinor,
    string? RawTotal);

/// <summary>
/// Transaction row from a PlusPay transaction listing.
/// </summary>
public sealed record PlusPayTransaction(
    string? Id,
    string? Status,
    long? AmountMinor,
    string? SerialNo);
