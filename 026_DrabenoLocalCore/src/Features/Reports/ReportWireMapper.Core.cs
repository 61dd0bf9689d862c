/*
 * Turns report read models into anonymous objects whose numeric fields are invariant-culture
 * strings, whose timestamps are UTC ISO-8601 strings, and in which missing values are null. Every
 * mapping method in the class routes each number through Money and each timestamp through Iso. As
 * a result, the wire format for those types is set in one place. The filter, context and
 * reconciliation blocks mapped here are reused by the composed detailed report. The QuantityScale
 * constant is shared with the waste mapping, which emits it as the scale for waste quantities.
 */
using System.Globalization;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>
/// Maps report read models to hand-built numeric-string wire anonymous objects.
///
/// Convention:
/// - numeric values (money, quantities, counts, scales, VAT rates, margins, ratios) →
///   invariant-culture JSON strings; percentages/ratios are basis points as strings; the
///   basis-point suffix lives in the field name (margin_bp, waste_ratio_bp);
/// - timestamps → UTC ISO-8601 'Z' strings (never epoch ints);
/// - text (names, codes) → JSON strings; missing values → null.
/// </summary>
internal static partial class ReportWireMapper
{
    // qty_*: scale 1000. It is NOT a currency minor unit.
    private const long QuantityScale = 1000L;

    /// <summary>
    /// Invariant culture keeps the output free of group separators and uses a plain '-', so -1500
    /// becomes "-1500" whatever the host locale is; counts and basis points use this too.
    /// </summary>
    public static string Money(long value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The nullable overload is what turns an absent value into a JSON null instead of a string;
    /// callers passing long? expressions bind here.
    /// </summary>
    public static string? Money(long? value) => value?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Converting to UtcDateTime first is what makes the literal Z suffix true for any input
    /// offset; all seven fraction digits are always written, so a whole second ends in ".0000000Z".
    /// </summary>
    public static string Iso(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null passes through as null, giving JSON null for open-ended or missing times.
    /// </summary>
    public static string? Iso(DateTimeOffset? value) => value is null ? null : Iso(value.Value);

    /// <summary>
    /// Only the two bounds are converted; the id filters are copied as they are, so their null or
    /// value form comes straight from the read model.
    /// </summary>
    public static object MapFilter(ReportFilterRange f) =>
        new
        {
            from_utc = Iso(f.FromUtc),
            to_utc = Iso(f.ToUtc),
            branch_id = f.BranchId,
            terminal_id = f.TerminalId,
            cashier_id = f.CashierId,
            shift_id = f.ShiftId
        };

    /// <summary>
    /// Warning counts go through Money like every other number, and ToArray evaluates the Select
    /// immediately, so the returned object holds finished rows rather than a deferred query over
    /// c.Warnings.
    /// </summary>
    public static object MapContext(ReportContext c) =>
        new
        {
            tenant_id = c.TenantId,
            business_name = c.BusinessName,
            branch_id = c.BranchId,
            branch_name = c.BranchName,
            terminal_id = c.TerminalId,
            terminal_name = c.TerminalName,
            cashier_id = c.CashierId,
            cashier_name = c.CashierName,
            shift_id = c.ShiftId,
            shift_name = c.ShiftName,
            currency_code = c.CurrencyCode,
            timezone = c.Timezone,
            report_schema_version = c.ReportSchemaVersion,
            generated_at_utc = Iso(c.GeneratedAtUtc),
            data_as_of_utc = Iso(c.DataAsOfUtc),
            data_source = c.DataSource,
            is_complete = c.IsComplete,
            capabilities = new
            {
                supports_cash_shift_write_flow = c.Capabilities.SupportsCashShiftWriteFlow,
                supports_full_returns = c.Capabilities.SupportsFullReturns,
                supports_partial_returns = c.Capabilities.SupportsPartialReturns,
                supports_cancelled_lines = c.Capabilities.SupportsCancelledLines,
                uses_historical_name_snapshots = c.Capabilities.UsesHistoricalNameSnapshots,
                supports_multi_terminal = c.Capabilities.SupportsMultiTerminal,
                supports_multi_branch = c.Capabilities.SupportsMultiBranch,
                supports_central_reporting = c.Capabilities.SupportsCentralReporting,
                supports_sync_lag = c.Capabilities.SupportsSyncLag,
                available_export_formats = c.Capabilities.AvailableExportFormats
            },
            warnings = c.Warnings.Select(w => new
            {
                code = w.Code,
                message = w.Message,
                count = Money(w.Count)
            }).ToArray()
        };

    /// <summary>
    /// Differences and counts are only formatted here, and has_mismatch is copied from the model,
    /// so this mapper does not check it against the difference values.
    /// </summary>
    public static object MapReconciliation(ReportReconciliation r) =>
        new
        {
            sales_payment_difference_minor = Money(r.SalesPaymentDifferenceMinor),
            cash_movement_difference_minor = Money(r.CashMovementDifferenceMinor),
            refund_payment_difference_minor = Money(r.RefundPaymentDifferenceMinor),
            shift_difference_minor = Money(r.ShiftDifferenceMinor),
            unknown_payment_type_count = Money(r.UnknownPaymentTypeCount),
            unsynced_record_count = Money(r.UnsyncedRecordCount),
            partially_refunded_excluded_count = Money(r.PartiallyRefundedExcludedCount),
            inventory_return_orphan_count = Money(r.InventoryReturnOrphanCount),
            has_mismatch = r.HasMismatch
        };
}
