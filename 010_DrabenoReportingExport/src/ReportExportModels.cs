/*
 * Positional records that describe a report export, with the context record carrying the
 * capability flags and the list of warnings.
 */
namespace Drabeno.Reporting.Export;

/// <summary>
/// Count is nullable, so a warning may carry no count at all.
/// </summary>
public sealed record ReportExportWarning(
    string Code,
    string Message,
    long? Count);

public sealed record ReportExportCapabilities(
    bool SupportsCashShiftWriteFlow,
    bool SupportsFullReturns,
    bool SupportsPartialReturns,
    bool SupportsCancelledLines,
    bool UsesHistoricalNameSnapshots,
    bool SupportsMultiTerminal,
    bool SupportsMultiBranch,
    bool SupportsCentralReporting,
    bool SupportsSyncLag);

/// <summary>
/// Records compare by value, but Warnings is compared by list reference, so two contexts whose
/// lists hold equal warnings are still unequal unless they share one list.
/// </summary>
public sealed record ReportExportContext(
    string BusinessName,
    string BranchName,
    string TerminalName,
    string CashierName,
    string ShiftName,
    string CurrencyCode,
    string Timezone,
    string ReportSchemaVersion,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset DataAsOfUtc,
    string DataSource,
    bool IsComplete,
    ReportExportCapabilities Capabilities,
    IReadOnlyList<ReportExportWarning> Warnings);
