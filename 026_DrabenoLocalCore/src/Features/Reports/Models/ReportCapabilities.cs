/*
 * Describes which report features the local core supports and which export formats it offers; the
 * Default factory returns a fixed set of flags, and only the PDF format depends on its argument.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record ReportCapabilities(
    bool SupportsCashShiftWriteFlow,
    bool SupportsFullReturns,
    bool SupportsPartialReturns,
    bool SupportsCancelledLines,
    bool UsesHistoricalNameSnapshots,
    bool SupportsMultiTerminal,
    bool SupportsMultiBranch,
    bool SupportsCentralReporting,
    bool SupportsSyncLag,
    IReadOnlyList<string> AvailableExportFormats)
{
    /// <summary>
    /// Default(false) gives the formats xlsx and docx; Default(true) adds pdf as the third entry.
    /// Cancelled lines, multi-terminal, multi-branch, central reporting and sync lag are always
    /// reported as unsupported.
    /// </summary>
    public static ReportCapabilities Default(bool pdfAvailable) => new(
        SupportsCashShiftWriteFlow: true,
        SupportsFullReturns: true,
        SupportsPartialReturns: true,
        SupportsCancelledLines: false,
        UsesHistoricalNameSnapshots: true,
        SupportsMultiTerminal: false,
        SupportsMultiBranch: false,
        SupportsCentralReporting: false,
        SupportsSyncLag: false,
        AvailableExportFormats: pdfAvailable
            ? ["xlsx", "docx", "pdf"]
            : ["xlsx", "docx"]);
}
