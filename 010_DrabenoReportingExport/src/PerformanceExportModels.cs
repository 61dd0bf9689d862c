/*
 * Immutable records that carry per-cashier performance figures and per-product sales figures for
 * export, with amounts stored as long whole numbers.
 */
using System.Collections.Generic;
using Drabeno.Reporting;

namespace Drabeno.Reporting.Export
{
    public sealed record CashierExportItem(
        string CashierName,
        long ReceiptCount,
        long ReturnedReceiptCount,
        long GrossSalesMinor,
        long ReturnTotalMinor,
        long DiscountTotalMinor,
        long IkramPaymentTotalMinor,
        long IkramLineTotalMinor,
        long NetSalesMinor,
        long AverageBasketMinor,
        long OpenShiftCount,
        bool HasOpenShift);

    /// <summary>
    /// CashierCount is stored apart from the Cashiers list, and nothing in this record keeps the
    /// two in agreement.
    /// </summary>
    public sealed record CashierExportModel(
        long CashierCount,
        IReadOnlyList<CashierExportItem> Cashiers);

    /// <summary>
    /// QuantityMinor is paired with QuantityScale; this record stores both as given and does no
    /// scaling itself.
    /// </summary>
    public sealed record ProductSalesExportItem(
        string ProductName,
        string CategoryName,
        string UnitCode,
        long QuantityMinor,
        long QuantityScale,
        long GrossAmountMinor,
        long DiscountAmountMinor,
        long IkramAmountMinor,
        long ReturnAmountMinor,
        long NetAmountMinor,
        long VatAmountMinor);
}
