/*
 * Walks shifts, non-sale stock movements, tenant profiles and waste reasons in id order and writes
 * one outbox envelope per row for the snapshot bootstrap. Each method takes a string cursor, reads
 * rows whose id sorts after it, and emits events on the caller's connection and optional
 * transaction. It returns the number of rows read and the last id as the next cursor. An empty
 * read returns a count of zero with the same cursor.
 */
using Dapper;
using Drabeno.LocalCore.Auth;                 // ShiftService (EventIdFor, PayloadJson)
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Warehouses;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>Snapshot bootstrap için master-data outbox olaylarını dolduran yardımcı.</summary>
public sealed partial class BootstrapEnqueuer
{
    /// <summary>Vardiyaları id imleciyle parça parça tararak <c>Shift</c> payload'ları doldurur.</summary>
    private async Task<(int Count, string Cursor)> EnqueueShiftEventsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string cursor,
        int chunkSize,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Timestamps are selected as text through the dialect. Keyset paging with id > @Cursor and
        // ORDER BY id means a chunk of 2 that returns ids s1 and s2 leaves s2 as the next cursor,
        // so no row is read twice.
        var sql = $"""
            SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, terminal_id AS TerminalId, user_id AS UserId,
                   status AS Status, opening_cash AS OpeningCash, expected_cash AS ExpectedCash,
                   counted_cash AS CountedCash, difference AS Difference, kasa_hesap_id AS KasaHesapId,
                   {_dialect.TimestampAsText("opened_at")} AS OpenedAt, {_dialect.TimestampAsText("closed_at")} AS ClosedAt,
                   row_version AS RowVersion
            FROM shifts WHERE id > @Cursor ORDER BY id LIMIT @Chunk
            """;
        var list = (await conn.QueryAsync<ShiftService.ShiftEventRow>(new CommandDefinition(
            sql,
            new { Cursor = cursor, Chunk = chunkSize }, transaction: tx, cancellationToken: ct))).ToList();

        foreach (var s in list)
        {
            // A closed shift is dated by its close time and any other status by its open time;
            // ParseOrDefault receives now as the fallback value.
            var occurred = ParseOrDefault(s.Status == "Closed" ? s.ClosedAt : s.OpenedAt, now);
            // The event id is built from status, row version and shift id rather than generated,
            // and the envelope is marked IgnoreDuplicate.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                EventId: ShiftService.EventIdFor(s.Status, s.RowVersion, s.Id),
                TenantId: s.TenantId, BranchId: s.BranchId, TerminalId: s.TerminalId,
                AggregateType: "Shift", AggregateId: s.Id,
                // Her zaman "ShiftUpserted".
                EventType: "ShiftUpserted", SchemaVersion: 1, AggregateVersion: null,
                PayloadJson: ShiftService.PayloadJson(s, bootstrap: true), OccurredAt: occurred, IgnoreDuplicate: true), ct);
        }
        // On an empty chunk the incoming cursor comes back unchanged with a count of 0.
        return (list.Count, list.Count > 0 ? list[^1].Id : cursor);
    }

    /// <summary>stock_movements'ı parça parça tarayıp yalnız satıştan yaratılmayan hareketler için envelope yazar.</summary>
    private async Task<(int Count, string Cursor)> EnqueueMovementEventsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string cursor,
        int chunkSize,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Sale and sale-return movements are filtered out in SQL, so the cursor only advances over
        // non-sale rows and one chunk may span a wide id range.
        var sql = $"""
            SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, warehouse_id AS WarehouseId, product_id AS ProductId,
                   variant_id AS VariantId, product_name AS ProductName, lot_no AS LotNo, movement_type AS MovementType,
                   quantity AS Quantity, unit AS Unit, unit_cost AS UnitCost, total_cost AS TotalCost,
                   document_id AS DocumentId, document_type AS DocumentType, user_id AS UserId, terminal_id AS TerminalId,
                   source_event_id AS SourceEventId, reversal_of_movement_id AS ReversalOfMovementId,
                   source_sale_id AS SourceSaleId, source_sale_line_id AS SourceSaleLineId, supplier_id AS SupplierId,
                   reason_code AS ReasonCode, note AS Note, {_dialect.TimestampAsText("occurred_at")} AS OccurredAt
            FROM stock_movements
            WHERE movement_type NOT IN ('SALE','SALE_RETURN') AND id > @Cursor
            ORDER BY id LIMIT @Chunk
            """;
        var list = (await conn.QueryAsync<MovementRow>(new CommandDefinition(
            sql,
            new { Cursor = cursor, Chunk = chunkSize }, transaction: tx, cancellationToken: ct))).ToList();

        foreach (var m in list)
        {
            // A null variant is passed as an empty string, emission is flagged ignoreDuplicate,
            // and the occurrence time falls back to now through ParseOrDefault.
            await StockMovementEvents.EmitAsync(conn, tx, _dialect,
                m.TenantId, m.BranchId, m.TerminalId,
                new StockMovementEvents.Movement(
                    m.Id, m.WarehouseId, m.ProductId, m.VariantId ?? "", m.ProductName, m.MovementType,
                    m.Quantity, m.Unit, m.UnitCost, m.TotalCost,
                    m.DocumentId, m.DocumentType, m.LotNo, m.SourceSaleId, m.SourceSaleLineId,
                    m.ReversalOfMovementId, m.SourceEventId, m.SupplierId, m.ReasonCode, m.Note, m.UserId),
                ParseOrDefault(m.OccurredAt, now), ct, ignoreDuplicate: true);
        }
        return (list.Count, list.Count > 0 ? list[^1].Id : cursor);
    }

    /// <summary>Her tenant için profil envelope'unu varsayılan şube üzerinden doldurur.</summary>
    private async Task<(int Count, string Cursor)> EnqueueMasterSingletonsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string cursor,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Reads a single tenant per call, since this method takes no chunk size. It selects id
        // twice so the row fills both Id for the cursor and TenantId for the lookups.
        var tenants = (await conn.QueryAsync<IdRow>(new CommandDefinition(
            """SELECT id AS Id, id AS TenantId FROM tenants WHERE id > @Cursor ORDER BY id LIMIT 1""",
            new { Cursor = cursor }, transaction: tx, cancellationToken: ct))).ToList();

        foreach (var tenant in tenants)
        {
            var profile = await MasterDataPayloads.TenantProfileAsync(conn, tx, _dialect, tenant.TenantId, ct);
            // Tenants without a profile emit nothing but are still counted, so the cursor moves
            // past them.
            if (profile is not null)
            {
                var branchId = await DefaultBranchIdAsync(conn, tx, tenant.TenantId, ct);
                // The event carries the profile's own version and is stamped with now rather than
                // a stored time. It is routed through the tenant's default branch.
                await MasterDataEvents.EmitAsync(
                    conn, tx, _dialect, tenant.TenantId, branchId, terminalId: null,
                    aggregateType: "Tenant", aggregateId: tenant.TenantId,
                    eventType: "TenantProfileUpserted", aggregateVersion: profile.Value.Version,
                    payload: profile.Value.Payload, occurredAt: now, ct: ct, schemaVersion: 1);
            }
        }

        return (tenants.Count, tenants.Count > 0 ? tenants[^1].Id : cursor);
    }

    /// <summary>Atık nedenlerini tarayıp <c>WasteReason</c> envelope'larını tenant'ın varsayılan şubesi üzerinden yazar.</summary>
    private async Task<(int Count, string Cursor)> EnqueueWasteReasonsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string cursor,
        int chunkSize,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // BranchId is selected as NULL because the branch comes from the tenant's default-branch
        // lookup below.
        const string sql = """
            SELECT id AS Id, tenant_id AS TenantId, NULL AS BranchId FROM stock_waste_reasons WHERE id > @Cursor ORDER BY id LIMIT @Chunk
            """;
        var list = (await conn.QueryAsync<IdRow>(new CommandDefinition(
            sql, new { Cursor = cursor, Chunk = chunkSize }, transaction: tx, cancellationToken: ct))).ToList();

        // This map lives only for this chunk and is passed to every default-branch lookup, so
        // reasons of the same tenant share it.
        var branchByTenant = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var w in list)
        {
            var p = await StockWasteReasonEvents.PayloadAsync(conn, tx, _dialect, w.TenantId, w.Id, null, now, ct);
            // Reasons with no payload are skipped but still count toward the returned total and
            // the cursor.
            if (p is null) continue;
            var branchId = await DefaultBranchIdAsync(conn, tx, w.TenantId, branchByTenant, ct);
            await MasterDataEvents.EmitAsync(
                conn, tx, _dialect, w.TenantId, branchId, terminalId: null,
                aggregateType: "WasteReason", aggregateId: w.Id,
                eventType: "WasteReasonUpserted",
                aggregateVersion: p.Value.RowVersion, payload: p.Value.Payload, occurredAt: now, ct: ct, schemaVersion: 1);
        }
        return (list.Count, list.Count > 0 ? list[^1].Id : cursor);
    }
}
