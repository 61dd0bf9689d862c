/*
 * Computes the cash-drawer totals for a report window by running five aggregate queries, one after
 * another, on the caller's connection and optional transaction. The queries cover net cash sales,
 * cash refund legs, cash expenses, branch cash-box movements and current-account collections, and
 * each one returns 0 instead of null when no rows match. All of them use the same half-open UTC
 * window [FromUtc, ToUtc). The results are packed into one CashLedgerTotals value. Whether the
 * branch cash-box movements count toward the drawer depends on IncludesBranchCash.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// All amounts are long minor-unit integers that come straight from the SQL sums.
/// </summary>
public sealed record CashLedgerTotals(
    long CashSalesMinor,
    long CashRefundsMinor,
    long CashExpensesMinor,
    long CashInMinor,
    long CashOutMinor,
    // Cari (tahsilat-bazlı): kasiyer + terminal (terminalsiz kayıtlar dahil) filtresi; vardiya filtresi
    // uygulanmaz. Zaman penceresi: satışlarla aynı UTC [From,To).
    long CurrentAccountCollectionsMinor,
    long CurrentAccountCardCollectionsMinor)
{
    // Şube kasası (NAKIT_KASA) hareketleri: IncludesBranchCash'ten bağımsız her zaman dolu; CashInMinor/CashOutMinor
    // ise yalnız IncludesBranchCash iken bu değerleri taşır, aksi hâlde 0.
    public long BranchCashInMinor { get; init; }
    public long BranchCashOutMinor { get; init; }
}

internal static class CashLedgerAggregate
{
    /// <summary>
    /// Each query is awaited before the next one starts, so they never overlap on the shared
    /// connection and transaction. The options value supplies the command timeout for every query.
    /// </summary>
    public static async Task<CashLedgerTotals> ComputeAsync(IDbConnection conn, IDbTransaction? tx,
        AuthenticatedScope scope, ReportFilterRange filter, ReportsOptions options, SqlDialect dialect, CancellationToken ct)
    {
        // This parameter set is shared by the sales, refunds, expenses and collections queries.
        var saleScopeParams = new
        {
            scope.TenantId, scope.BranchId, filter.TerminalId, filter.CashierId, filter.ShiftId,
            filter.FromUtc, filter.ToUtc,
        };
        // The cash-box parameters leave out terminal and shift, because branch movements are
        // filtered only by branch, actor and time.
        var kasaScopeParams = new
        {
            scope.TenantId, scope.BranchId, filter.CashierId, filter.FromUtc, filter.ToUtc,
        };

        // Change handed back is subtracted, so a 200 cash payment with 30 change adds 170.
        // Refunded and partially refunded sales still count in full here, because their refunds
        // are summed separately in the next query.
        var cashSales = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
            SELECT COALESCE(SUM(sp.amount - sp.change_given), 0)
              FROM sale_payments sp
              JOIN sales s ON s.id = sp.sale_id
             WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
               AND (@CashierId IS NULL OR s.user_id=@CashierId)
               AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
               AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
               AND s.status IN ('Completed','Refunded','PartiallyRefunded')
               AND sp.method = 'CASH'
            """, saleScopeParams, tx, options.QueryTimeoutSeconds, flags: CommandFlags.Buffered, cancellationToken: ct));

        // Refunds are summed from refund payment legs and their own window predicate, and only
        // CASH legs are kept.
        var cashRefunds = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
            SELECT COALESCE({dialect.AsLong("SUM(x.amount)")}, 0)
              FROM {RefundLedger.PaymentLegs} x
             WHERE {RefundLedger.InWindow("x", filter)}
               AND x.method = 'CASH'
            """, saleScopeParams, tx, options.QueryTimeoutSeconds, flags: CommandFlags.Buffered, cancellationToken: ct));

        // Only active expense rows paid 'nakit' are counted. There is no shift filter here, unlike
        // the sales query.
        var cashExpenses = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
            SELECT COALESCE(SUM(g.tutar_kurus), 0)
              FROM gider g
             WHERE g.tenant_id=@TenantId AND {ReportScopeSql.Terminal("g", filter)} AND g.is_active
               AND (@CashierId IS NULL OR g.user_id=@CashierId)
               AND g.tarih >= @FromUtc AND g.tarih < @ToUtc
               AND g.odeme_yontemi = 'nakit'
            """, saleScopeParams, tx, options.QueryTimeoutSeconds, flags: CommandFlags.Buffered, cancellationToken: ct));

        // GIRIS rows add to CashInMinor and CIKIS rows add to CashOutMinor. Only NAKIT_KASA
        // accounts of the scope's branch are included.
        var movementTotals = await conn.QuerySingleAsync<MovementRow>(new CommandDefinition(
            $"""
            SELECT
                COALESCE({dialect.AsLong("SUM(CASE WHEN kh.yon='GIRIS' THEN kh.tutar_kurus ELSE 0 END)")}, 0) AS CashInMinor,
                COALESCE({dialect.AsLong("SUM(CASE WHEN kh.yon='CIKIS' THEN kh.tutar_kurus ELSE 0 END)")}, 0) AS CashOutMinor
              FROM kasa_hareket kh
              JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id
             WHERE ka.tenant_id=@TenantId AND ka.branch_id=@BranchId AND ka.tip='NAKIT_KASA'
               -- MANUEL + kurye kaynaklı fark/avans hareketleri (FAZ 4, CourierCashRegister): satış nakdi SATIS ile
               -- ayrı sayıldığından burada yalnız fiziksel çekmeceyi değiştiren kurye hareketleri eklenir.
               -- DeliveryPaymentCorrection (0443): önden kapatılan paket kapıda nakit↔kart ödendi — satış nakit olarak
               -- sayıldı ama para çekmeceye girmeyecek (ya da tersi); TRANSFER bacağı burada istisnaen sayılır.
               AND (kh.hareket_tipi='MANUEL' OR kh.reference_type IN ('CourierSettlement','CourierAdvance','CourierAdvanceReturn','CourierShortagePayment','DeliveryPaymentCorrection'))
               AND (@CashierId IS NULL OR kh.actor_user_id=@CashierId)
               AND kh.created_at >= @FromUtc AND kh.created_at < @ToUtc
            """, kasaScopeParams, tx, options.QueryTimeoutSeconds, flags: CommandFlags.Buffered, cancellationToken: ct));

        // Any payment type other than KART, HAVALE or CEK counts as cash, including a null type,
        // because the CASE falls through to ELSE. For example, a KART row of 50 adds 50 to
        // CardMinor and 0 to CashMinor. HAVALE and CEK rows add to neither column.
        var collectionRow = await conn.QuerySingleAsync<CollectionRow>(new CommandDefinition(
            $"""
            SELECT
                COALESCE({dialect.AsLong("SUM(CASE WHEN ch.odeme_turu IN ('KART','HAVALE','CEK') THEN 0 ELSE ch.tutar_kurus END)")}, 0) AS CashMinor,
                COALESCE({dialect.AsLong("SUM(CASE WHEN ch.odeme_turu='KART' THEN ch.tutar_kurus ELSE 0 END)")}, 0) AS CardMinor
              FROM cari_hareket ch
             WHERE ch.tenant_id=@TenantId
               AND {ReportScopeSql.TerminalOrUnassigned("ch", filter)}
               AND (@CashierId IS NULL OR ch.user_id=@CashierId)
               AND ch.tarih >= @FromUtc AND ch.tarih < @ToUtc
               AND ch.kaynak = 'tahsilat' AND ch.yon = 'alacak'
            """, saleScopeParams, tx, options.QueryTimeoutSeconds, flags: CommandFlags.Buffered, cancellationToken: ct));

        // The movement query always runs, so the Branch* properties are filled even when CashIn
        // and CashOut are reported as 0.
        var includeBranchCash = filter.IncludesBranchCash;
        return new(cashSales, cashRefunds, cashExpenses,
                includeBranchCash ? movementTotals.CashInMinor : 0L,
                includeBranchCash ? movementTotals.CashOutMinor : 0L,
                collectionRow.CashMinor, collectionRow.CardMinor)
        {
            BranchCashInMinor = movementTotals.CashInMinor,
            BranchCashOutMinor = movementTotals.CashOutMinor,
        };
    }

    /// <summary>
    /// Dapper maps the result columns to these properties by their SQL aliases, so the alias names
    /// must match.
    /// </summary>
    private sealed record MovementRow(long CashInMinor, long CashOutMinor);

    private sealed record CollectionRow(long CashMinor, long CardMinor);
}
