/*
 * Builds the waste ("zayi") report for a tenant's branch or terminal over a half-open UTC range,
 * with cost, quantity and count totals and breakdowns by reason, source, product, category, user
 * and business day, plus a capped detail list. EventSource assembles one SQL row set from waste,
 * loss and negative count-adjust stock movements, and adds customer-return lines kept as waste
 * when no warehouse is given. RunAsync reads that set newest-first into memory and groups it
 * there. TotalsAsync, TryTotalsAsync and ProfitLossTotalsAsync aggregate the same set in SQL for
 * other reports. Params supplies the bind values every query here shares.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Warehouses;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// Zayi paneli. KPI + sebep/kaynak + ürün/kategori/kullanıcı/gün kırılımı + detay listesi.
/// </summary>
public static class WasteQuery
{
    /// <summary>
    /// Source tags are written as literals into the generated SQL and come back in
    /// SourceRow.Source, so these values and the SQL text must stay in step. ProfitLossTotalsAsync
    /// also hardcodes 'COUNT' in its SQL.
    /// </summary>
    public const string SourceEntry = "ENTRY";
    public const string SourceCancel = "CANCEL";
    public const string SourceCount = "COUNT";
    public const string SourceReturn = "RETURN";
    /// <summary>
    /// EventSource assigns this reason code to every COUNT_ADJUST row, and ResolveLabel maps it
    /// straight to CountShrinkLabel.
    /// </summary>
    public const string CountShrinkCode = "COUNT_SHRINK";
    public const string CountShrinkLabel = "Sayım Farkı";
    public const string UnspecifiedLabel = "Belirtilmemiş";
    /// <summary>
    /// Caps on what RunAsync returns. Detail and product lists are cut after sorting, while the
    /// source cap limits how many rows are read at all.
    /// </summary>
    private const int MaxDetailRows = 500;
    private const int MaxProductRows = 200;
    internal const int MaxSourceRows = 50_000;

    /// <summary>
    /// Reads up to maxSourceRows movement rows newest-first, then builds every breakdown in memory
    /// from them. The summary totals come from SQL only when the read was cut short.
    /// </summary>
    public static async Task<WasteReadModel> RunAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        string? warehouseId,
        ReportsOptions options,
        SqlDialect dialect,
        TimeZoneInfo branchTimeZone,
        CancellationToken ct,
        int maxSourceRows = MaxSourceRows)
    {
        // One extra row is requested so that getting maxSourceRows + 1 rows shows the set was cut
        // without running a separate count first.
        var parameters = Params(scope, filter, warehouseId, dialect, maxSourceRows + 1);
        var source = EventSource(filter, dialect, warehouseId);
        var ulidParam = dialect.UlidParam;
        // Supplies the net sales figure that the waste-to-sales ratio in the summary is computed
        // against.
        var endOfDay = await EndOfDayQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);
        var readable = await LoadReasonLabelsAsync(conn, tx, scope.TenantId, options, ct);
        // The outer query turns NULL text into '' (or a placeholder name) so SourceRow strings are
        // non-null. RowKey breaks ties in OccurredAt, which keeps the cut point stable between
        // runs.
        var rows = (await SafeListQuery.QueryListSafeAsync<SourceRow>(conn, new CommandDefinition($"""
                                                                                                   SELECT x.RowKey AS RowKey, x.Source AS Source, COALESCE(x.ReasonCode, '') AS ReasonCode,
                                                                                                          COALESCE(x.ProductId, '') AS ProductId, COALESCE(x.ProductName, '') AS ProductName,
                                                                                                          COALESCE(x.Unit, '') AS UnitCode, x.Quantity AS Quantity, x.CostMinor AS CostMinor, x.ZeroCost AS ZeroCost,
                                                                                                          COALESCE(x.UserId, '') AS UserId, COALESCE(u.full_name, '(bilinmiyor)') AS UserName,
                                                                                                          x.OccurredAt AS OccurredAt, COALESCE(x.Note, '') AS Note, COALESCE(x.DocumentId, '') AS DocumentId,
                                                                                                          COALESCE(x.CategoryId, '') AS CategoryId, COALESCE(c.name, 'Kategorisiz') AS CategoryName
                                                                                                     FROM ({source}) x
                                                                                                     LEFT JOIN categories c ON c.id = x.CategoryId AND c.tenant_id = {ulidParam("@TenantId")}
                                                                                                     LEFT JOIN users u ON u.id = x.UserId AND u.tenant_id = {ulidParam("@TenantId")}
                                                                                                    ORDER BY x.OccurredAt DESC, x.RowKey DESC
                                                                                                    LIMIT @SourceLimit
                                                                                                   """, parameters, tx, commandTimeout: options.QueryTimeoutSeconds, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .ToList();
        // With maxSourceRows = 3 and 4 rows read, the set is marked truncated and the fourth,
        // oldest row is dropped.
        var sourceTruncated = rows.Count > maxSourceRows;
        if (sourceTruncated)
        {
            rows.RemoveRange(maxSourceRows, rows.Count - maxSourceRows);
        }

        // When truncated, totals are recomputed in SQL over the whole source, so the summary
        // covers every row. The breakdowns below still cover only the kept newest rows.
        var totalsRow = sourceTruncated
            ? await TotalsCoreAsync(conn, tx, source, parameters, options, dialect, ct)
            : new TotalsRow
            {
                TotalCostMinor = rows.Sum(r => r.CostMinor),
                MovementCount = rows.Count,
                ZeroCostCount = rows.Sum(r => r.ZeroCost)
            };

        // Blank reason codes become one null-keyed group, which ResolveLabel labels as
        // unspecified. Ties in cost are broken by count and then by label, so the order is stable.
        var byReason = rows
            .GroupBy(r => NullIfBlank(r.ReasonCode), StringComparer.Ordinal)
            .Select(g => new WasteReasonItem(g.Key, ResolveLabel(g.Key, readable), g.Sum(x => x.CostMinor), g.LongCount()))
            .OrderByDescending(r => r.CostMinor).ThenByDescending(r => r.Count).ThenBy(r => r.Label, StringComparer.Ordinal)
            .ToArray();
        var bySource = rows
            .GroupBy(r => r.Source, StringComparer.Ordinal)
            .Select(g => new WasteSourceItem(g.Key, g.Sum(x => x.CostMinor), g.LongCount()))
            .OrderByDescending(r => r.CostMinor).ThenBy(r => r.Source, StringComparer.Ordinal)
            .ToArray();
        // Rows are grouped by product and unit together, so one product recorded in two units
        // yields two lines. The ordinal maximum name is chosen so that differing name snapshots
        // give a stable result, and any non-empty name beats ''.
        var byProduct = rows
            .GroupBy(r => new { r.ProductId, r.UnitCode })
            .Select(g => (ProductId: NullIfBlank(g.Key.ProductId), Name: g.Select(x => x.ProductName).Max(StringComparer.Ordinal) ?? string.Empty,
                Unit: g.Key.UnitCode, Quantity: g.Sum(x => x.Quantity), CostMinor: g.Sum(x => x.CostMinor), Count: g.LongCount()))
            .OrderByDescending(g => g.CostMinor).ThenBy(g => g.Name, StringComparer.Ordinal).ThenBy(g => g.ProductId, StringComparer.Ordinal)
            .ToList();
        // Category and user groups key on both id and joined name, with blank ids becoming null in
        // the output items.
        var byCategory = rows
            .GroupBy(r => new { r.CategoryId, r.CategoryName })
            .Select(g => new WasteCategoryItem(NullIfBlank(g.Key.CategoryId), g.Key.CategoryName, g.Sum(x => x.CostMinor), g.LongCount()))
            .OrderByDescending(r => r.CostMinor).ThenBy(r => r.CategoryName, StringComparer.Ordinal).ThenBy(r => r.CategoryId, StringComparer.Ordinal)
            .ToArray();
        var byUser = rows
            .GroupBy(r => new { r.UserId, r.UserName })
            .Select(g => new WasteUserItem(NullIfBlank(g.Key.UserId), g.Key.UserName, g.Sum(x => x.CostMinor), g.LongCount()))
            .OrderByDescending(r => r.CostMinor).ThenBy(r => r.UserName, StringComparer.Ordinal).ThenBy(r => r.UserId, StringComparer.Ordinal)
            .ToArray();
        // Each UTC timestamp is mapped to a branch-local business day key. Groups are ordered by
        // that key with ordinal comparison, which assumes the keys sort chronologically as text.
        var byDay = rows
            .Select(r => (Day: BusinessDay.Of(ReportTimeHelper.ParseUtc(r.OccurredAt), branchTimeZone), r.CostMinor))
            .GroupBy(r => r.Day, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new WasteDayItem(g.Key, g.Sum(x => x.CostMinor), g.Count()))
            .ToArray();
        // Rows are already newest-first, so the detail list holds the most recent MaxDetailRows
        // entries. Blank names and units get display placeholders here, as in the product list.
        var detail = rows.Take(MaxDetailRows)
            .Select(r =>
            {
                var reason = NullIfBlank(r.ReasonCode);
                return new WasteDetailItem(ReportTimeHelper.ParseUtc(r.OccurredAt), NullIfBlank(r.ProductId),
                    string.IsNullOrWhiteSpace(r.ProductName) ? "(ürün)" : r.ProductName, r.Quantity,
                    string.IsNullOrWhiteSpace(r.UnitCode) ? "ADET" : r.UnitCode, r.CostMinor, reason,
                    ResolveLabel(reason, readable), r.Source, r.UserName, NullIfBlank(r.Note), NullIfBlank(r.DocumentId)?.Trim());
            })
            .ToArray();
        var summary = new WasteSummary(
            totalsRow.TotalCostMinor,
            totalsRow.MovementCount,
            totalsRow.ZeroCostCount,
            endOfDay.NetSalesMinor,
            filter.ShiftId is null ? RatioBp(totalsRow.TotalCostMinor, endOfDay.NetSalesMinor) : null);
        return new WasteReadModel(
            warehouseId,
            summary,
            byReason,
            bySource,
            byProduct.Take(MaxProductRows)
                .Select(r => new WasteProductItem(r.ProductId, string.IsNullOrWhiteSpace(r.Name) ? "(ürün)" : r.Name,
                    string.IsNullOrWhiteSpace(r.Unit) ? "ADET" : r.Unit, r.Quantity, r.CostMinor, r.Count))
                .ToArray(),
            sourceTruncated || byProduct.Count > MaxProductRows,
            byCategory,
            byDay,
            byUser,
            detail,
            sourceTruncated || rows.Count > MaxDetailRows);
    }

    /// <summary>
    /// Undoes the '' produced by the outer query's COALESCE, so that empty or whitespace-only
    /// values reach the model as null.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Opens its own connection and runs the aggregate over the full source with no warehouse
    /// filter. The zero-cost count is dropped from the result.
    /// </summary>
    public static async Task<WasteTotals> TotalsAsync(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var source = EventSource(filter, dialect, null);
        // A source limit of 0 is passed because the totals query has no LIMIT clause.
        var totals = await TotalsCoreAsync(conn, null, source, Params(scope, filter, null, dialect, 0), options, dialect, ct);
        return new WasteTotals(totals.TotalCostMinor, totals.MovementCount);
    }

    /// <summary>
    /// A best-effort variant for embedding waste totals in other reports. It returns null for
    /// shift-filtered requests and for any failure except a cancellation the caller asked for.
    /// </summary>
    public static async Task<WasteTotals?> TryTotalsAsync(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        ILogger logger,
        string reportName,
        CancellationToken ct)
    {
        if (filter.ShiftId is not null)
        {
            return null;
        }

        try
        {
            return await TotalsAsync(factory, dialect, scope, filter, options, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation caused by this call's own token is passed on. Other
            // OperationCanceledExceptions, such as timeouts, fall through to the logged null
            // result below.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Zayi bilgi satırı hesaplanamadı; rapor zayisiz döndü. Report={ReportName} TenantId={TenantId} TerminalId={TerminalId}", reportName, scope.TenantId, scope.TerminalId);
            return null;
        }
    }

    /// <summary>
    /// Gives waste as basis points of net sales, rounded away from zero. For example, 1,250 over
    /// 50,000 gives 250, and 1 over 3 gives 3333.33, which rounds to 3333.
    /// </summary>
    internal static long? RatioBp(long wasteMinor, long netSalesMinor) =>
        netSalesMinor <= 0 ? null : (long)decimal.Round(wasteMinor * 10_000m / netSalesMinor, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Resolves a label in this order: blank code, count shrink, built-in source codes, the tenant
    /// catalog (skipped if its label is blank), the system defaults, and finally the raw code
    /// itself.
    /// </summary>
    internal static string ResolveLabel(string? code, IReadOnlyDictionary<string, string> catalog)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return UnspecifiedLabel;
        }

        if (code == CountShrinkCode)
        {
            return CountShrinkLabel;
        }

        if (StockWasteReasons.BuiltInSourceCodes.TryGetValue(code, out var builtInLabel))
        {
            return builtInLabel;
        }

        if (catalog.TryGetValue(code, out var label) && !string.IsNullOrWhiteSpace(label))
        {
            return label;
        }

        foreach (var (defaultCode, defaultLabel) in StockWasteReasons.SystemDefaults)
        {
            if (defaultCode == code)
            {
                return defaultLabel;
            }
        }

        return code;
    }

    /// <summary>
    /// Reads the tenant's reason catalog into an ordinal map. If a code appears more than once, the
    /// last row read wins.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string>> LoadReasonLabelsAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, ReportsOptions options, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<LabelRow>(new CommandDefinition(
            "SELECT code AS Code, label AS Label FROM stock_waste_reasons WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            map[row.Code] = row.Label;
        }

        return map;
    }

    /// <summary>
    /// Splits the source totals into count shortage (COUNT rows) and all other waste, which
    /// includes customer returns when no warehouse is given. A second query sums positive count
    /// adjustments, which the source excludes.
    /// </summary>
    internal static async Task<(long WasteMinor, long CountShortageMinor, long EntryMinor, long ZeroCostCount)> ProfitLossTotalsAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, ReportFilterRange filter, ReportsOptions options,
        SqlDialect dialect, CancellationToken ct)
    {
        // The limit is 0 because neither query here uses it.
        var parameters = Params(scope, filter, null, dialect, 0);
        var source = EventSource(filter, dialect, null);
        var longType = dialect.AsLong;
        var totals = await conn.QuerySingleAsync<ProfitLossWasteRow>(new CommandDefinition($"""
                                                                                            SELECT COALESCE({longType("SUM(CASE WHEN x.Source <> 'COUNT' THEN x.CostMinor ELSE 0 END)")}, 0) AS Waste,
                                                                                                   COALESCE({longType("SUM(CASE WHEN x.Source = 'COUNT' THEN x.CostMinor ELSE 0 END)")}, 0) AS CountShortage,
                                                                                                   COALESCE({longType("SUM(x.ZeroCost)")}, 0) AS ZeroCost
                                                                                              FROM ({source}) x
                                                                                            """,
            parameters, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        var sqlite = dialect == SqlDialect.Sqlite;
        // SQLite stores timestamps as text, so the 'T' separator is replaced with a space to make
        // the text comparison line up with the SqliteInstant format of the bounds.
        string Ts(string column) => sqlite ? $"REPLACE({column}, 'T', ' ')" : column;
        var ulidParam = dialect.UlidParam;
        // A terminal filter, when present, replaces the branch filter. Note that this entry query
        // has no warehouse condition.
        var scopeCondition = filter.TerminalId is null ? $"sm.branch_id = {ulidParam("@BranchId")}" : $"sm.terminal_id = {ulidParam("@TerminalId")}";
        // Sayım girişi (COUNT_ADJUST qty>0) ayrı toplanır — sayım EKSİĞİ (qty<0) zaten Waste/CountShortage'a dahil.
        var entryMinor = await conn.ExecuteScalarAsync<long>(new CommandDefinition($"""
                                                                                     SELECT COALESCE({longType("SUM(ABS(COALESCE(sm.total_cost, 0)))")}, 0)
                                                                                       FROM stock_movements sm
                                                                                      WHERE sm.tenant_id = {ulidParam("@TenantId")} AND {scopeCondition}
                                                                                        AND (@CashierId IS NULL OR sm.user_id = {ulidParam("@CashierId")})
                                                                                        AND {Ts("sm.occurred_at")} >= @FromUtc AND {Ts("sm.occurred_at")} < @ToUtc
                                                                                        AND sm.reversal_of_movement_id IS NULL
                                                                                        AND sm.movement_type = 'COUNT_ADJUST' AND sm.quantity > 0
                                                                                     """,
            parameters, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        // The count shortage and the positive entry total are returned apart, so callers can show
        // or net them separately.
        return (totals.Waste, totals.CountShortage, entryMinor, totals.ZeroCost);
    }

    /// <summary>
    /// Aggregates the whole source with no row limit. COALESCE turns sums over an empty set into 0,
    /// so an empty range gives all-zero totals.
    /// </summary>
    private static async Task<TotalsRow> TotalsCoreAsync(IDbConnection conn, IDbTransaction? tx, string source, object parameters, ReportsOptions options, SqlDialect dialect, CancellationToken ct)
    {
        return await conn.QuerySingleAsync<TotalsRow>(new CommandDefinition(
            $"""
             SELECT COALESCE({dialect.AsLong("SUM(x.CostMinor)")}, 0) AS TotalCostMinor,
                    COUNT(*) AS MovementCount,
                    COALESCE({dialect.AsLong("SUM(x.ZeroCost)")}, 0) AS ZeroCostCount
               FROM ({source}) x
             """, parameters, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
    }

    /// <summary>
    /// The same parameter object serves every query, and Dapper binds only the names each SQL text
    /// uses. SQLite gets text bounds, and other dialects get the DateTimeOffset values.
    /// </summary>
    private static object Params(AuthenticatedScope scope, ReportFilterRange filter, string? warehouseId, SqlDialect dialect, int sourceLimit) =>
        new
        {
            scope.TenantId,
            scope.BranchId,
            filter.TerminalId,
            filter.CashierId,
            FromUtc = dialect == SqlDialect.Sqlite ? SqliteInstant(filter.FromUtc) : (object)filter.FromUtc,
            ToUtc = dialect == SqlDialect.Sqlite ? SqliteInstant(filter.ToUtc) : (object)filter.ToUtc,
            WarehouseId = warehouseId,
            SourceLimit = sourceLimit
        };

    /// <summary>
    /// FFFFFFF drops trailing zero fractions, and a whole-second instant leaves a bare '.', which
    /// TrimEnd removes before "+00:00" is appended. This matches the text that Ts produces from
    /// stored columns.
    /// </summary>
    private static string SqliteInstant(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.') + "+00:00";

    /// <summary>
    /// Returns SQL for a subquery with the column aliases that SourceRow and the aggregate queries
    /// expect. With a warehouse id, only stock movements are included, because return lines carry
    /// no warehouse to filter on.
    /// </summary>
    private static string EventSource(ReportFilterRange filter, SqlDialect dialect, string? warehouseId)
    {
        var sqlite = dialect == SqlDialect.Sqlite;
        var ulidParam = dialect.UlidParam;
        string Ts(string column) => sqlite ? $"REPLACE({column}, 'T', ' ')" : column;
        // TsText feeds OccurredAt, which SourceRow reads as a string and RunAsync parses. Ts is
        // used only in WHERE comparisons.
        string TsText(string column) => sqlite ? $"REPLACE({column}, 'T', ' ')" : dialect.TimestampAsText(column);
        // A terminal id narrows the rows to that terminal instead of the whole branch.
        string Scope(string alias) => filter.TerminalId is null ? $"{alias}.branch_id = {ulidParam("@BranchId")}" : $"{alias}.terminal_id = {ulidParam("@TerminalId")}";
        var longType = dialect.AsLong;
        // Count adjustments become COUNT with reason COUNT_SHRINK. WASTE from a check cancel or
        // line void becomes CANCEL, and other WASTE and every LOSS become ENTRY. Quantity and cost
        // are absolute values, so negative count adjustments add positive cost, and reversed
        // movements are left out.
        var movements = $"""
                          SELECT sm.id AS RowKey,
                                 CASE WHEN sm.movement_type = 'COUNT_ADJUST' THEN '{SourceCount}'
                                      WHEN sm.movement_type = 'WASTE' AND COALESCE(sm.document_type, '') IN ('CHECK_CANCEL', 'LINE_VOID') THEN '{SourceCancel}'
                                      ELSE '{SourceEntry}' END AS Source,
                                 CASE WHEN sm.movement_type = 'COUNT_ADJUST' THEN '{CountShrinkCode}' ELSE sm.reason_code END AS ReasonCode,
                                 sm.product_id AS ProductId,
                                 COALESCE(NULLIF(sm.product_name, ''), p.name) AS ProductName,
                                 sm.unit AS Unit,
                                 {longType("ABS(sm.quantity)")} AS Quantity,
                                 {longType("ABS(COALESCE(sm.total_cost, 0))")} AS CostMinor,
                                 {longType("CASE WHEN COALESCE(sm.unit_cost, 0) = 0 THEN 1 ELSE 0 END")} AS ZeroCost,
                                 sm.user_id AS UserId,
                                 {TsText("sm.occurred_at")} AS OccurredAt,
                                 sm.note AS Note,
                                 sm.document_id AS DocumentId,
                                 p.category_id AS CategoryId
                            FROM stock_movements sm
                            LEFT JOIN products p ON p.id = sm.product_id AND p.tenant_id = sm.tenant_id
                           WHERE sm.tenant_id = {ulidParam("@TenantId")} AND {Scope("sm")}
                             AND (@CashierId IS NULL OR sm.user_id = {ulidParam("@CashierId")})
                             AND (@WarehouseId IS NULL OR sm.warehouse_id = {ulidParam("@WarehouseId")})
                             AND {Ts("sm.occurred_at")} >= @FromUtc AND {Ts("sm.occurred_at")} < @ToUtc
                             AND sm.reversal_of_movement_id IS NULL
                             AND (sm.movement_type IN ('WASTE', 'LOSS') OR (sm.movement_type = 'COUNT_ADJUST' AND sm.quantity < 0))
                          """;
        if (warehouseId is not null)
        {
            return movements;
        }

        // Return lines kept as waste are added as RETURN rows. Adding 500 before dividing by 1000
        // rounds halves upward under integer division, so a price of 1234 and a quantity of 3 give
        // (3702 + 500) / 1000 = 4. A sale unit that differs from the product unit gives cost 0 and
        // is flagged as zero-cost.
        return movements + $"""

                            UNION ALL
                            SELECT rl.id AS RowKey,
                                   '{SourceReturn}' AS Source,
                                   'CUSTOMER_RETURN' AS ReasonCode,
                                   rl.product_id AS ProductId,
                                   COALESCE(NULLIF(sl.product_name, ''), p.name) AS ProductName,
                                   COALESCE(sl.unit, p.unit) AS Unit,
                                   {longType("ABS(rl.returned_quantity)")} AS Quantity,
                                   {longType("CASE WHEN (sl.unit IS NOT NULL AND p.unit IS NOT NULL AND sl.unit <> p.unit) THEN 0 ELSE COALESCE((p.purchase_price * ABS(rl.returned_quantity) + 500) / 1000, 0) END")} AS CostMinor,
                                   {longType("CASE WHEN (sl.unit IS NOT NULL AND p.unit IS NOT NULL AND sl.unit <> p.unit) OR COALESCE(p.purchase_price, 0) = 0 THEN 1 ELSE 0 END")} AS ZeroCost,
                                   r.performed_by AS UserId,
                                   {TsText("r.created_at")} AS OccurredAt,
                                   r.reason AS Note,
                                   r.id AS DocumentId,
                                   p.category_id AS CategoryId
                              FROM return_lines rl
                              JOIN returns r ON r.id = rl.return_id
                              LEFT JOIN sale_lines sl ON sl.id = rl.original_sale_line_id
                              LEFT JOIN products p ON p.id = rl.product_id AND p.tenant_id = r.tenant_id
                             WHERE r.tenant_id = {ulidParam("@TenantId")} AND {Scope("r")}
                               AND (@CashierId IS NULL OR r.performed_by = {ulidParam("@CashierId")})
                               AND rl.disposition = 'waste'
                               AND {Ts("r.created_at")} >= @FromUtc AND {Ts("r.created_at")} < @ToUtc
                            """;
    }

    /// <summary>
    /// Dapper target for one tenant reason catalog row.
    /// </summary>
    private sealed class LabelRow
    {
        public string Code { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// Dapper target for the split sums in ProfitLossTotalsAsync, matched by column alias.
    /// </summary>
    private sealed class ProfitLossWasteRow
    {
        public long Waste { get; set; }
        public long CountShortage { get; set; }
        public long ZeroCost { get; set; }
    }

    /// <summary>
    /// Dapper target for one row of the outer RunAsync query. OccurredAt stays as dialect text
    /// until ReportTimeHelper.ParseUtc reads it.
    /// </summary>
    private sealed class SourceRow
    {
        public string RowKey { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string ReasonCode { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string UnitCode { get; set; } = string.Empty;
        public long Quantity { get; set; }
        public long CostMinor { get; set; }
        public long ZeroCost { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string OccurredAt { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string DocumentId { get; set; } = string.Empty;
        public string CategoryId { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Dapper target for TotalsCoreAsync, and also built in memory by RunAsync when the source was
    /// not cut.
    /// </summary>
    private sealed class TotalsRow
    {
        public long TotalCostMinor { get; set; }
        public long MovementCount { get; set; }
        public long ZeroCostCount { get; set; }
    }
}
