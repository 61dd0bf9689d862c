using System;
using System.Collections.Generic;

namespace Drabeno.Reporting.Export;

/// <summary>Export context: branding, period, warnings, capabilities.</summary>
public sealed record ReportExportContext(
    string? BusinessName,
    string? BranchName,
    string? TerminalName,
    string? CashierName,
    string? ShiftName,
    string CurrencyCode,
    string Timezone,
    string ReportSchemaVersion,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset DataAsOfUtc,
    string? DataSource,
    bool IsComplete,
    ReportExportCapabilities Capabilities,
    IReadOnlyList<ReportExportWarning> Warnings
);

/// <summary>
/// All nine flags are bools matched by position in the mapper, so reordering two of them would
/// still compile and silently swap their values.
/// </summary>
public sealed record ReportExportCapabilities(
    bool SupportsCashShiftWriteFlow,
    bool SupportsFullReturns,
    bool SupportsPartialReturns,
    bool SupportsCancelledLines,
    bool UsesHistoricalNameSnapshots,
    bool SupportsMultiTerminal,
    bool SupportsMultiBranch,
    bool SupportsCentralReporting,
    bool SupportsSyncLag
);

/// <summary>
/// Count is how many records one warning stands for, so a single entry can cover many affected
/// rows.
/// </summary>
public sealed record ReportExportWarning(string Code, string Message, int Count);

/// <summary>
/// Differences are in minor currency units. ShiftDifferenceMinor alone is nullable, so a missing
/// shift difference stays apart from a zero difference.
/// </summary>
public sealed record ReportExportReconciliation(
    long SalesPaymentDifferenceMinor,
    long CashMovementDifferenceMinor,
    long RefundPaymentDifferenceMinor,
    long? ShiftDifferenceMinor,
    int UnknownPaymentTypeCount,
    int UnsyncedRecordCount,
    int PartiallyRefundedExcludedCount,
    int InventoryReturnOrphanCount,
    bool HasMismatch
);

/// <summary>End-of-day summary.</summary>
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
    long? CourierCollectedTotalMinor,
    long? CourierCollectedCount,
    long? CourierSettledTotalMinor
);

public sealed record IkramReasonExportItem(string Kind, string Reason, long AmountMinor, long Count);

public sealed record PaymentMethodBreakdownExportItem(string Kod, string Name, long AmountMinor, long TransactionCount);

/// <summary>
/// The rate is in basis points, hundredths of a percent: 2000 means 20% and 100 means 1%.
/// </summary>
public sealed record VatBreakdownExportItem(int VatRateBasisPoints, long TaxableAmountMinor, long VatAmountMinor, long GrossAmountMinor);

/// <summary>
/// When the mapper builds this, Methods is never null; a missing method list becomes an empty one.
/// </summary>
public sealed record PaymentBreakdownExportItem(
    string PaymentTypeCode,
    string PaymentTypeName,
    long AmountMinor,
    long TransactionCount,
    IReadOnlyList<PaymentMethodBreakdownExportItem> Methods
);

/// <summary>
/// Carries both a channel code and a payment type code, and FiscalizedAmountMinor next to
/// AmountMinor. Methods is never null when the mapper builds it.
/// </summary>
public sealed record ChannelPaymentBreakdownExportItem(
    string ChannelCode,
    string ChannelName,
    string PaymentTypeCode,
    string PaymentTypeName,
    long AmountMinor,
    long TransactionCount,
    long FiscalizedAmountMinor,
    IReadOnlyList<PaymentMethodBreakdownExportItem> Methods
);

/// <summary>Cash shift summary.</summary>
public sealed record CashExportModel(
    long ShiftCount,
    long OpenShiftCount,
    long OpeningTotalMinor,
    long CashSalesTotalMinor,
    long CashRefundTotalMinor,
    long ExpenseOutTotalMinor,
    long SupplierPaidTotalMinor,
    long CashInTotalMinor,
    long CashOutTotalMinor,
    long ExpectedTotalMinor,
    long? CountedTotalMinor,
    long? DifferenceTotalMinor,
    IReadOnlyList<CashShiftExportItem> Shifts,
    IReadOnlyList<CashMovementExportItem> Movements,
    long CurrentAccountCardCollectionTotalMinor,
    BranchCashExport? BranchCash = null
);

/// <summary>
/// These totals have no Minor suffix, yet the mapper fills them from the read model's CashInMinor
/// and CashOutMinor.
/// </summary>
public sealed record BranchCashExport(
    bool Separated,
    bool IncludedInExpected,
    long CashInTotal,
    long CashOutTotal
);

/// <summary>
/// ClosedAtUtc, CountedAmountMinor and DifferenceMinor are nullable, while ExpectedAmountMinor is
/// always set.
/// </summary>
public sealed record CashShiftExportItem(
    string ShiftId,
    string CashierName,
    string? TerminalName,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    bool IsOpen,
    long OpeningAmountMinor,
    long CashSalesMinor,
    long CashRefundsMinor,
    long CashExpensesMinor,
    long CashInMinor,
    long CashOutMinor,
    long CurrentAccountCollectionsMinor,
    long ExpectedAmountMinor,
    long? CountedAmountMinor,
    long? DifferenceMinor
);

public sealed record CashMovementExportItem(
    string MovementId,
    DateTimeOffset OccurredAtUtc,
    string MovementTypeName,
    string? Description,
    long AmountMinor,
    string Direction,
    string PaymentTypeName,
    string CashierName,
    string? ReferenceType,
    string? ReferenceId
);

/// <summary>Expense report.</summary>
public sealed record ExpenseExportModel(
    long TotalExpenseMinor,
    long ExpenseCount,
    IReadOnlyList<ExpenseCategoryExportItem> Categories,
    IReadOnlyList<ExpenseExportItem> Items
);

public sealed record ExpenseCategoryExportItem(string CategoryName, long AmountMinor, long ItemCount);

public sealed record ExpenseExportItem(
    DateTimeOffset OccurredAtUtc,
    string CategoryName,
    string Description,
    string PaymentTypeName,
    long AmountMinor,
    string CashierName,
    string? TerminalName
);

/// <summary>Cashier performance.</summary>
public sealed record CashierExportModel(
    long CashierCount,
    IReadOnlyList<CashierExportItem> Cashiers
);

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
    bool HasOpenShift
);

/// <summary>Product and category sales.</summary>
public sealed record SalesExportModel(
    IReadOnlyList<ProductSalesExportItem> ProductSales,
    IReadOnlyList<CategorySalesExportItem> CategorySales,
    IReadOnlyList<ProductSalesExportItem> TopProducts,
    IReadOnlyList<HourlySalesExportItem> HourlySales
);

/// <summary>
/// QuantityMinor is read together with QuantityScale, so keep both when exporting a quantity. This
/// type serves both ProductSales and TopProducts.
/// </summary>
public sealed record ProductSalesExportItem(
    string ProductName,
    string? CategoryName,
    string UnitCode,
    long QuantityMinor,
    int QuantityScale,
    long GrossAmountMinor,
    long DiscountAmountMinor,
    long IkramAmountMinor,
    long ReturnAmountMinor,
    long NetAmountMinor,
    long VatAmountMinor
);

/// <summary>
/// As with products, QuantityMinor goes together with QuantityScale.
/// </summary>
public sealed record CategorySalesExportItem(
    string CategoryName,
    string UnitCode,
    long QuantityMinor,
    int QuantityScale,
    long GrossAmountMinor,
    long DiscountAmountMinor,
    long IkramAmountMinor,
    long ReturnAmountMinor,
    long NetAmountMinor,
    long VatAmountMinor
);

/// <summary>
/// LocalHour is an already formatted string, not a timestamp, so exports show it as it stands.
/// </summary>
public sealed record HourlySalesExportItem(string LocalHour, long ReceiptCount, long NetSalesMinor);
