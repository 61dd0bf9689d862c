/*
 * Copies existing returns into the sync outbox in chunks, paging by return id after a cursor. For
 * each return in a chunk, it sums the refund payments by method, loads the return lines and builds
 * a version 2 SaleRefundCompleted payload. It then writes one outbox envelope per return on the
 * given connection and transaction. The caller passes each returned LastKey back as the next
 * cursor, and gets a count of zero once no ids remain.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.LocalCore.Sales;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.CloudSync;

public sealed partial class BootstrapEnqueuer
{
    /// <summary>
    /// Inserted is the number of returns read in this chunk, since each one yields exactly one
    /// envelope.
    /// </summary>
    private async Task<(int Inserted, string LastKey)> EnqueueReturnChunkAsync(
        IDbConnection conn, string cursor, int chunkSize, IDbTransaction? tx, DateTimeOffset now, CancellationToken ct)
    {
        var rows = (await conn.QueryAsync<ReturnRow>(new CommandDefinition(
            $@"SELECT r.id AS Id, r.tenant_id AS TenantId, r.branch_id AS BranchId, r.terminal_id AS TerminalId,
       r.original_sale_id AS SaleId, r.total_amount AS TotalAmount, r.performed_by AS PerformedBy,
       r.source AS Source, r.reason AS Reason,
       -- İadenin YAPILDIĞI vardiya (uyum F7a; canlı yolla aynı atıf): iade anını kapsayan, iadeyi yapan kasanın vardiyası.
       (SELECT MIN(sh.id) FROM shifts sh WHERE {RefundLedger.ShiftCovers("sh", "r")}) AS ShiftId,
       {_dialect.TimestampAsText("r.created_at")} AS CreatedAt
FROM returns r LEFT JOIN sales s ON s.id = r.original_sale_id
WHERE r.id > @Cursor
ORDER BY r.id
LIMIT @Chunk",
            new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();
        foreach (var r in rows)
        {
            // COALESCE turns a return with no payment rows into zeros. Any other method falls into
            // Other, so CASH 500 plus a method like GIFT 200 gives Cash 500, Card 0, Credit 0 and
            // Other 200.
            var mix = await conn.QuerySingleAsync<RefundMixRow>(new CommandDefinition(
                $@"SELECT COALESCE({_dialect.AsLong("SUM(CASE WHEN method='CASH' THEN amount ELSE 0 END)")},0) AS Cash,
       COALESCE({_dialect.AsLong("SUM(CASE WHEN method='CARD' THEN amount ELSE 0 END)")},0) AS Card,
       COALESCE({_dialect.AsLong("SUM(CASE WHEN method='CREDIT' THEN amount ELSE 0 END)")},0) AS Credit,
       COALESCE({_dialect.AsLong("SUM(CASE WHEN method NOT IN ('CASH','CARD','CREDIT') THEN amount ELSE 0 END)")},0) AS Other
FROM return_payments WHERE return_id=@Id",
                new { r.Id }, tx, cancellationToken: ct));
            var lines = (await conn.QueryAsync<ReturnLineRow>(new CommandDefinition(
                "SELECT original_sale_line_id AS OriginalSaleLineId, product_id AS ProductId, variant_id AS VariantId, returned_quantity AS ReturnedQuantity, unit_price AS UnitPrice, total_amount AS TotalAmount, disposition AS Disposition FROM return_lines WHERE return_id=@Id",
                new { r.Id }, tx, cancellationToken: ct))).ToList();
            // An unparseable creation time falls back to the supplied now.
            var occurredAt = ParseOrDefault(r.CreatedAt, now);
            var payload = SyncPayloadJson.SerializeExact(new SaleRefundCompletedV2Wire(
                r.Id, r.SaleId, r.ShiftId, r.TotalAmount, mix.Cash, mix.Card, mix.Credit, mix.Other,
                r.PerformedBy, r.Source, r.Reason,
                lines.Select(l => new RefundLineV2Wire(l.OriginalSaleLineId, l.ProductId, l.VariantId,
                    l.ReturnedQuantity, l.UnitPrice, l.TotalAmount, l.Disposition, null)).ToList(),
                occurredAt, true,
                await OdenmezRefunds.ForReturnAsync(conn, tx, r.Id, ct)));
            // The return id serves both as the envelope's first argument and as the Return
            // aggregate id. Version 2 matches the V2 wire payload.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                r.Id, r.TenantId, r.BranchId, r.TerminalId, "Return", r.Id, "SaleRefundCompleted", 2, null,
                payload, occurredAt, null, null, true), ct);
        }
        // On an empty chunk the cursor is returned unchanged, so the caller's next call would read
        // the same empty range.
        var lastKey = rows.Count == 0 ? cursor : rows[^1].Id;
        return (rows.Count, lastKey);
    }
}
