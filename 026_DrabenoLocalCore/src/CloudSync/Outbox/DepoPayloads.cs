/*
 * Builds the outbox event for a warehouse after it is created or updated. WarehouseAsync loads the
 * live row inside the caller's transaction and shapes it into an anonymous payload, paired with
 * its row_version. EmitWarehouseUpsertedAsync then hands that pair to MasterDataEvents.EmitAsync.
 * Both calls use the same connection and transaction, so the read and the outbox write join the
 * caller's unit of work. They should run after the warehouse change has been written.
 */
using System.Data;
using Drabeno.LocalCore.Data;
using Dapper;

namespace Drabeno.LocalCore.CloudSync.Outbox;

/// <summary>
/// Depo (warehouse) entity-event yardımcıları — DepoService.Create/Update yolu.
///
/// `warehouses` satırını okur ve `WarehouseUpserted` olayını outbox'a yazar.
///
/// Olaylar MasterDataEvents.EmitAsync üzerinden IsCatchup=true olarak yazılır.
/// </summary>
public static class DepoPayloads
{
    public const string WarehouseAggregate = "Warehouse";
    public const string WarehouseUpsertedEvent = "WarehouseUpserted";

    /// <summary>
    /// Returns null when no row matches the id within the tenant, or when the row is soft-deleted.
    /// Otherwise it returns the payload and the row_version, which becomes the event's aggregate
    /// version.
    /// </summary>
    public static async Task<(object Payload, long AggregateVersion)?> WarehouseAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string warehouseId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<WarehouseRow>(new CommandDefinition(
            $@"SELECT id AS ""Id"", branch_id AS ""BranchId"", code AS ""Code"", name AS ""Name"",
       warehouse_type AS ""WarehouseType"", address AS ""Address"", sort_order AS ""SortOrder"",
       {dialect.BoolAsInt("is_default")} AS ""IsDefault"",
       {dialect.BoolAsInt("is_active")} AS ""IsActive"",
       row_version AS ""RowVersion"",
       {dialect.TimestampAsText("updated_at")} AS ""UpdatedAt""
  FROM warehouses
 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = warehouseId, TenantId = tenantId },
            tx, cancellationToken: ct));
        if (row is null) return null;
        // The flags come back as integers through the dialect helper and become booleans here.
        // Only 1 yields true, so any other value, such as 0, gives false.
        object payload = new
        {
            id = row.Id, branchId = row.BranchId, code = row.Code, name = row.Name,
            warehouseType = row.WarehouseType, address = row.Address, sortOrder = row.SortOrder,
            isDefault = row.IsDefault == 1, isActive = row.IsActive == 1,
            rowVersion = row.RowVersion, updatedAt = row.UpdatedAt,
        };
        return (payload, row.RowVersion);
    }

    /// <summary>Depo create/update sonrası olayı yaz (bkz. MasterDataEvents).</summary>
    public static async Task EmitWarehouseUpsertedAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId, string warehouseId,
        DateTimeOffset occurredAt, CancellationToken ct)
    {
        var data = await WarehouseAsync(conn, tx, dialect, tenantId, warehouseId, ct);
        // A missing or deleted warehouse writes no event and raises no error.
        if (data is null) return;
        await MasterDataEvents.EmitAsync(
            conn, tx, dialect, tenantId, branchId, terminalId,
            WarehouseAggregate, warehouseId, WarehouseUpsertedEvent,
            aggregateVersion: data.Value.AggregateVersion, payload: data.Value.Payload,
            occurredAt: occurredAt, ct: ct);
    }

    /// <summary>
    /// Mapping target whose property names match the quoted column aliases in the SELECT above.
    /// </summary>
    private sealed class WarehouseRow
    {
        public string Id { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string WarehouseType { get; set; } = "MAIN";
        public string? Address { get; set; }
        public long SortOrder { get; set; }
        public long IsDefault { get; set; }
        public long IsActive { get; set; }
        public long RowVersion { get; set; }
        public string? UpdatedAt { get; set; }
    }
}
