/*
 * Immutable records for a day-end shift close: counts of open items and other open shifts,
 * Z-report rows, a preview that bundles these with fiscal settings, the close request and the
 * closed-shift summary.
 */
namespace Drabeno.LocalCore.DayEnd;

public sealed record DayEndChecks(
    long OpenChecks,
    long OpenCourierDispatches,
    IReadOnlyList<DayEndOtherOpenShift> OtherOpenShifts);

/// <summary>
/// Timestamps here are plain strings, not parsed date values.
/// </summary>
public sealed record DayEndZReport(
    string Id,
    string TerminalId,
    string ShiftId,
    string Status,
    string? ReportNo,
    string? ErrorCode,
    string? Message,
    long AttemptCount,
    string CreatedAt,
    string UpdatedAt,
    string? CompletedAt,
    long RowVersion);

public sealed record DayEndPreviewResponse(
    DayEndShiftPreview Shift,
    DayEndChecks Checks,
    string FiscalMode,
    bool ZExpected,
    IReadOnlyList<DayEndZReport> PendingZ,
    bool Blind);

/// <summary>
/// The counted cash amount is nullable, so a request may carry no count.
/// </summary>
public sealed record DayEndCloseRequest(long? CountedCashMinor);

public sealed record DayEndClosedShift(
    string ShiftId,
    string OpenedAt,
    string ClosedAt,
    long SaleCount,
    long ExpectedCashMinor,
    long? CountedCashMinor,
    long? DifferenceMinor,
    IReadOnlyList<DayEndPaymentTotal> Payments);
