/*
 * Holds one end-of-day report's totals as an immutable record, with money as long minor-unit
 * amounts, plus per-reason, VAT, payment and channel breakdown lists and optional courier cash
 * figures.
 */
using System.Collections.Generic;

namespace Drabeno.Reporting.Export;

/// <summary>
/// CountedCashTotalMinor and DifferenceTotalMinor are nullable, so an absent value stays distinct
/// from zero, and the three courier parameters default to null when omitted.
/// </summary>
public sealed record EndOfDayExportModel(
    long GrossSalesMinor,
    long ReturnTotalMinor,
    long DiscountTotalMinor,
    long IkramPaymentTotalMinor,
    long IkramPaymentCount,
    long IkramLineTotalMinor,
    long IkramLineCount,
    IReadOnlyList<IkramReasonExportItem> IkramByReason,
    long NetSalesMinor,
    long ReceiptCount,
    long ReturnedReceiptCount,
    long AverageBasketMinor,
    IReadOnlyList<VatBreakdownExportItem> VatBreakdown,
    IReadOnlyList<PaymentBreakdownExportItem> PaymentBreakdown,
    IReadOnlyList<ChannelPaymentBreakdownExportItem> ChannelPaymentBreakdown,
    long ShiftCount,
    long OpenShiftCount,
    long OpeningCashTotalMinor,
    long ExpectedCashTotalMinor,
    long? CountedCashTotalMinor,
    long? DifferenceTotalMinor,
    long PendingCardRefundTotalMinor,
    long PendingCardRefundCount,
    long UnfiscalizedSalesTotalMinor,
    long UnfiscalizedSalesCount,
    long? CourierCashCollectedMinor = null,
    long? CourierCashCollectedCount = null,
    long? CourierCashSettledMinor = null)
{
    /// <summary>
    /// Collected 0 and settled 0 gives false, collected 500 and settled 0 gives true, and the
    /// collected count plays no part.
    /// </summary>
    public bool HasCourierCash =>
        CourierCashCollectedMinor is not null && CourierCashSettledMinor is not null
        && (CourierCashCollectedMinor != 0 || CourierCashSettledMinor != 0);
}
