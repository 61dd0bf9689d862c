/*
 * Walks three tables in keyset-paged chunks and writes one outbox event per row, so that existing
 * recipes, check reopens and tables can be sent to cloud sync. Each method selects rows whose id
 * sorts after the given cursor, in id order, up to the chunk size, and emits their events on the
 * caller's connection and transaction. It returns how many rows it read and the last id read,
 * which the caller passes back as the cursor for the next chunk. All three methods use the shared
 * `_dialect` field and the `DefaultBranchIdAsync` helper to pick a branch for each event.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.CloudSync;

public sealed partial class BootstrapEnqueuer
{
    /// <summary>
    /// Holds a row's key columns; BranchId is nullable, and the tables method replaces a null with
    /// the tenant's default branch.
    /// </summary>
    private sealed class IdRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string? BranchId { get; set; }
    }

    /// <summary>
    /// One recipe joined to its current version; the version columns are nullable because the LEFT
    /// JOIN yields nulls for a recipe with no current version.
    /// </summary>
    private sealed class RecipeHeadRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string Name { get; set; } = "";
        public long RowVersion { get; set; }
        public string? VersionId { get; set; }
        public long? Version { get; set; }
        public long? YieldQty { get; set; }
        public string? YieldUnit { get; set; }
        public long? PortionCount { get; set; }
        public long? PrepLossBp { get; set; }
        public long? CookLossBp { get; set; }
        public string? Notes { get; set; }
        public long? CostSnapshotMinor { get; set; }
        public string? PublishedBy { get; set; }
        /// <summary>
        /// Both timestamps come back as text through the dialect and are parsed later with
        /// fallbacks.
        /// </summary>
        public string? EffectiveFrom { get; set; }
        public string? PublishedAt { get; set; }
    }

    /// <summary>
    /// Shared shape for both item queries, so draft items and published version items end up in the
    /// same event payload.
    /// </summary>
    private sealed class RecipeItemRow
    {
        public string ComponentProductId { get; set; } = "";
        public long Quantity { get; set; }
        public string Unit { get; set; } = "";
        public long WasteBp { get; set; }
        public long SortOrder { get; set; }
        public long UnitCostSnapshotMinor { get; set; }
        public long LineCostSnapshotMinor { get; set; }
    }

    /// <summary>
    /// Soft-deleted recipes are skipped, but the cursor still moves by id only, so a chunk may hold
    /// fewer rows than the table has left.
    /// </summary>
    public async Task<(int Enqueued, string? NewCursor)> FirstRecipesChunkAsync(
        IDbConnection conn, string cursor, int chunkSize,
        IDbTransaction? tx, DateTimeOffset now, CancellationToken ct)
    {
        var heads = await conn.QueryAsync<RecipeHeadRow>(new CommandDefinition(
            $"""
            SELECT r.id AS Id, r.tenant_id AS TenantId, r.product_id AS ProductId, r.name AS Name,
                   r.row_version AS RowVersion, r.current_version_id AS VersionId,
                   v.version AS Version, v.yield_qty AS YieldQty, v.yield_unit AS YieldUnit,
                   v.portion_count AS PortionCount, v.prep_loss_bp AS PrepLossBp, v.cook_loss_bp AS CookLossBp,
                   v.notes AS Notes, v.cost_snapshot_minor AS CostSnapshotMinor, v.published_by AS PublishedBy,
                   {_dialect.TimestampAsText("v.effective_from")} AS EffectiveFrom,
                   {_dialect.TimestampAsText("v.published_at")} AS PublishedAt
              FROM restaurant_recipes r
              LEFT JOIN recipe_versions v ON v.id = r.current_version_id
             WHERE r.deleted_at IS NULL AND r.id > @Cursor
             ORDER BY r.id
             LIMIT @Chunk
            """, new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct));
        // Materialised so the count and last id can be read after the per-recipe queries.
        var list = heads.ToList();
        // Created anew on each call, so the default-branch cache lasts for one chunk only.
        var branchByTenant = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in list)
        {
            IEnumerable<RecipeItemRow> items;
            // With no current version, items come from the live recipe items, and both cost
            // snapshots are the literal 0.
            if (r.VersionId is null)
            {
                items = await conn.QueryAsync<RecipeItemRow>(new CommandDefinition(
                    "SELECT component_product_id AS ComponentProductId, quantity AS Quantity, unit AS Unit,\r\n       waste_bp AS WasteBp, sort_order AS SortOrder, 0 AS UnitCostSnapshotMinor,\r\n       0 AS LineCostSnapshotMinor\r\n  FROM restaurant_recipe_items\r\n WHERE recipe_id=@Id AND deleted_at IS NULL\r\n ORDER BY sort_order, component_product_id",
                    new { r.Id }, tx, cancellationToken: ct));
            }
            else
            {
                // With a version, items and their cost snapshots come from that version's own item
                // rows.
                items = await conn.QueryAsync<RecipeItemRow>(new CommandDefinition(
                    "SELECT component_product_id AS ComponentProductId, quantity AS Quantity, unit AS Unit,\r\n       waste_bp AS WasteBp, sort_order AS SortOrder,\r\n       unit_cost_snapshot_minor AS UnitCostSnapshotMinor,\r\n       line_cost_snapshot_minor AS LineCostSnapshotMinor\r\n  FROM recipe_version_items\r\n WHERE version_id=@V\r\n ORDER BY sort_order, component_product_id",
                    new { V = r.VersionId }, tx, cancellationToken: ct));
            }
            var itemList = items.ToList();
            // A missing PublishedAt becomes `now`, and EffectiveFrom in turn defaults to
            // publishedAt, so an unversioned recipe gets `now` for both.
            var publishedAt = ParseOrDefault(r.PublishedAt, now);
            // Each tenant's default branch is looked up once and reused for its later recipes in
            // this chunk.
            var bid = await DefaultBranchIdAsync(conn, tx, r.TenantId, branchByTenant, ct);
            // Every recipe, versioned or not, is sent as RecipeVersionPublished with IsActive
            // false and IsBootstrap true. The event time is publishedAt, not `now`.
            await MasterDataEvents.EmitAsync(conn, tx, _dialect, r.TenantId, bid, null,
                "Recipe", r.Id, "RecipeVersionPublished", r.RowVersion, new
                {
                    RecipeId = r.Id,
                    ProductId = r.ProductId,
                    VersionId = r.VersionId,
                    Version = r.Version,
                    Name = r.Name,
                    EffectiveFrom = ParseOrDefault(r.EffectiveFrom, publishedAt),
                    IsActive = false,
                    YieldQty = r.YieldQty,
                    YieldUnit = r.YieldUnit,
                    PortionCount = r.PortionCount,
                    PrepLossBp = r.PrepLossBp,
                    CookLossBp = r.CookLossBp,
                    Notes = r.Notes,
                    Items = itemList.Select(i => new
                    {
                        ComponentProductId = i.ComponentProductId,
                        Quantity = i.Quantity,
                        Unit = i.Unit,
                        WasteBp = i.WasteBp,
                        SortOrder = i.SortOrder,
                        UnitCostSnapshotMinor = i.UnitCostSnapshotMinor,
                        LineCostSnapshotMinor = i.LineCostSnapshotMinor,
                    }).ToList(),
                    CostSnapshotMinor = r.CostSnapshotMinor,
                    PublishedBy = r.PublishedBy,
                    PublishedAt = publishedAt,
                    IsBootstrap = true,
                }, publishedAt, ct);
        }
        // Returns the count and the last id, for example (3, "c") for ids "a", "b" and "c". An
        // empty chunk returns (0, cursor), with the cursor unchanged.
        return (list.Count, list.Count > 0 ? list[^1].Id : cursor);
    }

    /// <summary>
    /// Has no deleted_at filter, unlike recipes. Each reopen is passed by id only, and
    /// RestaurantCheckReopenEvents builds its own event from that id.
    /// </summary>
    public async Task<(int Enqueued, string? NewCursor)> NextCheckReopensChunkAsync(
        IDbConnection conn, string cursor, int chunkSize,
        IDbTransaction? tx, DateTimeOffset now, CancellationToken ct)
    {
        var ids = await conn.QueryAsync<IdRow>(new CommandDefinition(
            "SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId FROM restaurant_check_reopens WHERE id > @Cursor ORDER BY id LIMIT @Chunk",
            new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct));
        var list = ids.ToList();
        foreach (var x in list)
            await RestaurantCheckReopenEvents.EmitAsync(conn, tx, _dialect, x.TenantId, x.Id, now, ct);
        // An empty chunk leaves the cursor unchanged, the same as for recipes.
        return (list.Count, list.Count > 0 ? list[^1].Id : cursor);
    }

    public async Task<(int Enqueued, string? NewCursor)> NextTablesChunkAsync(
        IDbConnection conn, string cursor, int chunkSize,
        IDbTransaction? tx, DateTimeOffset now, CancellationToken ct)
    {
        var ids = await conn.QueryAsync<IdRow>(new CommandDefinition(
            "SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId FROM restaurant_tables WHERE id > @Cursor ORDER BY id LIMIT @Chunk",
            new { Cursor = cursor, Chunk = chunkSize }, tx, cancellationToken: ct));
        var list = ids.ToList();
        foreach (var x in list)
        {
            // A table whose payload comes back null gets no event, yet it still counts toward
            // Enqueued and moves the cursor past its id.
            var pl = await RestaurantMasterDataEvents.TablePayloadAsync(conn, tx, _dialect, x.TenantId, x.Id, null, now, ct);
            if (pl is null) continue;
            // A table with no branch falls back to the tenant's default branch, using the overload
            // without a cache, so the lookup repeats for each such table.
            await MasterDataEvents.EmitAsync(conn, tx, _dialect, x.TenantId,
                x.BranchId ?? await DefaultBranchIdAsync(conn, tx, x.TenantId, ct),
                null, "Table", x.Id,
                "TableUpserted", pl.Value.RowVersion, pl.Value.Payload, now, ct);
        }
        // Same cursor rule as the other chunks: (0, cursor) when nothing was read, otherwise the
        // last id.
        return (list.Count, list.Count > 0 ? list[^1].Id : cursor);
    }
}
