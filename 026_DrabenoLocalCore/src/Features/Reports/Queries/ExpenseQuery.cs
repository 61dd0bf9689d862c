/*
 * Builds the expense report for one tenant and time window from the gider table. It runs two reads
 * in the same connection and optional transaction: a grouped per-category total, with an EXISTS
 * probe passed alongside it through ReportSqlGuard, and a newest-first list of individual expenses
 * capped at the configured detail limit. Both queries apply the same filters: tenant, terminal
 * scope, active rows, optional cashier, and a half-open date range. The results are mapped from
 * private row records into the public read model, and payment codes become display labels.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class ExpenseQuery
{
    public static async Task<ExpenseReadModel> RunAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        Drabeno.LocalCore.Data.SqlDialect dialect,
        CancellationToken ct)
    {
        // These values are shared by both queries. A null CashierId matches every cashier, and the
        // range includes FromUtc but excludes ToUtc.
        var scopeParams = new
        {
            TenantId = scope.TenantId,
            BranchId = scope.BranchId,
            TerminalId = filter.TerminalId,
            CashierId = filter.CashierId,
            FromUtc = filter.FromUtc,
            ToUtc = filter.ToUtc,
            Limit = options.MaxDetailRows,
        };
        // The totals have no row limit, so they cover every matching expense. COALESCE turns an
        // empty SUM into 0. Sorting by name and then id keeps categories with equal amounts in a
        // stable order.
        var categoryRows = await ReportSqlGuard.QueryGroupedAsync<CategoryRow>(
            conn,
            tx,
            $$"""
SELECT EXISTS(
    SELECT 1 FROM gider g
     WHERE g.tenant_id=@TenantId AND {{ReportScopeSql.Terminal("g", filter)}} AND g.is_active
       AND (@CashierId IS NULL OR g.user_id=@CashierId)
       AND g.tarih >= @FromUtc AND g.tarih < @ToUtc)
""",
            $"""
SELECT g.kategori_id AS CategoryId, k.ad AS CategoryName,
       COALESCE({dialect.AsLong("SUM(g.tutar_kurus)")}, 0) AS AmountMinor, COUNT(*) AS ItemCount
  FROM gider g
  JOIN gider_kategori k ON k.id = g.kategori_id AND k.tenant_id = g.tenant_id
 WHERE g.tenant_id=@TenantId AND {ReportScopeSql.Terminal("g", filter)} AND g.is_active
   AND (@CashierId IS NULL OR g.user_id=@CashierId)
   AND g.tarih >= @FromUtc AND g.tarih < @ToUtc
 GROUP BY g.kategori_id, k.ad
 ORDER BY AmountMinor DESC, k.ad, g.kategori_id
""",
            scopeParams,
            options.QueryTimeoutSeconds,
            ct);
        // The category join is inner, so an expense only appears if its category row exists. The
        // user and terminal joins are LEFT joins, so a missing user or terminal leaves the name
        // null but keeps the expense.
        var itemSql =
$"""
SELECT g.id AS ExpenseId, {dialect.TimestampAsText("g.tarih")} AS OccurredAt, g.kategori_id AS CategoryId,
       k.ad AS CategoryName, g.aciklama AS Description, g.odeme_yontemi AS PaymentTypeCode,
       g.tutar_kurus AS AmountMinor, g.user_id AS CashierId, u.full_name AS CashierName,
       g.terminal_id AS TerminalId, t.name AS TerminalName
  FROM gider g
  JOIN gider_kategori k ON k.id = g.kategori_id AND k.tenant_id = g.tenant_id
  LEFT JOIN users u ON u.id = g.user_id AND u.tenant_id = g.tenant_id
  LEFT JOIN terminals t ON t.id = g.terminal_id AND t.tenant_id = g.tenant_id
 WHERE g.tenant_id=@TenantId AND {ReportScopeSql.Terminal("g", filter)} AND g.is_active
   AND (@CashierId IS NULL OR g.user_id=@CashierId)
   AND g.tarih >= @FromUtc AND g.tarih < @ToUtc
 ORDER BY g.tarih DESC, g.id DESC
 LIMIT @Limit
""";
        // The query asks for one row more than the limit so truncation can be detected. For
        // example, with MaxDetailRows = 500 it requests 501 rows.
        var rows = (await conn.QueryAsync<ItemRow>(new CommandDefinition(itemSql, new
        {
            scopeParams.TenantId,
            scopeParams.BranchId,
            scopeParams.TerminalId,
            scopeParams.CashierId,
            scopeParams.FromUtc,
            scopeParams.ToUtc,
            Limit = options.MaxDetailRows + 1,
        }, tx, options.QueryTimeoutSeconds, cancellationToken: ct))).AsList();
        var truncated = rows.Count > options.MaxDetailRows;
        // The extra row is the last one. Because of the tarih DESC, id DESC order, it is the
        // oldest row, so the newest MaxDetailRows rows are kept.
        if (truncated) rows.RemoveAt(rows.Count - 1);
        var byCat = categoryRows.Select(r => new ExpenseCategorySummary(
                r.CategoryId, r.CategoryName, r.AmountMinor, r.ItemCount))
            .ToArray();
        var items = rows.Select(r => new ExpenseReportItem(
                r.ExpenseId,
                ReportTimeHelper.ParseUtc(r.OccurredAt),
                r.CategoryId,
                r.CategoryName,
                r.Description,
                r.PaymentTypeCode,
                ExpensePaymentTypeNames.DisplayName(r.PaymentTypeCode),
                r.AmountMinor,
                r.CashierId,
                r.CashierName,
                r.TerminalId,
                r.TerminalName))
            .ToArray();
        // The grand totals are summed from the category summaries, not from the item list. This
        // keeps them complete even when the detail list is truncated.
        return new ExpenseReadModel(
            byCat.Sum(c => c.AmountMinor),
            byCat.Sum(c => c.ItemCount),
            byCat,
            items,
            truncated);
    }

    /// <summary>
    /// Dapper fills this record by matching the SQL column aliases.
    /// </summary>
    private sealed record CategoryRow(
        string CategoryId,
        string CategoryName,
        long AmountMinor,
        long ItemCount);

    private sealed record ItemRow(
        string ExpenseId,
        string OccurredAt,
        string CategoryId,
        string CategoryName,
        string? Description,
        string PaymentTypeCode,
        long AmountMinor,
        string? CashierId,
        string? CashierName,
        string? TerminalId,
        string? TerminalName);
}

internal static class ExpensePaymentTypeNames
{
    /// <summary>
    /// Unknown codes are returned unchanged rather than failing.
    /// </summary>
    public static string DisplayName(string code) => code switch
    {
        "nakit" => "Nakit",
        "kart" => "Kart",
        "havale" => "Havale",
        "diger" => "Diğer",
        _ => code,
    };
}
