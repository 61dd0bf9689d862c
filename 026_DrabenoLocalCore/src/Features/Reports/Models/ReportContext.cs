/*
 * Bundles the metadata that goes with a generated report: tenant, branch, terminal, cashier and
 * shift identity, timing, completeness, capabilities and warnings.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// Identity fields may be null, while the schema version, both timestamps, the completeness flag,
/// capabilities and warnings are always required.
/// </summary>
public sealed record ReportContext(
    string? TenantId,
    string? BusinessName,
    string? BranchId,
    string? BranchName,
    string? TerminalId,
    string? TerminalName,
    string? CashierId,
    string? CashierName,
    string? ShiftId,
    string? ShiftName,
    string? CurrencyCode,
    string? Timezone,
    string ReportSchemaVersion,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset DataAsOfUtc,
    string? DataSource,
    bool IsComplete,
    ReportCapabilities Capabilities,
    IReadOnlyList<ReportWarning> Warnings);
