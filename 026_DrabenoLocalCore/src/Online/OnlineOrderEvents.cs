/*
 * Turns a change on a sale into an outbox event for the online marketplace order linked to it.
 * TryOnSaleStatusChangedAsync opens its own connection and transaction and swallows every failure.
 * OnSaleStatusChangedAsync finds the order for the sale, bumps its row_version and calls
 * EmitForOrderAsync. EmitForOrderAsync reads the order with its sale, refunds and reject audit
 * entries, then writes either a withdrawn event, a finalized event or nothing. Every step runs on
 * the caller's connection and transaction, so the version bump and the event commit or roll back
 * together.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.Sync.Contracts.Payloads;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Bir sipariş durum değişimini merkeze giden outbox olayına çevirir. Köprü, GERÇEK
/// `sales.status` ile filtrelenir:
///  • satışı olan sipariş + normalized CANCELLED/REJECTED/DELIVERY_FAILED → OnlineOrderWithdrawn
///  • satışı olan sipariş + sales.Status Cancelled/Refunded → OnlineOrderWithdrawn
///  • CLOSED/REJECTED → OnlineOrderFinalized
/// Aynı tx'te OutboxEvent yazar — durum güncellemesiyle atomik, kaybolmaz.
/// </summary>
public static class OnlineOrderEvents
{
    /// <summary>İptal sayılan terminal DIŞ durumlar.</summary>
    public static bool MayEmitOn(string targetStatus) =>
        targetStatus is "CANCELLED" or "REJECTED" or "DELIVERY_FAILED";

    /// <summary>Şube terminalinden (best-effort; ana işlemi asla düşürmez).</summary>
    public static async Task TryOnSaleStatusChangedAsync(IDbConnectionFactory factory, SqlDialect dialect, string tenantId, string? terminalId, string saleId, DateTimeOffset now, CancellationToken ct)
    {
        // The try covers opening, the event work and the commit, so any exception, cancellation
        // included, leaves the transaction uncommitted and never reaches the caller.
        try
        {
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction();
            // An empty terminal id is passed on as null.
            await OnSaleStatusChangedAsync(conn, tx, dialect, tenantId, terminalId == "" ? null : terminalId, saleId, now, ct);
            // Commit comes only after the event is written, so the version bump and the event land
            // in one unit.
            tx.Commit();
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Used by callers that already hold a connection; tx may be null, in which case each statement
    /// runs on its own.
    /// </summary>
    public static async Task OnSaleStatusChangedAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string? terminalId, string saleId, DateTimeOffset now, CancellationToken ct)
    {
        const string findSql = "SELECT id FROM online_marketplace_orders WHERE tenant_id=@TenantId AND sale_id=@SaleId";
        // ExecuteScalarAsync yields null when no order references this sale, which ends the call
        // with no write.
        var orderId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(findSql, new { TenantId = tenantId, SaleId = saleId }, tx, cancellationToken: ct));
        if (orderId is null) return; // çevrimiçi siparişten doğmamış satış

        // row_version artışı: olayın sürümü sipariş satırıyla birlikte ilerler
        const string bumpSql = "UPDATE online_marketplace_orders SET row_version=row_version+1, updated_at=@Now WHERE tenant_id=@TenantId AND id=@Id";
        // The bump runs before EmitForOrderAsync reads the row, so the event carries the new
        // version: row_version 4 becomes 5 and the event is written with 5.
        await conn.ExecuteAsync(new CommandDefinition(bumpSql, new { TenantId = tenantId, Id = orderId, Now = now }, tx, cancellationToken: ct));
        await EmitForOrderAsync(conn, tx, dialect, tenantId, terminalId, orderId, now, ct);
    }

    /// <summary>Bir siparişin sales.status'una bakarak OnlineOrderWithdrawn /
    /// OnlineOrderFinalized olayını OutboxEvent'e yazar.</summary>
    public static async Task EmitForOrderAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string? terminalId, string orderId, DateTimeOffset now, CancellationToken ct)
    {
        // The LEFT JOIN still returns orders without a sale, with SaleStatus null. RefundedMinor
        // sums total_amount of all returns for the linked sale, giving 0 when there are none.
        // LocallyRejected is 1 when any REJECT audit entry exists for the order. The dialect
        // helpers render timestamps as text and booleans and longs in a form that maps onto
        // OrderRow.
        var row = await conn.QuerySingleOrDefaultAsync<OrderRow>(new CommandDefinition($"""
            SELECT o.id AS Id, o.branch_id AS BranchId, o.provider_code AS ProviderCode, o.provider_order_id AS ProviderOrderId,
                   o.sale_id AS SaleId, s.status AS SaleStatus, o.row_version AS RowVersion, o.normalized_status AS Status, o.total_minor AS TotalMinor, o.commission_minor AS CommissionMinor,
                   o.payment_owner AS PaymentOwner, {dialect.TimestampAsText("o.received_at")} AS ReceivedAt,
                   {dialect.TimestampAsText("o.accepted_at")} AS AcceptedAt, {dialect.TimestampAsText("o.rejected_at")} AS RejectedAt,
                   {dialect.TimestampAsText("COALESCE(s.completed_at, s.created_at)")} AS SaleAt,
                   {dialect.AsLong("(SELECT COALESCE(SUM(r.total_amount),0) FROM returns r WHERE r.tenant_id = o.tenant_id AND r.original_sale_id = o.sale_id)")} AS RefundedMinor,
                   CASE WHEN EXISTS (SELECT 1 FROM online_marketplace_audit_logs a
                                      WHERE a.tenant_id = o.tenant_id AND a.order_id = o.id AND a.action = 'REJECT') THEN 1 ELSE 0 END AS LocallyRejected,
                   {dialect.BoolAsInt("o.is_test")} AS IsTest
              FROM online_marketplace_orders o
              LEFT JOIN sales s ON s.id = o.sale_id
             WHERE o.tenant_id = @TenantId AND o.id = @Id
            """, new { TenantId = tenantId, Id = orderId }, tx, cancellationToken: ct));
        // A missing row, provider code "mock", or a test order produces no event.
        if (row is null || row.ProviderCode == "mock" || row.IsTest != 0) return;

        // İptal tarafı: satışı olan siparişte dış iptal ya da kasadaki iptal/iade.
        var terminalCancel = row.Status is "CANCELLED" or "REJECTED" or "DELIVERY_FAILED";
        // A cancel only counts when a sale is linked. A cancelled order without a sale falls
        // through, and only REJECTED plus LocallyRejected reaches the finalized path.
        var withdrawn = row.SaleId is not null && (terminalCancel || row.SaleStatus is "Cancelled" or "Refunded");
        if (withdrawn)
        {
            // The event is keyed by aggregate type "OnlineOrder" and order id at the bumped
            // RowVersion. WithdrawnAt is the current time in round-trip "O" format.
            await MasterDataEvents.EmitAsync(conn, tx, dialect, tenantId, row.BranchId, terminalId,
                "OnlineOrder", row.Id, "OnlineOrderWithdrawn", row.RowVersion,
                new OnlineOrderWithdrawnV1 { OrderId = row.Id, WithdrawnAt = now.ToString("O") }, now, ct);
            // Returning here means one call never writes both a withdrawn and a finalized event.
            return;
        }

        // Kapanış fotoğrafı (OnlineOrderFinalized)
        //  • satışa bağlı sipariş: CLOSED
        //  • kasada reddedildi VE bu reddi terminalde bizzat biz yaptık (LocallyRejected)
        string finalStatus; string finalizedAt;
        // A linked sale wins over the reject case. The finalize time is the sale's completion or
        // creation time, or now when both are null.
        if (row.SaleId is not null) { finalStatus = "CLOSED"; finalizedAt = row.SaleAt ?? now.ToString("O"); }
        else if (row.Status == "REJECTED" && row.LocallyRejected == 1) { finalStatus = "REJECTED"; finalizedAt = row.RejectedAt ?? now.ToString("O"); }
        else return;

        // For CLOSED, refunds are subtracted and floored at zero: total 10000 with refunds 2500
        // gives 7500, and refunds 12000 give 0. REJECTED keeps the gross total and sends SaleId as
        // null.
        var fin = new OnlineOrderFinalizedV1
        {
            OrderId = row.Id, ProviderCode = row.ProviderCode, ProviderOrderId = row.ProviderOrderId,
            SaleId = finalStatus == "CLOSED" ? row.SaleId : null, FinalStatus = finalStatus,
            // İadeler düşülmüş net tutar (negatif olmaz).
            TotalMinor = finalStatus == "CLOSED" ? Math.Max(0, row.TotalMinor - row.RefundedMinor) : row.TotalMinor,
            CommissionMinor = row.CommissionMinor, PaymentOwner = row.PaymentOwner,
            ReceivedAt = row.ReceivedAt, AcceptedAt = row.AcceptedAt, FinalizedAt = finalizedAt
        };
        // Uses the same aggregate key and version scheme as the withdrawn event, differing only in
        // event name and payload.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, tenantId, row.BranchId, terminalId,
            "OnlineOrder", row.Id, "OnlineOrderFinalized", row.RowVersion, fin, now, ct);
    }

    /// <summary>
    /// Dapper fills this by the column aliases in the query above. LocallyRejected and IsTest hold
    /// the 0/1 integers the query produces.
    /// </summary>
    private sealed class OrderRow
    {
        public string Id { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string ProviderCode { get; set; } = "";
        public string? ProviderOrderId { get; set; }
        public string? SaleId { get; set; }
        public string? SaleStatus { get; set; }
        public long RowVersion { get; set; }
        public string Status { get; set; } = "";
        public long TotalMinor { get; set; }
        public long? CommissionMinor { get; set; }
        public string? PaymentOwner { get; set; }
        public string? ReceivedAt { get; set; }
        public string? AcceptedAt { get; set; }
        public string? RejectedAt { get; set; }
        public string? SaleAt { get; set; }
        public long RefundedMinor { get; set; }
        public long LocallyRejected { get; set; }
        public long IsTest { get; set; }
    }
}
