using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Restaurant;

public static partial class TableHistoryComposer
{
    public sealed partial record CheckSummary(
        string CheckId,
        string CheckNo,
        string CheckType,
        string Status,
        string SettlementStatus,
        string? TableId,
        string? TableName,
        string? HallName,
        IReadOnlyList<string> TablePath,
        DateTimeOffset? OpenedAt,
        DateTimeOffset? ClosedAt,
        long? DurationMinutes,
        long GuestCount,
        string? WaiterName,
        string? OpenedByName,
        string? ClosedByName,
        long GrandTotal,
        long DiscountTotal,
        long IkramTotal,
        long TipAmount,
        IReadOnlyList<PaymentPart> Payments,
        string? SaleId,
        string? DocumentNo,
        string? FiscalReceiptNo,
        string? SaleStatus,
        string? FiscalStatus,
        long RefundedTotal,
        string? MergedIntoCheckId,
        string? MergedIntoCheckNo,
        string? SupplementOfCheckId,
        string? SupplementOfCheckNo,
        string? BusinessDate,
        string? CancelReason,
        // history audit sayaclari.
        long VoidCount,
        long VoidTotal,
        long IkramCount,
        long DiscountCount,
        long PriceChangeCount,
        long TransferCount,
        long MergeCount,
        long ItemsMovedCount,
        long ReopenCount,
        long RefundCount);
}
