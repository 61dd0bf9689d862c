using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// One snapshot-consistent database pass for the detailed report exports. Each query is a
/// separately built command, but all of them run on the SAME open transaction, so no write
/// can interleave.
///
/// PostgreSQL uses <c>REPEATABLE READ</c>; SQLite uses its default transaction.
/// </summary>
public static class DetailedReportComposer
{
    public static async Task<DetailedReportReadModel> ComposeAsync(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        TimeProvider clock,
        bool pdfAvailable,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        using var tx = dialect == SqlDialect.Postgres
            ? conn.BeginTransaction(System.Data.IsolationLevel.RepeatableRead)
            : conn.BeginTransaction();
        try
        {
            // Commit only after every query of the pass has succeeded.
            var model = await RunAllAsync(conn, tx, dialect, scope, filter, options, clock, pdfAvailable, ct);
            tx.Commit();
            return model;
        }
        catch
        {
            // Rolling back only releases the read snapshot, since this pass writes nothing. The
            // bare throw keeps the original exception and stack.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Runs all supporting queries on an already-open connection and transaction; neither
    /// begins nor commits a transaction itself.
    /// </summary>
    public static async Task<DetailedReportReadModel> RunAllAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        TimeProvider clock,
        bool pdfAvailable,
        CancellationToken ct)
    {
        var (context, branchTimeZone) = await ReportContextBuilder.BuildAsync(
            conn, tx, scope, filter, options, dialect, clock.GetUtcNow(), pdfAvailable, ct);
        // The ledger is computed once and passed to end-of-day, cash and reconciliation, so all
        // three report the same figures. It must therefore run before them.
        var cashLedger = await CashLedgerAggregate.ComputeAsync(conn, tx, scope, filter, options, dialect, ct);
        var endOfDay = await EndOfDayQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct, cashLedger);
        var cash = await CashQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct, cashLedger);
        var expense = await ExpenseQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);
        var cashier = await CashierQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);
        var sales = await SalesQuery.RunAsync(conn, tx, scope, filter, options, dialect, branchTimeZone, ct);
        var reconciliation = await ReportReconciliationQuery.RunAsync(conn, tx, scope, filter, options, dialect, cashLedger, ct);

        // Report-level warnings describe how this export reads the data, so they are added
        // to the warnings already collected by the context builder.
        var warnings = context.Warnings.ToList();
        // A return alone, with no sales in the period, is enough to add the warning, because net
        // sales can then be negative.
        if (endOfDay.ReturnTotalMinor != 0 || endOfDay.ReturnedReceiptCount > 0)
        {
            warnings.Add(new ReportWarning(
                "RETURN_ATTRIBUTED_TO_RETURN_DATE",
                "İadeler, iadenin yapıldığı tarihte gösterilir (orijinal satış başka bir günde olabilir). Bu dönemde satış yoksa ya da iade satıştan büyükse net satış eksi görünebilir."));
        }

        // Only the detail lists are cut, so the totals stay complete and the warning says so.
        if (cash.MovementsTruncated || expense.ItemsTruncated)
        {
            warnings.Add(new ReportWarning(
                "DETAIL_ROWS_TRUNCATED",
                "Detay satır listesi (kasa hareketleri ve/veya gider kalemleri) çok uzun olduğu için kesildi; üstteki toplamlar yine de tamdır. Daha kısa bir tarih aralığı seçerek tüm satırları görebilirsiniz."));
        }

        // The with-expression yields a new context. The builder's own Warnings list is left as it
        // was, because warnings is a copy made by ToList.
        var finalizedContext = context with { Warnings = warnings };
        return new DetailedReportReadModel(filter, finalizedContext, reconciliation, endOfDay, cash, expense, cashier, sales);
    }
}
