/*
 * Builds cloud-sync outbox events for restaurant tables and for cancel and gift reasons, handing
 * them to MasterDataEvents.EmitAsync. Every method works on a connection and transaction the
 * caller already opened, so the row is read inside the same transaction as the change that
 * triggered the event and the event is written with it. The payload methods read one row and
 * return null when it is missing; the emit methods then emit nothing. For tables the row_version
 * is bumped before the payload is read, so the event carries the new version. EmitHallTablesAsync
 * repeats that bump-then-emit pair for every table of a hall.
 */
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Drabeno.RestaurantModule.Pos — restoran master-data'sı (masa, iptal/ikram gerekçesi)
/// için bulut senkronu olaylarını üretir.
/// </summary>
public static class RestaurantMasterDataEvents
{
    /// <summary>
    /// Aggregate and event names passed to the outbox for table events.
    /// </summary>
    public const string TableAggregate = "Table";
    public const string TableUpsertedEvent = "TableUpserted";

    public const string ReasonAggregate = "Reason";
    public const string ReasonUpsertedEvent = "ReasonUpserted";
    /// <summary>
    /// These two kinds are the only values TableFor accepts; they select which reason table is
    /// read.
    /// </summary>
    public const string ReasonKindCancel = "CANCEL";
    public const string ReasonKindGift = "GIFT";

    /// <summary>
    /// Masanın satır sürüm sayacını (row_version) 1 artırır ve updated_at'i günceller.
    /// </summary>
    public static Task<int> BumpTableVersionAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        string tenantId, string branchId, string tableId, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            UPDATE restaurant_tables SET row_version=row_version+1, updated_at=@Now
             WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
            """, new { Id = tableId, TenantId = tenantId, BranchId = branchId, Now = now },
            tx, cancellationToken: ct));

    /// <summary>
    /// The event goes to the branch stored on the table row; the caller's branchId is used only
    /// when that column is null.
    /// </summary>
    public static async Task EmitTableAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        SqlDialect dialect, string tenantId, string branchId, string terminalId, string? userId,
        string tableId, DateTimeOffset now, CancellationToken ct)
    {
        var payload = await TablePayloadAsync(conn, tx, dialect, tenantId, tableId, userId, now, ct);
        if (payload is null) return;
        await MasterDataEvents.EmitAsync(conn, tx, dialect, tenantId, payload.Value.TargetBranchId ?? branchId, terminalId,
            TableAggregate, tableId, TableUpsertedEvent, payload.Value.RowVersion, payload.Value.Payload, now, ct);
    }

    /// <summary>
    /// Masa satırını okuyup payload + sürüm + hedef şube üretir; satır yoksa null döner.
    /// </summary>
    public static async Task<(object Payload, long RowVersion, string? TargetBranchId)?> TablePayloadAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        string tenantId, string tableId, string? userId, DateTimeOffset now, CancellationToken ct)
    {
        // {0} is filled by string.Format with the dialect's boolean expression, so any literal
        // brace added to this SQL would have to be doubled.
        const string sql = """
            SELECT t.id AS Id, t.branch_id AS BranchId, t.hall_id AS HallId, h.name AS HallName,
                   t.name AS Name, t.code AS Code, t.capacity AS Capacity, t.table_type AS TableType,
                   t.shape AS Shape, t.sort_order AS SortOrder,
                   {0} AS IsActive, t.row_version AS RowVersion,
                   CASE WHEN t.deleted_at IS NULL THEN 0 ELSE 1 END AS IsDeleted,
                   CASE WHEN h.deleted_at IS NULL THEN 0 ELSE 1 END AS HallDeleted
              FROM restaurant_tables t
              LEFT JOIN restaurant_halls h ON h.id = t.hall_id
             WHERE t.id=@Id AND t.tenant_id=@TenantId
            """;
        // Unlike the version bump, this lookup filters by tenant only, not branch, so the payload
        // comes from whichever branch the row is in.
        var r = await conn.QuerySingleOrDefaultAsync<TableRow>(new CommandDefinition(
            string.Format(sql, dialect.BoolAsInt("t.is_active")),
            new { Id = tableId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        if (r is null) return null;
        // A deleted table is always reported inactive: is_active 1 with deleted_at set gives
        // IsActive false and IsDeleted true.
        var isDeleted = r.IsDeleted != 0;
        return (new
        {
            Id = r.Id, BranchId = r.BranchId, HallId = r.HallId, HallName = r.HallName,
            HallIsDeleted = r.HallDeleted != 0,
            Name = r.Name, Code = r.Code, Capacity = r.Capacity, TableType = r.TableType,
            Shape = r.Shape, SortOrder = r.SortOrder,
            IsActive = r.IsActive != 0 && !isDeleted, IsDeleted = isDeleted,
            RowVersion = r.RowVersion, UpdatedAt = now, UpdatedBy = userId
        }, r.RowVersion, r.BranchId);
    }

    /// <summary>
    /// Bir salonun altındaki tüm masaların (silinmiş olanlar dâhil) sürümünü artırıp
    /// her biri için olay yayar.
    /// </summary>
    public static async Task EmitHallTablesAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        SqlDialect dialect, string tenantId, string branchId, string terminalId, string? userId,
        string hallId, DateTimeOffset now, CancellationToken ct)
    {
        // No deleted_at filter, so soft-deleted tables are included; a hall with no tables emits
        // nothing.
        var ids = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM restaurant_tables WHERE hall_id=@HallId AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { HallId = hallId, TenantId = tenantId, BranchId = branchId },
            tx, cancellationToken: ct));
        // The id list is materialized before the loop, which then runs further commands per table
        // on the same connection and transaction.
        var idList = ids.ToList();
        foreach (var id in idList)
        {
            // Bumping first means the payload read next sees the incremented row_version; swapping
            // these two lines would emit the old version.
            await BumpTableVersionAsync(conn, tx, tenantId, branchId, id, now, ct);
            await EmitTableAsync(conn, tx, dialect, tenantId, branchId, terminalId, userId, id, now, ct);
        }
    }

    public static async Task EmitReasonAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        SqlDialect dialect, string tenantId, string branchId, string terminalId, string? userId,
        string kind, string reasonId, DateTimeOffset now, CancellationToken ct)
    {
        // Reason events always use the caller's branchId; reason rows carry no branch column to
        // override it.
        var payload = await ReasonPayloadAsync(conn, tx, dialect, kind, tenantId, reasonId, userId, now, ct);
        if (payload is null) return;
        await MasterDataEvents.EmitAsync(conn, tx, dialect, tenantId, branchId, terminalId,
            ReasonAggregate, reasonId, ReasonUpsertedEvent, payload.Value.RowVersion, payload.Value.Payload, now, ct);
    }

    /// <summary>
    /// Gerekçe satırını okuyup payload + sürüm üretir; satır yoksa null döner.
    /// </summary>
    public static async Task<(object Payload, long RowVersion)?> ReasonPayloadAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        string kind, string tenantId, string reasonId, string? userId, DateTimeOffset now, CancellationToken ct)
    {
        // An unknown kind throws here, before any query runs.
        var table = TableFor(kind);
        // The table name comes from the fixed choices in TableFor; the id and tenant values stay
        // parameters.
        var sql = $"""
            SELECT id AS Id, label AS Label, sort_order AS SortOrder,
                   {dialect.BoolAsInt("is_active")} AS IsActive, row_version AS RowVersion,
                   CASE WHEN deleted_at IS NULL THEN 0 ELSE 1 END AS IsDeleted
              FROM {table} WHERE id=@Id AND tenant_id=@TenantId
            """;
        var r = await conn.QuerySingleOrDefaultAsync<ReasonRow>(new CommandDefinition(sql,
            new { Id = reasonId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        if (r is null) return null;
        var isDeleted = r.IsDeleted != 0;
        return ((object)new
        {
            // TextId repeats Id in the payload.
            Id = r.Id, Kind = kind, TextId = r.Id, Label = r.Label, SortOrder = r.SortOrder,
            IsActive = r.IsActive != 0 && !isDeleted, IsDeleted = isDeleted,
            RowVersion = r.RowVersion, UpdatedAt = now, UpdatedBy = userId
        }, r.RowVersion);
    }

    /// <summary>
    /// Maps a reason kind to its table: CANCEL to restaurant_cancel_reasons, GIFT to
    /// restaurant_ikram_reasons, any other value throws ArgumentOutOfRangeException.
    /// </summary>
    private static string TableFor(string kind) => kind switch
    {
        ReasonKindCancel => "restaurant_cancel_reasons",
        ReasonKindGift => "restaurant_ikram_reasons",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Bilinmeyen gerekçe türü.")
    };

    /// <summary>
    /// Property names match the SQL aliases for Dapper; flag columns are longs because the query
    /// returns them as 0 or 1.
    /// </summary>
    private sealed class TableRow
    {
        public string Id { get; set; } = string.Empty;
        public string? BranchId { get; set; }
        public string? HallId { get; set; }
        public string? HallName { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }
        public long Capacity { get; set; }
        public string? TableType { get; set; }
        public string? Shape { get; set; }
        public long SortOrder { get; set; }
        public long IsActive { get; set; }
        public long RowVersion { get; set; }
        public long IsDeleted { get; set; }
        public long HallDeleted { get; set; }
    }

    /// <summary>
    /// Same mapping rule as TableRow, for the columns of a reason query.
    /// </summary>
    private sealed class ReasonRow
    {
        public string Id { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public long SortOrder { get; set; }
        public long IsActive { get; set; }
        public long RowVersion { get; set; }
        public long IsDeleted { get; set; }
    }
}
