/*
 * Defines report filter criteria and warnings that may carry a count.
 */
using System;

namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record ReportFilterRange(
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    string? BranchId,
    string? TerminalId,
    string? CashierId,
    string? ShiftId)
{
    public bool MultiTerminalBranch { get; init; }

    /// <summary>
    /// False only when MultiTerminalBranch is set and a TerminalId is given.
    /// </summary>
    public bool IncludesBranchCash => !MultiTerminalBranch || TerminalId is null;
}

public sealed record ReportWarning(
    string Code,
    string Message,
    long? Count = null);
