/*
 * Two positional records carry request data: nullable filter strings for generating a unified
 * report, and a nullable section list with defaulted reprint and printer options for printing it.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports.Unified;

public sealed record UnifiedReportGenerateRequest(
    string? From,
    string? To,
    string? TerminalId,
    string? CashierId,
    string? RangeShiftId);

public sealed record UnifiedReportPrintRequest(
    IReadOnlyList<string>? Sections,
    bool ConfirmReprint = false,
    string? PrinterId = null);
