/*
 * Maps numeric app types to e-invoice kind strings, and defines records for a sale's e-invoice
 * send state, a cancellation request and a short summary.
 */
using System;

namespace Drabeno.LocalCore.EInvoice
{
    /// <summary>
    /// 1 = e-Fatura, 3 = e-Arşiv.
    /// </summary>
    public static class EInvoiceKinds
    {
        /// <summary>
        /// Any value other than 1 or 3 yields null, so callers must handle an unknown kind.
        /// </summary>
        public static string? FromAppType(long appType) => appType switch
        {
            1 => "EFATURA",
            3 => "EARSIV",
            _ => null
        };

        /// <summary>
        /// Only send type 1 lists as 2; 3 and every other value, including 0 or negatives, list as
        /// 3.
        /// </summary>
        public static int ListAppType(long sendAppType)
            => sendAppType == 1
                ? 2
                : 3;
    }

    /// <summary>
    /// Satış e-fatura / e-arşiv gönderim kaydı.
    /// </summary>
    public sealed record SaleEInvoiceResponse(
        string SaleId,
        string Kind,
        string Status,
        string? InvoiceNo,
        string? Uuid,
        string? SendType,
        string? DestinationAlias,
        string IssueDate,
        int? VendorStatus,
        string? VendorStatusText,
        string? LastMessage,
        DateTimeOffset? SentAtUtc,
        DateTimeOffset? LastCheckedAtUtc,
        DateTimeOffset? CancelledAtUtc,
        string? CancelReason,
        int Attempts,
        DateTimeOffset? NextAttemptAtUtc,
        bool CanResend,
        bool CanCancel,
        bool CanDownload);

    public sealed record SaleEInvoiceCancelRequest(string Reason);

    public sealed record SaleEInvoiceSummary(
        string? Kind,
        string Status,
        string? InvoiceNo);
}
