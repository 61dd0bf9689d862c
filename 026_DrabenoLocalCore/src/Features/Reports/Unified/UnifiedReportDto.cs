using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Drabeno.LocalCore.Features.Reports.Unified
{
    /// <summary>
    /// Header block of the unified report: the business, branch, terminal,
    /// user, period, time zone, cashier filter and currency the report
    /// covers, plus where its data came from.
    /// </summary>
    public sealed record UnifiedReportHeader(
        string? BusinessName,
        string? BranchName,
        string ScopeTerminalName,
        string ScopeTerminalId,
        string GeneratedOnTerminalName,
        string GeneratedByUserName,
        DateTimeOffset GeneratedAtUtc,
        DateTimeOffset FromUtc,
        DateTimeOffset ToUtc,
        string Timezone,
        string? CashierFilterId,
        string? CashierFilterName,
        string? ShiftLabel,
        string DataSource,
        string CurrencyCode,
        /// <summary>
        /// Number of local records that have not yet been synced.
        /// </summary>
        long UnsyncedRecordCount);

    /// <summary>
    /// A single KPI tile. <c>Value</c> is null when no value was computed;
    /// the consumer is expected to render the reason in <c>Status</c> and the
    /// human-readable definition in <c>Definition</c>.
    /// </summary>
    public sealed record UnifiedKpi(
        string Id,
        string Label,
        string Kind,
        string Status,
        // Written as a quoted string; both quoted and bare numbers are accepted on read.
        [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
        long? Value,
        string? Definition);

    /// <summary>
    /// One report section with its status, column schema, rows and notes.
    /// </summary>
    public sealed record UnifiedSection(
        /// <summary>Section identifier.</summary>
        string Id,
        /// <summary>Section index within the report payload.</summary>
        int Number,
        /// <summary>Human-readable section title.</summary>
        string Title,
        /// <summary>Optional grouping label.</summary>
        string? Group,
        /// <summary>Per-section status string.</summary>
        string Status,
        /// <summary>Human-readable explanation of <see cref="Status"/>. Null when no message is needed.</summary>
        string? StatusMessage,
        /// <summary>Ordered column schema.</summary>
        IReadOnlyList<UnifiedColumn> Columns,
        /// <summary>Ordered data rows.</summary>
        IReadOnlyList<UnifiedRow> Rows,
        /// <summary>Optional free-form notes appended to the section.</summary>
        IReadOnlyList<string>? Notes);
}
