/*
 * Walks existing courier, delivery-correction, expense (gider) and master-data rows in id order,
 * one chunk per call, and writes one outbox event per row inside the caller's connection and
 * transaction. Each method reads at most chunkSize rows with id greater than the cursor. It
 * returns the number of rows read and the last id read as the next cursor. On an empty chunk the
 * incoming cursor comes back unchanged. Rows without a branch get their tenant's default branch,
 * except delivery corrections, which send an empty branch.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using System.Text.Json;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Mevcut satırları parça parça okuyup her biri için outbox olayı üreten hizmet.
/// Her parça, okunan satır sayısını ve bir sonraki imleci döndürür.
/// </summary>
public sealed partial class BootstrapEnqueuer
{
    // Kurye bölümleri: tablo adı bölüm adıyla aynıdır.
    private async Task<(int, string)> EnqueueCourierChunkAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        string section,
        string cursor,
        int chunkSize,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Only the four known sections map to a table, and any other value throws before a query
        // runs. So the name concatenated into the SQL is always one of these constants.
        var table = section switch
        {
            CouriersSection => CouriersSection,
            CourierDispatchesSection => CourierDispatchesSection,
            CourierEntriesSection => CourierEntriesSection,
            CourierSettlementsSection => CourierSettlementsSection,
            _ => throw new InvalidOperationException(section),
        };

        // Keyset paging compares ids as strings. For example, with ids a, b, d, e, cursor "b" and
        // chunk 2, the query returns d and e, and the next cursor is "e".
        var sql = "SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId FROM " + table
            + " WHERE id > @Cursor ORDER BY id LIMIT @Chunk";
        // The rows are materialised into a list so the count and the last element can be read when
        // building the return value.
        var rows = (await conn.QueryAsync<IdRow>(
            new CommandDefinition(sql, new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();

        // A tenant's default branch is looked up on its first row without a branch.
        var branchByTenant = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var branchId = row.BranchId ?? await DefaultBranchIdAsync(conn, tx, row.TenantId, branchByTenant, ct);
            // The scope carries only tenant and branch; its other three fields are empty.
            var scope = new AuthenticatedScope(row.TenantId, branchId, string.Empty, string.Empty, string.Empty);

            // The section was already validated above, so no default case is needed.
            switch (section)
            {
                case CouriersSection:
                    await CourierEvents.EmitCourierAsync(conn, tx, _dialect, scope, row.Id, now, ct);
                    break;
                case CourierDispatchesSection:
                    await CourierEvents.EmitDispatchAsync(conn, tx, _dialect, scope, row.Id, now, ct);
                    break;
                case CourierEntriesSection:
                    await CourierEvents.EmitEntryAsync(conn, tx, _dialect, scope, row.Id, now, ct);
                    break;
                case CourierSettlementsSection:
                    await CourierEvents.EmitSettlementAsync(conn, tx, _dialect, scope, row.Id, now, ct);
                    break;
            }
        }

        // The returned id is the last row read, so the next call resumes right after it.
        return (rows.Count, rows.Count > 0 ? rows[rows.Count - 1].Id : cursor);
    }

    // Teslimat düzeltmeleri: şubesi olmayan satırlar boş şubeyle gönderilir.
    private async Task<(int, string)> EnqueueDeliveryCorrectionChunkAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        string cursor,
        int chunkSize,
        DateTimeOffset now,
        CancellationToken ct)
    {
        const string sql = "SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId FROM delivery_payment_corrections WHERE id > @Cursor ORDER BY id LIMIT @Chunk";
        var rows = (await conn.QueryAsync<IdRow>(
            new CommandDefinition(sql, new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();

        foreach (var row in rows)
        {
            // This method does no default-branch lookup, unlike the other chunk methods.
            var scope = new AuthenticatedScope(row.TenantId, row.BranchId ?? string.Empty, string.Empty, string.Empty, string.Empty);
            await DeliveryCorrectionEvents.EmitCorrectionAsync(conn, tx, _dialect, scope, row.Id, now, ct);
        }

        return (rows.Count, rows.Count > 0 ? rows[rows.Count - 1].Id : cursor);
    }

    // Giderler: aktif kayıt "ExpenseRecorded", pasif kayıt "ExpenseCancelled" olarak yazılır.
    private async Task<(int, string)> EnqueueExpenseChunkAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        string cursor,
        int chunkSize,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // is_active goes through the dialect's BoolAsInt, so the result can be compared with the
        // integer 1 below.
        var sql = "SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, " + _dialect.BoolAsInt("is_active")
            + " AS IsActive FROM gider WHERE id > @Cursor ORDER BY id LIMIT @Chunk";
        var rows = (await conn.QueryAsync<ExpenseIdRow>(
            new CommandDefinition(sql, new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();

        foreach (var row in rows)
        {
            var payload = await MasterDataPayloads.ExpenseAsync(conn, tx, _dialect, row.TenantId, row.Id, ct);
            // A skipped row is still counted in the returned total and still moves the cursor,
            // because both come from the full row list.
            if (payload == null)
            {
                continue;
            }

            // IsActive 1 gives ExpenseRecorded; 0, or any other value, gives ExpenseCancelled.
            var eventType = row.IsActive == 1 ? "ExpenseRecorded" : "ExpenseCancelled";
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                Ulid.Derive(eventType, row.Id),
                row.TenantId,
                row.BranchId ?? await DefaultBranchIdAsync(conn, tx, row.TenantId, ct),
                null,
                "Expense",
                row.Id,
                eventType,
                1,
                null,
                OutboxWriter.Serialize<object>(payload),
                now,
                null,
                null,
                true), ct);
        }

        return (rows.Count, rows.Count > 0 ? rows[rows.Count - 1].Id : cursor);
    }

    // Ana veri bölümleri: yalnızca terminal ve depo tablolarında şube kolonu vardır.
    private async Task<(int, string)> EnqueueMasterChunkAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        MasterSectionSpec spec,
        string cursor,
        int chunkSize,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Every other table selects a literal NULL, so all of its rows take the tenant's default
        // branch.
        var branchColumn = spec.Table is "terminals" or "warehouses" ? "branch_id" : "NULL";
        var sql = $"SELECT id AS Id, tenant_id AS TenantId, {branchColumn} AS BranchId FROM {spec.Table} WHERE id > @Cursor ORDER BY id LIMIT @Chunk";
        var rows = (await conn.QueryAsync<IdRow>(
            new CommandDefinition(sql, new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct))).ToList();

        var branchByTenant = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // A row for which Build returns no value is skipped but still counted and still
            // advances the cursor.
            var built = await spec.Build(conn, tx, row.TenantId, row.Id, ct);
            if (!built.HasValue)
            {
                continue;
            }

            var branchId = row.BranchId ?? await DefaultBranchIdAsync(conn, tx, row.TenantId, branchByTenant, ct);
            var eventType = spec.EventType;
            // For products, a second tuple element of 1 or less becomes ProductCreated. For
            // example, 1 gives ProductCreated, while 3 keeps spec.EventType.
            if (spec.Table == "products" && built.Value.Item2 <= 1)
            {
                eventType = "ProductCreated";
            }

            // Both tuple elements go to the event writer: the second in the position after the
            // event type, and the first after that.
            await MasterDataEvents.EmitAsync(
                conn, tx, _dialect, row.TenantId, branchId, null, spec.AggregateType, row.Id,
                eventType, built.Value.Item2, built.Value.Item1, now, ct, 1);
        }

        // The cursor is handled the same way as in the other chunk methods, so an empty chunk
        // leaves it unchanged.
        return (rows.Count, rows.Count > 0 ? rows[rows.Count - 1].Id : cursor);
    }
}
