/*
 * Computes a shift's expected cash-drawer balance from the database. ComputeAsync runs four scalar
 * queries one after another on the caller's connection and optional transaction: cash sales, cash
 * refunds, cash in and cash out. It packs them, with the caller-supplied opening cash, into a
 * ShiftCashBreakdown whose Expected property combines them. SaleInShift builds the SQL predicate
 * that ties a sale to a shift, and refunds are matched to shifts through RefundLedger.ShiftCovers.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Queries;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>
/// Shift nakit defteri — tek tanım: devir + nakit satış − nakit iade(Return + QuickRefund)
/// + manuel GİRİŞ − manuel ÇIKIŞ.
/// </summary>
public sealed record ShiftCashBreakdown(long Opening, long CashSales, long CashRefunds, long CashIn, long CashOut)
{
    /// <summary>
    /// Example: opening 10000, sales 25000, refunds 3000, in 2000 and out 5000 give 10000 + 25000 -
    /// 3000 + 2000 - 5000 = 29000.
    /// </summary>
    public long Expected => Opening + CashSales - CashRefunds + CashIn - CashOut;
}

public static class ShiftCashMath
{
    // Vardiyaya ait satış: shift_id eşleşmesi VEYA (satışta shift_id yok ve iade
    // ledger'ı bu shift'e atadıysa).
    // Hesapların tamamı bu predicate'ten geçirilir (kısmi ödemede sp.method='CASH' şartı kalır).
    public static string SaleInShift(string saleAlias, string shiftAlias)
        => $"({saleAlias}.terminal_id={shiftAlias}.terminal_id AND ({saleAlias}.shift_id={shiftAlias}.id OR ({saleAlias}.shift_id IS NULL AND {RefundLedger.ShiftCovers(shiftAlias, saleAlias)})))";

    public static async Task<ShiftCashBreakdown> ComputeAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string shiftId, long openingCash, CancellationToken ct)
    {
        // Sums amount minus change_given, so only the cash actually kept counts. Refunded and
        // PartiallyRefunded sales stay in because their refunds are subtracted separately as
        // cashRefunds.
        long cashSales = await conn.ExecuteScalarAsync<long>(new CommandDefinition($"""
            SELECT {dialect.AsLong("COALESCE(SUM(sp.amount - sp.change_given), 0)")}
              FROM sale_payments sp
              JOIN sales s ON s.id = sp.sale_id
              JOIN shifts sh ON sh.id = @Id
             WHERE {SaleInShift("s", "sh")} AND sp.method='CASH' AND s.status IN ('Completed','Refunded','PartiallyRefunded')
            """, new { Id = shiftId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // Merges return payments and quick refunds into one ledger. Each row is matched to the
        // shift by RefundLedger.ShiftCovers on the refund's own columns, not by the original
        // sale's shift. An empty result becomes 0 through COALESCE.
        long cashRefunds = await conn.ExecuteScalarAsync<long>(new CommandDefinition($"""
            SELECT COALESCE({dialect.AsLong("SUM(x.amount)")}, 0)
              FROM (SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,
                    r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rp.method AS method, rp.amount AS amount,
                    rp.sale_payment_id AS sale_payment_id, r.created_at AS created_at
               FROM return_payments rp
               JOIN returns r ON r.id = rp.return_id
             UNION ALL
             SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.method, q.amount, NULL, q.created_at
               FROM quick_refunds q) x
              JOIN shifts sh ON sh.id=@Id AND {RefundLedger.ShiftCovers("sh", "x")}
             WHERE x.method='CASH'
            """, new { Id = shiftId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // Both manual directions use the same query and differ only in the yon value passed.
        long cashIn = await CashMovementAsync(conn, tx, dialect, shiftId, "GIRIS", ct);
        long cashOut = await CashMovementAsync(conn, tx, dialect, shiftId, "CIKIS", ct);

        return new ShiftCashBreakdown(openingCash, cashSales, cashRefunds, cashIn, cashOut);
    }

    /// <summary>
    /// Counts only rows on NAKIT_KASA accounts that are either MANUEL or carry one of the listed
    /// courier and delivery reference types. When nothing matches, COALESCE yields 0.
    /// </summary>
    private static Task<long> CashMovementAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string shiftId, string direction, CancellationToken ct)
        => conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT " + dialect.AsLong("COALESCE(SUM(kh.tutar_kurus), 0)") + """
            
              FROM kasa_hareket kh JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id
             WHERE kh.shift_id=@Id AND (kh.hareket_tipi='MANUEL' OR kh.reference_type IN ('CourierSettlement','CourierAdvance','CourierAdvanceReturn','CourierShortagePayment','DeliveryPaymentCorrection')) AND kh.yon=@Direction AND ka.tip='NAKIT_KASA'
            """, new { Id = shiftId, Direction = direction }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
}
