using System.Runtime.CompilerServices;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// PRO-CARİ — immutable event ledger. This is the SINGLE SOURCE
/// of every Pro Cari influence: discount, order count, total spend. The UI
/// never stores derived counters; progress is recomputed by summing
/// ledger rows filtered to non-void SOURCE SALES.
/// <para>
/// Idempotency is the whole game: event ids / void ids / return ids all derive
/// via the HMAC Ulid.Derive, so a retried call collides on primary key
/// and returns 0 affected rows. Void compensates the original amounts
/// EXACTLY (negated snapshot), so a sale creates zero net progress after void.
/// </para>
/// </summary>
public static class ProCariLedger
{
    /// <summary>
    /// Idempotent append (false when the event already exists with that key).
    /// Runs inside the caller's write transaction.
    /// </summary>
    public static async Task<bool> AppendAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, ProCariLedgerEntry e, DateTimeOffset now, CancellationToken ct)
    {
        // The conflict key is (tenant_id, event_type, source_id), not id. Each event type lands at
        // most once per source: one ORDER_COMPLETED, ORDER_REFUNDED and ORDER_VOIDED per sale, and
        // one PARTIAL_REFUND per return id. A retry therefore inserts nothing. Both timestamps are
        // stored in UTC.
        int xAsCount = await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO pro_cari_ledger
  (id, tenant_id, branch_id, terminal_id, user_id, cari_id, membership_id, event_type, source_id, sale_id,
   order_delta, spend_delta, discount_delta, occurred_at, reason, created_at)
VALUES
  (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @CariId, @MembershipId, @EventType, @SourceId, @SaleId,
   @OrderDelta, @SpendDelta, @DiscountDelta, @OccurredAt, @Reason, @Now)
ON CONFLICT (tenant_id, event_type, source_id) DO NOTHING", new
        {
            e.Id, e.TenantId, e.BranchId, e.TerminalId, e.UserId,
            CariId = e.CariId.Trim(), // settlement names by PHONE and target may have whitespace
            e.MembershipId, e.EventType, e.SourceId, e.SaleId,
            e.OrderDelta, e.SpendDelta, e.DiscountDelta,
            OccurredAt = e.OccurredAt.ToUniversalTime(), e.Reason,
            Now = now.ToUniversalTime()
        }, transaction: tx, cancellationToken: ct));
        // Zero affected rows means the key already existed. The caller gets false and the ledger
        // is unchanged.
        return xAsCount > 0;
    }

    /// <summary>Settlement completion: a COUNTER event on the SOURCE sale.
    /// Spend = sale total, order count = 1, discount = the applied pro discount.</summary>
    public static Task<bool> RecordSaleCompletedAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        string tenantId, string branchId, string terminalId, string userId,
        string cariId, string membershipId,
        string saleId, long netAmount, long proDiscount,
        DateTimeOffset completedAt, DateTimeOffset now, CancellationToken ct) =>
        AppendAsync(conn, tx, new ProCariLedgerEntry(
            Id: Ulid.Derive("pro-cari-completed", saleId),
            TenantId: tenantId, BranchId: branchId, TerminalId: terminalId, UserId: userId,
            CariId: cariId, MembershipId: membershipId,
            EventType: "ORDER_COMPLETED", SourceId: saleId, SaleId: saleId,
            OrderDelta: 1, SpendDelta: netAmount, DiscountDelta: proDiscount,
            OccurredAt: completedAt, Reason: null), now, ct);

    /// <summary>Sale return: a return of a pro-cari sale REDUCES that sale's
    /// ledger impact — returned money is subtracted from spend. Full return
    /// also writes an ORDER_REFUNDED counter (-1 order); partial return keeps
    /// the order credited when policy says so.
    /// </summary>
    public static async Task RecordReturnAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId, string userId,
        string saleId, string returnId, long returnAmount, bool saleFullyReturned,
        ProCariRefundPolicy policy, DateTimeOffset now, CancellationToken ct)
    {
        // Returns and voids copy cari_id, membership_id and occurred_at from the ORDER_COMPLETED
        // row. That way they group under the original sale and its original date. A sale that
        // never completed writes nothing here.
        OriginRow origin = await LoadOriginAsync(conn, tx, dialect, tenantId, saleId, ct);
        if (origin is null)
        {
            return; // the source sale carries no pro-cari context
        }
        // A zero or negative amount writes no spend row. For example, returning 2500 writes
        // spend_delta -2500, order_delta 0.
        if (returnAmount > 0)
        {
            // Negative spend moves the pill DOWN toward the lower level. The
            // event is always negative regardless of the policy: a partial
            // refund reduces spend; the policy only governs whether the order
            // credit is ALSO removed.
            await AppendAsync(conn, tx, new ProCariLedgerEntry(
                Id: Ulid.Derive("pro-cari-return", returnId),
                TenantId: tenantId, BranchId: branchId, TerminalId: terminalId, UserId: userId,
                CariId: origin.cari_id, MembershipId: origin.membership_id,
                EventType: "PARTIAL_REFUND", SourceId: returnId, SaleId: saleId,
                OrderDelta: 0, SpendDelta: -returnAmount, DiscountDelta: 0,
                OccurredAt: origin.OccurredAt, Reason: null), now, ct);
        }
        // Source id is the sale, not the return. Several partial returns under a non-keeping
        // policy still remove the order only once, and every later call is a no-op.
        if (saleFullyReturned || !policy.PartialRefundKeepsOrder)
        {
            await AppendAsync(conn, tx, new ProCariLedgerEntry(
                Id: Ulid.Derive("pro-cari-refunded", saleId),
                TenantId: tenantId, BranchId: branchId, TerminalId: terminalId, UserId: userId,
                CariId: origin.cari_id, MembershipId: origin.membership_id,
                EventType: "ORDER_REFUNDED", SourceId: saleId, SaleId: saleId,
                OrderDelta: -1, SpendDelta: 0, DiscountDelta: 0,
                OccurredAt: origin.OccurredAt, Reason: null), now, ct);
        }
    }

    /// <summary>Pro Cari sale void. Exact-compensation negation is computed
    /// from SQL aggregate SUMs, never materialized list arithmetic.</summary>
    public static async Task RecordVoidAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId, string userId,
        string saleId, string reason, DateTimeOffset now, CancellationToken ct)
    {
        OriginRow origin = await LoadOriginAsync(conn, tx, dialect, tenantId, saleId, ct);
        if (origin is null)
        {
            return;
        }
        // Sums every row for this sale: completion, partial refunds, order refund and any earlier
        // void. Example: completed (1, 10000, 500) plus a refund (0, -2500, 0) nets (1, 7500,
        // 500). The void then writes (-1, -7500, -500), leaving zero. A repeated void sums to zero
        // and its append conflicts anyway.
        NetRow net = await conn.QuerySingleAsync<NetRow>(new CommandDefinition(
            $@"SELECT {dialect.AsLong("COALESCE(SUM(order_delta), 0)")} AS orders, {dialect.AsLong("COALESCE(SUM(spend_delta), 0)")} AS spend,
       {dialect.AsLong("COALESCE(SUM(discount_delta), 0)")} AS discount
  FROM pro_cari_ledger WHERE tenant_id=@TenantId AND sale_id=@SaleId",
            new { TenantId = tenantId, SaleId = saleId }, transaction: tx, cancellationToken: ct));

        // The order negation is clamped at zero, so a void never gives back an order credit that a
        // refund already removed.
        await AppendAsync(conn, tx, new ProCariLedgerEntry(
            Id: Ulid.Derive("pro-cari-voided", saleId),
            TenantId: tenantId, BranchId: branchId, TerminalId: terminalId, UserId: userId,
            CariId: origin.cari_id, MembershipId: origin.membership_id,
            EventType: "ORDER_VOIDED", SourceId: saleId, SaleId: saleId,
            OrderDelta: -Math.Max(0, net.orders), SpendDelta: -net.spend, DiscountDelta: -net.discount,
            OccurredAt: origin.OccurredAt, Reason: reason), now, ct);
    }

    /// <summary>
    /// Field names must match the SQL aliases orders, spend and discount for Dapper to map them.
    /// </summary>
    private sealed record NetRow(long orders, long spend, long discount);

    /// <summary>All ledger facts feeding the pill, aggregated per FACT KEY
    /// (normally the source sale; settlement/manual facts carry their own id).
    /// Multiple rows for one key collapse: a returned sale is ONE
    /// progress fact at its ORIGINAL occurrence date (a return does not
    /// erase its origin). Facts are ordered by occurrence.</summary>
    public static async Task<IReadOnlyList<ProCariFact>> LoadFactsAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect, string tenantId, string cariId, CancellationToken ct)
    {
        // Rows without a sale_id become their own fact keyed by row id. MIN(occurred_at) yields
        // the completion date, because follow-up rows copy it. A group counts as manual if any of
        // its rows is MANUAL_ADJUSTMENT. The cari id is trimmed to match the value trimmed on
        // write.
        IEnumerable<FactRow> rows = await conn.QueryAsync<FactRow>(new CommandDefinition(
            $@"SELECT COALESCE(sale_id, id) AS fact_key,
       {dialect.TimestampAsText("MIN(occurred_at)")} AS occurred_at,
       {dialect.AsLong("SUM(order_delta)")} AS order_delta,
       {dialect.AsLong("SUM(spend_delta)")} AS spend_delta,
       {dialect.AsLong("SUM(discount_delta)")} AS discount_delta,
       {dialect.AsLong("MAX(CASE WHEN event_type='MANUAL_ADJUSTMENT' THEN 1 ELSE 0 END)")} AS is_manual
  FROM pro_cari_ledger
 WHERE tenant_id=@TenantId AND cari_id=@CariId
 GROUP BY COALESCE(sale_id, id)",
            new { TenantId = tenantId, CariId = cariId.Trim() }, transaction: tx, cancellationToken: ct));
        // Sorting happens after parsing, so the order does not depend on which text shape each
        // dialect returned.
        return rows.Select(r => new ProCariFact(r.fact_key, ParseTimestamp(r.occurred_at),
            r.order_delta, r.spend_delta, r.discount_delta, r.is_manual == 1)).OrderBy(f => f.OccurredAt).ToList();
    }

    /// <summary>
    /// Text without an offset is read as UTC. Null or unparseable text throws.
    /// </summary>
    internal static DateTimeOffset ParseTimestamp(string raw) =>
        // SQLite DateTime('…') yields CURRENT_TIMESTAMP text ("2026-07-14
        // 14:11:42"); round-trip "o" strings carry an offset. Invariant either
        // way (locale-safe); AssumeUniversal tolerates both shapes.
        DateTimeOffset.Parse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();

    // timestamps persist as TEXT via the wide type.
    private sealed class FactRow
    {
        /// <summary>
        /// Property names must match the SQL aliases. occurred_at is read as text through
        /// TimestampAsText, so both dialects map to a string.
        /// </summary>
        public string fact_key { get; set; } = "";
        public string occurred_at { get; set; } = "";
        public long order_delta { get; set; }
        public long spend_delta { get; set; }
        public long discount_delta { get; set; }
        public long is_manual { get; set; }
    }

    /// <summary>
    /// Blank or null input yields null instead of a parse exception.
    /// </summary>
    internal static DateTimeOffset? ParseTimestampOrNull(string raw)
    {
        return string.IsNullOrWhiteSpace(raw) ? null : ParseTimestamp(raw);
    }

    private sealed record OriginRaw(
        string cari_id, string membership_id, string occurred_at);


    private sealed record OriginRow(string cari_id, string membership_id, DateTimeOffset OccurredAt);


    private static async Task<OriginRow> LoadOriginAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect, string tenantId,
        string saleId, CancellationToken ct)
    {
        // QuerySingleOrDefault throws on more than one row. The conflict key allows at most one
        // ORDER_COMPLETED per tenant and source.
        OriginRaw raw = await conn.QuerySingleOrDefaultAsync<OriginRaw>(new CommandDefinition(
            $@"SELECT cari_id, membership_id, {dialect.TimestampAsText("occurred_at")} AS occurred_at
  FROM pro_cari_ledger
 WHERE tenant_id=@TenantId AND event_type='ORDER_COMPLETED' AND source_id=@SaleId",
            new { TenantId = tenantId, SaleId = saleId }, transaction: tx, cancellationToken: ct));
        return raw is null ? null : new OriginRow(raw.cari_id, raw.membership_id, ParseTimestamp(raw.occurred_at));
    }
}
