/*
 * Carries reconciliation results: four minor-unit differences, four counts of problem records, and
 * an overall HasMismatch flag.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record ReportReconciliation(
    long SalesPaymentDifferenceMinor,
    long CashMovementDifferenceMinor,
    long RefundPaymentDifferenceMinor,
    long ShiftDifferenceMinor,
    long UnknownPaymentTypeCount,
    long UnsyncedRecordCount,
    long PartiallyRefundedExcludedCount,
    long InventoryReturnOrphanCount,
    bool HasMismatch
);
