using Drabeno.Sync.Contracts;

namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// Cash read not contract. Every amount is minor units; reason codes remain codes.
/// </summary>
public sealed record CashReadModel(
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
    IReadOnlyList<CashShiftSummary> Shifts,
    IReadOnlyList<CashMovementItem> Movements,
    bool MovementsTruncated,
    long CurrentAccountCardCollectionTotalMinor = 0,
    BranchCashSummary? BranchCash = null);

/// <summary>
/// Shared format day branch cash kutusu e dokunmadan rapor hesabında ayrı görünür.
/// </summary>
public sealed record BranchCashSummary(
    bool Separated,
    bool IncludedInExpected,
    long CashInMinor,
    long CashOutMinor);
