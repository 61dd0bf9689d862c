/*
 * Immutable records that carry cash-shift totals, branch cash flows and expense rows to export
 * code; every amount is a long, and nothing here computes or checks the values.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;

namespace Drabeno.Reporting.Export;

/// <summary>
/// Counted and difference totals are nullable, so they can be absent, while the card-collection
/// total defaults to 0 and BranchCash to null when callers omit them.
/// </summary>
public sealed record CashExportModel(
    long ShiftCount,
    long OpenShiftCount,
    long OpeningTotalMinor,
    long CashSalesTotalMinor,
    long CashRefundTotalMinor,
    long ExpenseOutTotalMinor,
    long CurrentAccountCollectionTotalMinor,
    long CashInTotalMinor,
    long CashOutTotalMinor,
    long ExpectedTotalMinor,
    long? CountedTotalMinor,
    long? DifferenceTotalMinor,
    IReadOnlyList<CashShiftExportItem> Shifts,
    IReadOnlyList<CashMovementExportItem> Movements,
    long CurrentAccountCardCollectionTotalMinor = 0,
    BranchCashExport? BranchCash = null);

/// <summary>
/// Two flags plus the branch's cash-in and cash-out amounts.
/// </summary>
public sealed record BranchCashExport(
    bool Separated,
    bool IncludedInExpected,
    long CashInMinor,
    long CashOutMinor);

/// <summary>
/// One row per expense category.
/// </summary>
public sealed record ExpenseCategoryExportItem(
    string CategoryName,
    long AmountMinor,
    long ItemCount);

/// <summary>
/// One expense with its DateTimeOffset timestamp.
/// </summary>
public sealed record ExpenseExportItem(
    DateTimeOffset OccurredAtUtc,
    string CategoryName,
    string Description,
    string PaymentTypeName,
    long AmountMinor,
    string CashierName,
    string TerminalName);
