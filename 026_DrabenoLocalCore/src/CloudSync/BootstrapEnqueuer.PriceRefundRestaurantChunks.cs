/*
 * Pages through price history, quick refunds and a restaurant reason table by ascending id,
 * turning each row into a bootstrap outbox event inside the caller's transaction. Each method
 * reads up to chunkSize rows after the cursor and writes one envelope per row, except reason rows
 * that yield no payload. It returns the number of rows read and the last row's id, or the
 * unchanged cursor when nothing was read, so a caller can keep calling until zero rows come back.
 * Price history and reasons resolve a tenant's default branch through DefaultBranchIdAsync,
 * caching it per call, while refunds carry their own branch and terminal.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.CloudSync;

public sealed partial class BootstrapEnqueuer
{
    /// <summary>Enqueues one chunk of product price history as bootstrap <c>ProductPriceChanged</c> events. Rows
    /// without a branch are central; the tenant default branch is looked up once per chunk for them. Returns the
    /// row count and the advanced cursor.</summary>
    public async Task<(int Rows, string Cursor)> EnqueuePriceHistoryChunkAsync(
        IDbConnection conn, IDbTransaction tx, string cursor, int chunkSize, DateTimeOffset now, CancellationToken ct)
    {
        // The left join to branch_prices supplies the override's row version and flags deleted
        // overrides. For central rows branch_id is NULL, the equality never matches, and
        // RowVersion comes back NULL with OverrideRemoved 0.
        var rows = (await conn.QueryAsync<PriceHistoryRow>(new CommandDefinition(
            "SELECT h.id AS Id, h.tenant_id AS TenantId, h.branch_id AS BranchId, h.product_id AS ProductId, " +
            "h.variant_id AS VariantId, h.price_kind AS PriceKind, h.old_price AS OldPrice, " +
            "h.new_price AS NewPrice, h.changed_by_user_id AS ChangedBy, h.source AS Source, " +
            "h.command_id AS CommandId, bp.row_version AS RowVersion, " +
            "CASE WHEN h.branch_id IS NOT NULL AND bp.deleted_at IS NOT NULL THEN 1 ELSE 0 END AS OverrideRemoved, " +
            _dialect.TimestampAsText("h.effective_at") + " AS EffectiveAt " +
            "FROM product_price_history h " +
            "LEFT JOIN branch_prices bp ON bp.tenant_id = h.tenant_id AND bp.branch_id = h.branch_id AND bp.product_id = h.product_id " +
            "WHERE h.id > @Cursor ORDER BY h.id LIMIT @Chunk",
            new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();
        // This cache lives only for this chunk, so a tenant's default branch is queried at most
        // once per call.
        var branchByTenant = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // The current time is passed as the fallback when the stored text cannot be used.
            var effectiveAt = ParseOrDefault(row.EffectiveAt, now);
            var scope = row.BranchId is null ? "CENTRAL" : "BRANCH";
            // The default branch is fetched when the first central row of a tenant appears, then
            // reused for that tenant's later rows.
            var branchId = row.BranchId ?? await DefaultBranchIdAsync(conn, tx, row.TenantId, branchByTenant, ct);
            // Two payload shapes are built so that OverrideRemoved appears only when the branch
            // price row is deleted; otherwise the key is left out rather than set to false.
            var payload = row.OverrideRemoved != 0
                ? OutboxWriter.Serialize(new
                {
                    row.Id, row.ProductId, row.VariantId, Scope = scope, row.BranchId, row.PriceKind, row.OldPrice,
                    row.NewPrice, EffectiveAt = effectiveAt, row.ChangedBy, row.Source, row.CommandId, row.RowVersion,
                    Bootstrap = true, OverrideRemoved = true,
                })
                : OutboxWriter.Serialize(new
                {
                    row.Id, row.ProductId, row.VariantId, Scope = scope, row.BranchId, row.PriceKind, row.OldPrice,
                    row.NewPrice, EffectiveAt = effectiveAt, row.ChangedBy, row.Source, row.CommandId, row.RowVersion,
                    Bootstrap = true,
                });
            // Central rows get the tenant default branch on the envelope, while the payload keeps
            // the original BranchId, which is null for them.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                row.Id, row.TenantId, branchId, null, "Product", row.ProductId,
                "ProductPriceChanged", 1, null,
                payload, effectiveAt, null, row.CommandId, true), ct);
        }

        // The cursor is the last id in the SQL order. An empty chunk returns the incoming cursor
        // and zero, which signals the end.
        var lastId = rows.Count > 0 ? rows[^1].Id : cursor;
        return (rows.Count, lastId);
    }

    /// <summary>Enqueues one chunk of <c>quick_refunds</c> as bootstrap <c>SaleRefundCompleted</c> events. Lines
    /// are the refund's SALE_RETURN movements joined to their source sale lines, with the amount prorated from the
    /// sale line's total. Returns the row count and the advanced cursor.</summary>
    public async Task<(int Rows, string Cursor)> EnqueueQuickRefundChunkAsync(
        IDbConnection conn, IDbTransaction tx, string cursor, int chunkSize, DateTimeOffset now, CancellationToken ct)
    {
        // Both subqueries return NULL when nothing matches. ShiftId takes the lowest id among
        // shifts matched by RefundLedger.ShiftCovers, and Note takes the smallest note among the
        // refund document's stock movements.
        var rows = (await conn.QueryAsync<QuickRefundRow>(new CommandDefinition(
            "SELECT q.id AS Id, q.tenant_id AS TenantId, q.branch_id AS BranchId, q.terminal_id AS TerminalId, " +
            "q.user_id AS UserId, q.document_id AS DocumentId, q.original_sale_id AS SaleId, q.method AS Method, " +
            "q.amount AS Amount, " + _dialect.TimestampAsText("q.created_at") + " AS CreatedAt, " +
            "(SELECT MIN(sh.id) FROM shifts sh WHERE " + RefundLedger.ShiftCovers("sh", "q") + ") AS ShiftId, " +
            "(SELECT MIN(m.note) FROM stock_movements m WHERE m.document_id = q.document_id) AS Note " +
            "FROM quick_refunds q WHERE q.id > @Cursor ORDER BY q.id LIMIT @Chunk",
            new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();
        foreach (var row in rows)
        {
            // Refunds with no original sale skip the line query and send an empty line list.
            // AmountMinor rounds sale line_total times returned quantity over sold quantity half
            // up. With integer division, total 1001, sold 2 and returned 1 give (2002 + 2) / 4 =
            // 501. A sold quantity of zero yields 0 instead of dividing by zero.
            var lines = row.SaleId is null ? new List<QuickRefundLine>() :
                (await conn.QueryAsync<QuickRefundLineRow>(new CommandDefinition(
                    "SELECT qm.source_sale_line_id AS SaleLineId, qm.product_id AS ProductId, qm.variant_id AS VariantId, " +
                    "qm.quantity AS Quantity, sl.unit_price AS UnitPrice, " +
                    "CASE WHEN sl.quantity = 0 THEN 0 " +
                    "ELSE (2 * sl.line_total * qm.quantity + sl.quantity) / (2 * sl.quantity) END AS AmountMinor " +
                    "FROM stock_movements qm JOIN sale_lines sl ON sl.id = qm.source_sale_line_id " +
                    "WHERE qm.document_id = @DocumentId AND qm.source_sale_id = @SaleId " +
                    "AND qm.movement_type = 'SALE_RETURN' AND qm.source_sale_line_id IS NOT NULL ORDER BY qm.id",
                    new { row.DocumentId, SaleId = row.SaleId }, tx, cancellationToken: ct)))
                    .Select(l => new QuickRefundLine(row.SaleId, l.SaleLineId, l.ProductId, l.VariantId, l.Quantity,
                        l.UnitPrice, l.AmountMinor)).ToList();
            // The refund's creation time becomes both the payload time and the envelope's occurred
            // time.
            var ts = ParseOrDefault(row.CreatedAt, now);
            // The trailing true marks the payload as bootstrap.
            var payload = PosInventoryDocumentEndpointRouteBuilderExtensions.QuickRefundPayload(
                row.Id, row.SaleId, row.ShiftId, row.Amount, row.Method, row.UserId, row.Note, lines, ts,
                true);
            // Refunds are keyed on the Return aggregate by their own id and use schema version 2,
            // unlike the version 1 price events.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                row.Id, row.TenantId, row.BranchId, row.TerminalId, "Return", row.Id,
                "SaleRefundCompleted", 2, null,
                payload, ts, null, null, true), ct);
        }

        var lastId = rows.Count > 0 ? rows[^1].Id : cursor;
        return (rows.Count, lastId);
    }

    /// <summary>Enqueues one chunk of restaurant master data (reasons) as bootstrap <c>ReasonUpserted</c> events,
    /// stamped with the tenant default branch. Rows without a payload are skipped but still advance the cursor.
    /// Returns the row count and the advanced cursor.</summary>
    public async Task<(int Rows, string Cursor)> EnqueueRestaurantMasterDataChunkAsync(
        IDbConnection conn, IDbTransaction tx, string table, string kind, string cursor, int chunkSize,
        DateTimeOffset now, CancellationToken ct)
    {
        // BranchId is selected as NULL only to fill the shared IdRow shape; the branch comes from
        // the tenant default below.
        var rows = (await conn.QueryAsync<IdRow>(new CommandDefinition(
            "SELECT id AS Id, tenant_id AS TenantId, NULL AS BranchId FROM " + table +
            " WHERE id > @Cursor ORDER BY id LIMIT @Chunk",
            new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();
        var branchByTenant = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var shaped = await RestaurantMasterDataEvents.ReasonPayloadAsync(conn, tx, _dialect, kind, row.TenantId,
                row.Id, null, now, ct);
            // A skipped row is still counted in Rows and still moves the cursor, so it is not read
            // again.
            if (shaped is null)
            {
                continue;
            }

            // The default branch is resolved only after a payload exists, so tenants whose rows
            // are all skipped trigger no lookup.
            var defaultBranchId = await DefaultBranchIdAsync(conn, tx, row.TenantId, branchByTenant, ct);
            // Item2 of the shaped tuple is passed ahead of Item1, matching EmitAsync's parameter
            // order.
            await MasterDataEvents.EmitAsync(conn, tx, _dialect, row.TenantId, defaultBranchId, null,
                "Reason", row.Id, "ReasonUpserted", shaped.Value.Item2, shaped.Value.Item1, now, ct);
        }

        // Same rule as the other chunks: the last id read, or the unchanged cursor when the chunk
        // is empty.
        var lastId = rows.Count > 0 ? rows[^1].Id : cursor;
        return (rows.Count, lastId);
    }
}
