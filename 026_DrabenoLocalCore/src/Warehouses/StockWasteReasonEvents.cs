/*
 * Builds cloud-sync events for waste-reason rows. PayloadAsync reads one row inside the caller's
 * transaction and shapes it into an anonymous snapshot. EmitAsync passes that snapshot and its row
 * version to MasterDataEvents. EmitAllForTenantAsync runs EmitAsync once for each row id of the
 * tenant. All three use the caller's connection and transaction, so their reads see the caller's
 * own uncommitted writes.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// <c>stock.waste_reason.upserted</c> domain events for cloud sync. Slice 1 can only create
/// manual/system reasons, so every row is <c>EntityOrigin = self</c> and flows to the cloud.
/// Emitted in the same transaction as the write (outbox contract).
/// </summary>
public static class StockWasteReasonEvents
{
    public const string AggregateType = "WasteReason";
    public const string EventType = "WasteReasonUpserted";

    /// <summary>Emits one <c>waste_reason.upserted</c> event for a single reason row.</summary>
    public static async Task EmitAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId, string userId,
        string reasonId, DateTimeOffset now, CancellationToken ct)
    {
        // A null payload means no row matched this id and tenant, so nothing is emitted and no
        // error is raised.
        var payload = await PayloadAsync(conn, tx, dialect, tenantId, reasonId, userId, now, ct);
        if (payload is null) return;

        // The row version is passed on its own as well as inside the payload.
        await MasterDataEvents.EmitAsync(
            conn, tx, dialect, tenantId, branchId, terminalId,
            AggregateType, reasonId, EventType, payload.Value.RowVersion, payload.Value.Payload,
            now, ct);
    }

    /// <summary>Emits one event per existing reason row for the tenant — the Push snapshot.</summary>
    public static async Task EmitAllForTenantAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId, string userId,
        DateTimeOffset now, CancellationToken ct)
    {
        // ORDER BY id fixes the order in which events are emitted. A tenant with no rows emits
        // nothing.
        var ids = (await conn.QueryAsync<string>(
            new CommandDefinition(
                "SELECT id FROM stock_waste_reasons WHERE tenant_id=@TenantId ORDER BY id",
                new { TenantId = tenantId }, tx, cancellationToken: ct))).ToList();

        // Each id costs one extra query and one event, since EmitAsync re-reads the row.
        foreach (var id in ids)
            await EmitAsync(conn, tx, dialect, tenantId, branchId, terminalId, userId, id, now, ct);
    }

    /// <summary>Snapshot payload for one reason row, or <c>null</c> when it is gone.</summary>
    public static async Task<(object Payload, long RowVersion)?> PayloadAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        string tenantId, string reasonId, string userId, DateTimeOffset now, CancellationToken ct)
    {
        // The booleans and the timestamp go through the dialect helpers so that every database
        // returns them as integers and text, matching the long and string? fields of Row.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(
                $@"SELECT id AS Id, code AS Code, label AS Label, sort_order AS SortOrder,
       {dialect.BoolAsInt("is_active")} AS IsActive, {dialect.BoolAsInt("is_system")} AS IsSystem,
       row_version AS RowVersion, {dialect.TimestampAsText("deleted_at")} AS DeletedAt
  FROM stock_waste_reasons WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = reasonId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        DateTimeOffset? deletedAt = null;
        // Text without an offset is taken as UTC. If deleted_at is set but fails to parse, now is
        // used instead, so a soft-deleted row never goes out with a null DeletedAt.
        if (!string.IsNullOrEmpty(row.DeletedAt))
            deletedAt = DateTimeOffset.TryParse(row.DeletedAt,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                    ? d.ToUniversalTime() : now;

        // IsActive is true only when is_active is set and deleted_at is empty, so a soft-deleted
        // row with is_active = 1 is still sent as inactive. The label is published under the name
        // Name.
        var payload = new
        {
            Id = row.Id,
            Code = row.Code,
            Name = row.Label,
            row.SortOrder,
            IsActive = row.IsActive != 0 && !deletedAt.HasValue,
            IsSystem = row.IsSystem != 0,
            row.RowVersion,
            DeletedAt = deletedAt,
            Now = now,
            userId,
        };
        return (payload, row.RowVersion);
    }

    /// <summary>
    /// Dapper target for the query above; its column aliases must match these property names.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public long SortOrder { get; set; }
        public long IsActive { get; set; }
        public long IsSystem { get; set; }
        public long RowVersion { get; set; }
        public string? DeletedAt { get; set; }
    }
}
