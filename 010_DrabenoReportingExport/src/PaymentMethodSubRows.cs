/*
 * Defines export records for reconciliation, VAT and payment breakdowns, and flattens payment
 * breakdowns into display rows. Each type row is followed, when ShouldShow allows, by prefixed
 * method rows marked true in the last argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drabeno.Reporting.Export;

public sealed record ReportExportReconciliation(
    long SalesPaymentDifferenceMinor,
    long CashMovementDifferenceMinor,
    long RefundPaymentDifferenceMinor,
    long ShiftDifferenceMinor,
    long UnknownPaymentTypeCount,
    long UnsyncedRecordCount,
    long PartiallyRefundedExcludedCount,
    long InventoryReturnOrphanCount,
    bool HasMismatch);

public sealed record VatBreakdownExportItem(
    long VatRateBasisPoints,
    long TaxableAmountMinor,
    long VatAmountMinor,
    long GrossAmountMinor);

public sealed record PaymentBreakdownExportItem(
    string PaymentTypeCode,
    string PaymentTypeName,
    long AmountMinor,
    long TransactionCount,
    IReadOnlyList<PaymentMethodBreakdownExportItem>? Methods = null);

public sealed record PaymentMethodBreakdownExportItem(
    string Kod,
    string Name,
    long AmountMinor,
    long TransactionCount);

public static class PaymentMethodSubRows
{
    public const string Prefix = "  - ";

    /// <summary>
    /// Sub-rows are shown for two or more method codes, or for a single code that differs ordinally
    /// from the type code. Type "X" with one method "X" gives false, while one method "Y" gives
    /// true. An empty list gives false.
    /// </summary>
    public static bool ShouldShow(string? classCode, IEnumerable<string>? kods)
    {
        if (kods is null) return false;
        // The codes are materialized once so that Count and Any do not enumerate the source twice.
        var list = kods.ToList();
        return list.Count > 1 || list.Any(k => !string.Equals(k, classCode, StringComparison.Ordinal));
    }

    public static IReadOnlyList<PaymentDisplayRow> Flatten(IReadOnlyList<PaymentBreakdownExportItem> items)
    {
        var rows = new List<PaymentDisplayRow>(items.Count);
        foreach (var i in items)
        {
            rows.Add(new PaymentDisplayRow(null, i.PaymentTypeName, i.AmountMinor, i.TransactionCount, null, false));
            // Methods is non-null here because ShouldShow returns false for a null sequence.
            if (ShouldShow(i.PaymentTypeCode, i.Methods?.Select(m => m.Kod)))
                foreach (var m in i.Methods!)
                    rows.Add(new PaymentDisplayRow(null, Prefix + m.Name, m.AmountMinor, m.TransactionCount, null, true));
        }
        return rows;
    }

    public static IReadOnlyList<PaymentDisplayRow> Flatten(IReadOnlyList<ChannelPaymentBreakdownExportItem> items)
    {
        var rows = new List<PaymentDisplayRow>(items.Count);
        foreach (var i in items)
        {
            // The fifth value is the amount minus the fiscalized amount, so 1500 minus 1200 gives
            // 300. Method rows carry an empty channel and null in that position.
            rows.Add(new PaymentDisplayRow(i.ChannelName, i.PaymentTypeName, i.AmountMinor,
                i.TransactionCount, i.AmountMinor - i.FiscalizedAmountMinor, false));
            if (ShouldShow(i.PaymentTypeCode, i.Methods?.Select(m => m.Kod)))
                foreach (var m in i.Methods!)
                    rows.Add(new PaymentDisplayRow(string.Empty, Prefix + m.Name, m.AmountMinor, m.TransactionCount, null, true));
        }
        return rows;
    }
}
