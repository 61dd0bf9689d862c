/*
 * Builds SQL WHERE fragments that limit report rows to the caller's branch, or to one terminal
 * when the filter names a terminal, with the alias prefixing each column.
 */
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports;

internal static class ReportScopeSql
{
    public static string Terminal(string alias, ReportFilterRange filter)
        => filter.TerminalId is null
            ? $"{alias}.branch_id=@BranchId"
            : $"{alias}.terminal_id=@TerminalId";

    /// <summary>
    /// This version also keeps rows with no terminal, so branch-level records still show in a
    /// single-terminal report.
    /// </summary>
    public static string TerminalOrUnassigned(string alias, ReportFilterRange filter)
        => filter.TerminalId is null
            ? $"{alias}.branch_id=@BranchId"
            : $"({alias}.terminal_id IS NULL OR {alias}.terminal_id=@TerminalId)";
}
