/*
 * Immutable records carry sales rows and the finished export. Category and hourly rows feed
 * SalesExportModel, which sits with the other sections in DetailedReportExportModel.
 */
using System.Collections.Generic;

namespace Drabeno.Reporting.Export;

/// <summary>
/// Both quantity fields are nullable, so a category row can carry amounts without a quantity.
/// </summary>
public sealed record CategorySalesExportItem(
    string CategoryName,
    string UnitCode,
    long? QuantityMinor,
    long? QuantityScale,
    long GrossAmountMinor,
    long DiscountAmountMinor,
    long IkramAmountMinor,
    long ReturnAmountMinor,
    long NetAmountMinor,
    long VatAmountMinor);

public sealed record HourlySalesExportItem(
    long LocalHour,
    long ReceiptCount,
    long NetSalesMinor);

public sealed record SalesExportModel(
    IReadOnlyList<ProductSalesExportItem> ProductSales,
    IReadOnlyList<CategorySalesExportItem> CategorySales,
    IReadOnlyList<ProductSalesExportItem> TopProducts,
    IReadOnlyList<HourlySalesExportItem> HourlySales);

/// <summary>
/// Only Context is required. Every other section may be null.
/// </summary>
public sealed record DetailedReportExportModel(
    ReportExportContext Context,
    ReportExportReconciliation? Reconciliation,
    EndOfDayExportModel? EndOfDay,
    CashExportModel? Cash,
    ExpenseExportModel? Expense,
    CashierExportModel? Cashier,
    SalesExportModel? Sales);

/// <summary>
/// Record equality compares Content by reference, so two files with identical bytes are unequal.
/// </summary>
public sealed record ReportExportFile(
    byte[] Content,
    string FileName,
    string ContentType);
