/*
 * Publishes, schedules and deactivates versioned recipes, and checks the component graph for
 * cycles, all on a connection and transaction the caller owns. PublishAsync validates the request,
 * loads tenant stock data and rejects cycles before any write. It then creates the recipe head if
 * needed, writes an immutable version row with priced item rows, and either records a schedule or
 * activates the version at once. ActivateVersionAsync copies a version snapshot onto the head and
 * rebuilds the current item rows, which are among the edges WouldCreateCycleAsync reads. Each
 * write path raises row_version by one, emits a master-data event carrying that value, and adds an
 * audit row.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Warehouses;

namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Recipe V2: publish a versioned snapshot (immediately, or scheduled for a
/// future effective date) and the multi-level component graph.
/// I/O shell around the pure <see cref="RecipeConsumptionEngine"/>; every
/// method runs INSIDE one transaction owned by the caller.
/// </summary>
public static class RecipeVersionCore
{
    /// <summary>
    /// Passed as the entity label to InventoryCoreHttp.CheckVersion when an optimistic-concurrency
    /// check fails.
    /// </summary>
    private const string RecipeLabel = "Reçete";

    /// <summary>
    /// Error codes returned with failures next to the Turkish message text, so callers can branch
    /// on a stable code.
    /// </summary>
    public const string ErrRecipeCycle = "RECIPE_CYCLE";
    public const string ErrComponentNotFound = "COMPONENT_NOT_FOUND";
    public const string ErrUnitConversionMissing = "UNIT_CONVERSION_MISSING";
    public const string ErrUnitConversionUnsupported = "UNIT_CONVERSION_UNSUPPORTED";
    public const string ErrRecipeNotFound = "RECIPE_NOT_FOUND";
    public const string ErrProductNotFound = "PRODUCT_NOT_FOUND";

    /// <summary>
    /// Publish a new recipe version. An absent / past / now effective date
    /// activates the version immediately; a future date schedules it — the
    /// active version keeps serving consumption until the scheduler applies it.
    /// </summary>
    public static async Task<InventoryCoreResult<RecipeVersionPublished>> PublishAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string productId,
        PublishRecipeVersionRequest request,
        long? expectedVersion,
        string? commandId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // A null item list is treated as empty, so it fails with RECIPE_EMPTY rather than
        // throwing.
        var items = request.Items ?? Array.Empty<RecipeItemInput>();
        if (items.Count == 0)
            return InventoryCoreFailure.Invalid("Reçete en az bir malzeme içermelidir.", "RECIPE_EMPTY");
        // The upper bound of 200 also bounds the per-item inserts and the event payload below.
        if (items.Count > 200)
            return InventoryCoreFailure.Invalid("Bir reçetede en fazla 200 malzeme olabilir.", "TOO_MANY_ITEMS");
        foreach (var i in items)
        {
            // Quantities must be strictly positive, so zero-quantity placeholder lines are
            // rejected.
            if (i.Quantity <= 0) return InventoryCoreFailure.Invalid("Malzeme miktarı sıfırdan büyük olmalıdır.", "RECIPE_ITEM_QTY_INVALID");
            // Waste is in basis points and must be in the range 0 to 9999; 10000 would mean 100%
            // waste and is rejected.
            if (i.WasteBp < 0 || i.WasteBp >= 10000) return InventoryCoreFailure.Invalid("Fire payı %0-100 aralığında olmalıdır.", "RECIPE_ITEM_WASTE_INVALID");
            // This catches direct self-reference with an ordinal comparison. Indirect loops are
            // caught later by WouldCreateCycleAsync.
            if (string.Equals(i.ComponentProductId, productId, StringComparison.Ordinal))
                return InventoryCoreFailure.Invalid("Ürün kendi reçetesinde malzeme olamaz.", "RECIPE_SELF_REFERENCE");
        }

        // Missing prep and cook losses default to 0 basis points and must fall in the same 0 to
        // 9999 range as item waste.
        var prepLoss = request.PrepLossBp ?? 0;
        var cookLoss = request.CookLossBp ?? 0;
        if (prepLoss < 0 || prepLoss >= 10000 || cookLoss < 0 || cookLoss >= 10000)
            return InventoryCoreFailure.Invalid("Hazırlık/pişirme firesi %0-100 aralığında olmalıdır.", "RECIPE_LOSS_INVALID");

        // ---- product + components (tenant-scoped: only this tenant's data) ----
        var stock = await RecipeService.LoadStockInfoAsync(conn, tx, scope.TenantId, new[] { productId }, ct);
        // Stock info is loaded per tenant, so a product id from another tenant is reported as not
        // found.
        var product = stock.GetValueOrDefault(productId);
        if (product is null) return InventoryCoreFailure.NotFound("Ürün bulunamadı.", ErrProductNotFound);

        // Ids are deduplicated for the lookup and the cycle check. Two items that name the same
        // component are still both kept and priced.
        var componentIds = items.Select(i => i.ComponentProductId).Distinct(StringComparer.Ordinal).ToArray();
        var componentStock = await RecipeService.LoadStockInfoAsync(conn, tx, scope.TenantId, componentIds, ct);
        foreach (var i in items)
        {
            // Every item's component must exist for this tenant before any row is written.
            if (!componentStock.TryGetValue(i.ComponentProductId, out var c))
                return InventoryCoreFailure.NotFound("Malzeme bulunamadı.", ErrComponentNotFound);
            // The item quantity must be convertible from the item's unit to the component's stock
            // unit using that component's bridges. A null result means no conversion path exists.
            if (UnitConversion.TryConvert(i.Quantity, i.Unit, c.Unit, c.Bridges) is null)
                return InventoryCoreFailure.Invalid(
                    $"'{c.Name}' için {i.Unit} → {c.Unit} birim dönüşümü tanımlı değil. Ürün için birim köprüsü ekleyin.",
                    ErrUnitConversionUnsupported);
        }

        // ---- cycle prevention (tenant-scoped; avoids a cross-tenant false positive) ----
        if (await WouldCreateCycleAsync(conn, tx, scope.TenantId, productId, componentIds, ct))
            return InventoryCoreFailure.Invalid("Reçete döngüsü: bir ürün doğrudan ya da dolaylı olarak kendini içeremez.", ErrRecipeCycle);

        // ---- header ----
        var header = await LoadHeaderAsync(conn, tx, scope.TenantId, productId, ct);
        // A recipe with no head is treated as version 0, so callers publishing the first version
        // pass 0 or no expected version.
        var current = header?.row_version ?? 0;
        // Any concurrency failure returns here, before any insert, so nothing is written.
        var vfail = InventoryCoreHttp.CheckVersion(expectedVersion, current, RecipeLabel);
        if (vfail is not null) return vfail;

        // A missing effective date means now. Scheduling happens only when the date is strictly
        // after now; a date equal to now or in the past activates immediately.
        var effectiveFrom = (request.EffectiveAt ?? now).ToUniversalTime();
        var scheduled = effectiveFrom > now;
        // The ISO 8601 round-trip text is used for the head, schedule, item and audit timestamps.
        var nowText = now.ToString("O");

        // Each head field falls back in order: request value, then existing head value, then
        // product data or a fixed default (yield 1000, one portion).
        var name = !string.IsNullOrWhiteSpace(request.Name) ? request.Name!.Trim() : header?.name ?? product.Name;
        // Only a positive request yield is accepted; zero or negative values fall through to the
        // head or the default.
        var yieldQty = request.YieldQty is > 0 ? request.YieldQty!.Value : header?.yield_qty ?? 1000;
        var yieldUnit = !string.IsNullOrWhiteSpace(request.YieldUnit)
            ? request.YieldUnit!.Trim().ToUpperInvariant()
            : header?.yield_unit ?? product.Unit;
        // portion_count is stored as long, so it is narrowed to int here.
        var portions = request.PortionCount is > 0 ? request.PortionCount!.Value : (int)(header?.portion_count ?? 1);

        // Converts 1000 of the product's sale unit into the yield unit. The engine receives this
        // figure alongside yieldQty to relate one sale to the recipe yield.
        var yieldPerSale = UnitConversion.TryConvert(1000, product.Unit, yieldUnit, product.Bridges);
        if (yieldPerSale is null)
            return InventoryCoreFailure.Invalid(
                $"'{product.Name}' satış birimi ({product.Unit}) → verim birimi ({yieldUnit}) dönüşümü tanımlı değil.",
                ErrUnitConversionUnsupported);
        // Request values are already positive here, so this only fails when the stored head
        // carries a non-positive yield_qty.
        if (yieldQty <= 0)
            return InventoryCoreFailure.Invalid("Verim miktarı sıfırdan büyük olmalıdır.", "RECIPE_YIELD_INVALID");

        // A new head gets an id built from the publish time. It is inserted with version 0 and
        // row_version 0, and stays inactive if the first version is only scheduled.
        var recipeId = header?.id ?? Ulid.NewUlid(now);
        if (header is null)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_recipes (id, tenant_id, product_id, name, version, is_active,\r\n" +
                "    yield_qty, yield_unit, portion_count, prep_loss_bp, cook_loss_bp, notes,\r\n" +
                "    created_at, updated_at, created_by, updated_by, row_version)\r\n" +
                "VALUES (@Id, @TenantId, @ProductId, @Name, 0, @IsActive,\r\n" +
                "    @YieldQty, @YieldUnit, @PortionCount, @PrepLossBp, @CookLossBp, @Notes,\r\n" +
                "    @Now, @Now, @UserId, @UserId, 0)",
                new
                {
                    Id = recipeId, scope.TenantId, ProductId = productId, Name = name, IsActive = scheduled ? 0 : 1,
                    YieldQty = yieldQty, YieldUnit = yieldUnit, PortionCount = portions, PrepLossBp = prepLoss, CookLossBp = cookLoss,
                    request.Notes, Now = nowText, scope.UserId,
                }, tx, cancellationToken: ct));
        }
        else
        {
            recipeId = header.id;
        }

        // The next number is one above the larger of the highest stored version and the head's
        // version. Example: version rows up to 3 and a head at 2 give 4; no rows and no head give
        // 0 + 1 = 1.
        var versionNo = (int)Math.Max(
            await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT MAX(version) FROM recipe_versions WHERE recipe_id=@RecipeId",
                new { RecipeId = recipeId }, tx, cancellationToken: ct)) ?? 0,
            header?.version ?? 0) + 1;
        // The version id is generated here so item rows, the schedule, activation and the event
        // can all reference it.
        var versionId = Ulid.NewUlid(now);

        // ---- consumption engine (pure) ----
        var pricings = new List<object>(items.Count);
        // itemRows holds values for the item inserts, and pricings holds the same values shaped
        // for the event payload.
        var itemRows = new List<(string comp, long qty, string unit, int waste, int sort, long unitCost, long lineCost)>(items.Count);
        // Total cost is the sum of the line costs the engine returns, stored as the version's cost
        // snapshot.
        long cost = 0;
        var sort = 0;
        foreach (var i in items)
        {
            var c = componentStock[i.ComponentProductId];
            // Units are trimmed and upper-cased before pricing and storage.
            var unit = i.Unit.Trim().ToUpperInvariant();
            // The draft item has an empty id because it is only used for pricing and never saved
            // as a RecipeItem.
            var draft = new RecipeItem(string.Empty, recipeId, i.ComponentProductId, i.Quantity, unit, i.WasteBp, sort);
            // Item2 of the result is the unit cost and Item3 is the line cost; both are stored as
            // snapshots on the version item.
            var priced = RecipeConsumptionEngine.ComputeItem(draft, c, yieldPerSale.Value, yieldQty, prepLoss, cookLoss);
            var unitCost = priced.Item2;
            var line = priced.Item3;
            cost += line;
            itemRows.Add((i.ComponentProductId, i.Quantity, unit, i.WasteBp, sort, unitCost, line));
            pricings.Add(new
            {
                comp = i.ComponentProductId, qty = i.Quantity, unit, waste = i.WasteBp, sort,
                unitCost, lineCost = line,
            });
            // Sort order is the 0-based position in the request, so activation restores items in
            // submitted order.
            sort++;
        }

        // ---- version row (immutable) ----
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO recipe_versions (id, tenant_id, recipe_id, product_id, version, name, effective_from,\r\n" +
            "    yield_qty, yield_unit, portion_count, prep_loss_bp, cook_loss_bp, notes,\r\n" +
            "    cost_snapshot_minor, published_by, published_at, command_id, source, created_at)\r\n" +
            "VALUES (@Id, @TenantId, @RecipeId, @ProductId, @Version, @Name, @EffectiveFrom,\r\n" +
            "    @YieldQty, @YieldUnit, @PortionCount, @PrepLossBp, @CookLossBp, @Notes,\r\n" +
            "    @Cost, @UserId, @Now, @CommandId, @Source, @Now)",
            new
            {
                Id = versionId, scope.TenantId, RecipeId = recipeId, ProductId = productId, Version = versionNo, Name = name,
                EffectiveFrom = effectiveFrom, YieldQty = yieldQty, YieldUnit = yieldUnit, PortionCount = portions,
                PrepLossBp = prepLoss, CookLossBp = cookLoss, request.Notes, Cost = cost,
                scope.UserId, Now = now, CommandId = commandId, Source = commandId is null ? "LOCAL" : "COMMAND",
            }, tx, cancellationToken: ct));

        // Each snapshot item gets its own new ULID and points to the version row inserted just
        // above.
        foreach (var row in itemRows)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO recipe_version_items (id, tenant_id, version_id, component_product_id, quantity, unit,\r\n" +
                "    waste_bp, sort_order, unit_cost_snapshot_minor, line_cost_snapshot_minor, created_at)\r\n" +
                "VALUES (@Id, @TenantId, @VersionId, @ComponentProductId, @Quantity, @Unit,\r\n" +
                "    @WasteBp, @Sort, @UnitCost, @LineCost, @Now)",
                new
                {
                    Id = Ulid.NewUlid(now), scope.TenantId, VersionId = versionId,
                    ComponentProductId = row.comp, Quantity = row.qty, Unit = row.unit, WasteBp = row.waste, Sort = row.sort, UnitCost = row.unitCost, LineCost = row.lineCost, Now = now,
                }, tx, cancellationToken: ct));
        }

        // A new head was inserted with row_version 0, so this gives 1. Both branches below raise
        // the stored row_version by exactly one, so this value matches the database.
        var newRowVersion = (header?.row_version ?? 0) + 1;
        if (scheduled)
        {
            // A future-dated publish only records a SCHEDULED row for the caller's branch. The
            // head's current version, items and active flag stay as they were until the version is
            // applied.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO recipe_schedules (id, tenant_id, branch_id, recipe_id, product_id, version_id, version,\r\n" +
                "    effective_at, command_id, status, created_at)\r\n" +
                "VALUES (@Id, @TenantId, @BranchId, @RecipeId, @ProductId, @VersionId, @Version,\r\n" +
                "    @EffectiveAt, @CommandId, 'SCHEDULED', @Now)",
                new
                {
                    Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, RecipeId = recipeId, ProductId = productId,
                    VersionId = versionId, Version = versionNo, EffectiveAt = effectiveFrom, CommandId = commandId, Now = now,
                }, tx, cancellationToken: ct));
            // The head's row_version is still raised so an expectedVersion taken before scheduling
            // goes stale.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_recipes SET row_version=row_version+1, updated_at=@Now, updated_by=@UserId WHERE id=@Id",
                new { Id = recipeId, Now = nowText, scope.UserId }, tx, cancellationToken: ct));
        }
        else
        {
            // An immediate publish makes this version the head, raises row_version and rebuilds
            // the current items.
            await ActivateVersionAsync(conn, tx, scope.TenantId, recipeId, versionId, bumpRowVersion: true, now, scope.UserId, ct);
        }

        // The event carries the new row_version and full priced snapshot, whether the version was
        // activated or only scheduled.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "Recipe", recipeId, "RecipeVersionPublished", newRowVersion, new
            {
                recipeId, productId, versionId, version = versionNo, name, effectiveAt = effectiveFrom, scheduled,
                yieldQty, yieldUnit, portionCount = portions, prepLossBp = prepLoss, cookLossBp = cookLoss, request.Notes,
                items = pricings, costSnapshot = cost, scope.UserId,
                publishedAt = now, source = commandId is null ? "LOCAL" : "COMMAND", commandId,
            }, now, ct);

        // The audit detail records version number, item count and cost, plus the effective date
        // when scheduled.
        await AuditAsync(conn, tx, scope, "recipe.publish", productId,
            $"v{versionNo}, {items.Count} malzeme, maliyet {cost}" + (scheduled ? $", yürürlük {effectiveFrom:O}" : ""),
            nowText, ct);

        return InventoryCoreResult<RecipeVersionPublished>.Ok(new RecipeVersionPublished(
            recipeId, productId, versionId, versionNo, newRowVersion, cost, scheduled, effectiveFrom, items.Count));
    }

    /// <summary>
    /// Deactivate a recipe: the product stops consuming stock and can no longer
    /// be sold, until a new version is published.
    /// </summary>
    public static async Task<InventoryCoreResult<RecipeDeactivated>> DeactivateAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string productId,
        long? expectedVersion,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // LoadHeaderAsync prefers an active head, so an inactive one is only seen when no active
        // head exists for the product.
        var header = await LoadHeaderAsync(conn, tx, scope.TenantId, productId, ct);
        if (header is null)
            return InventoryCoreFailure.NotFound("Reçete bulunamadı.", ErrRecipeNotFound);
        var vfail = InventoryCoreHttp.CheckVersion(expectedVersion, header.row_version, RecipeLabel);
        if (vfail is not null) return vfail;

        // Deactivating an already inactive recipe is a no-op: no write, event or audit. It returns
        // the unchanged row_version with the flag set to true.
        if (header.is_active == 0)
            return InventoryCoreResult<RecipeDeactivated>.Ok(new RecipeDeactivated(header.id, productId, header.row_version, true));

        var nowText = now.ToString("O");
        // Only the active flag and row_version change. Versions, items and current_version_id
        // stay, so a later publish can reactivate the recipe.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_recipes SET is_active=0, row_version=row_version+1, updated_at=@Now, updated_by=@UserId WHERE id=@Id",
            new { Id = header.id, Now = nowText, scope.UserId }, tx, cancellationToken: ct));
        // Pending schedules are cancelled with a reason, so a scheduled version cannot quietly
        // reactivate a recipe that was turned off.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE recipe_schedules SET status='CANCELLED', last_error='RECIPE_DEACTIVATED' WHERE recipe_id=@Id AND status='SCHEDULED'",
            new { Id = header.id }, tx, cancellationToken: ct));

        // Matches the row_version written by the update above, as the head was read in this same
        // transaction.
        var newRowVersion = header.row_version + 1;
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "Recipe", header.id, "RecipeDeactivated", newRowVersion, new { recipeId = header.id, productId, deactivatedAt = now, scope.UserId }, now, ct);
        // The audit entity id is the product id, not the recipe id, the same as in publish.
        await AuditAsync(conn, tx, scope, "recipe.deactivate", productId, "deaktive edildi", nowText, ct);
        return InventoryCoreResult<RecipeDeactivated>.Ok(new RecipeDeactivated(header.id, productId, newRowVersion, false));
    }

    /// <summary>
    /// Make a published version the recipe head. Mirrors the snapshot and
    /// rewrites current items from it. Used by publish and by the scheduler.
    /// </summary>
    internal static async Task ActivateVersionAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string recipeId, string versionId,
        bool bumpRowVersion, DateTimeOffset now, string? userId, CancellationToken ct)
    {
        // Built once so the head and every rebuilt item row share one timestamp.
        var nowText = now.ToString("O");
        // Publish always raises row_version; passing false lets a caller apply a version without
        // changing the head's concurrency token.
        var bump = bumpRowVersion ? "row_version=row_version+1," : string.Empty;
        // Each head field is copied from the version row by a subquery keyed on the version id.
        // The tenant filter in WHERE keeps the update inside the caller's tenant.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_recipes\r\n" +
            "   SET name=(SELECT v.name FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       version=(SELECT v.version FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       yield_qty=(SELECT v.yield_qty FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       yield_unit=(SELECT v.yield_unit FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       portion_count=(SELECT v.portion_count FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       prep_loss_bp=(SELECT v.prep_loss_bp FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       cook_loss_bp=(SELECT v.cook_loss_bp FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       notes=(SELECT v.notes FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       effective_from=(SELECT v.effective_from FROM recipe_versions v WHERE v.id=@VersionId),\r\n" +
            "       current_version_id=@VersionId,\r\n" +
            "       is_active=1, " + bump + " updated_at=@Now, updated_by=@UserId\r\n" +
            " WHERE id=@RecipeId AND tenant_id=@TenantId",
            new { VersionId = versionId, RecipeId = recipeId, TenantId = tenantId, Now = nowText, UserId = userId }, tx, cancellationToken: ct));

        // Current items are soft-deleted rather than removed, and the active set is then rebuilt
        // from the snapshot. Cost snapshots stay only on the version rows.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_recipe_items SET deleted_at=@Now WHERE recipe_id=@RecipeId AND deleted_at IS NULL",
            new { RecipeId = recipeId, Now = nowText }, tx, cancellationToken: ct));

        // Rows are read in sort_order, with id as a tiebreaker, so the rebuilt items keep the
        // published order.
        var versionItems = (await conn.QueryAsync<VersionItemRow>(new CommandDefinition(
                "SELECT component_product_id, quantity, unit, waste_bp, sort_order\r\n" +
                "  FROM recipe_version_items WHERE version_id=@VersionId ORDER BY sort_order, id",
                new { VersionId = versionId }, tx, cancellationToken: ct))).ToList();
        foreach (var row in versionItems)
        {
            // Each rebuilt item gets a fresh id, so current item ids change on every activation.
            // This changes the edges WouldCreateCycleAsync sees.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_recipe_items (id, tenant_id, recipe_id, component_product_id, quantity, unit,\r\n" +
                "    waste_bp, sort_order, created_at, updated_at)\r\n" +
                "VALUES (@Id, @TenantId, @RecipeId, @ComponentProductId, @Quantity, @Unit, @WasteBp, @Sort, @Now, @Now)",
                new
                {
                    Id = Ulid.NewUlid(now), TenantId = tenantId, RecipeId = recipeId,
                    ComponentProductId = row.component_product_id, Quantity = row.quantity, Unit = row.unit, WasteBp = row.waste_bp, Sort = row.sort_order, Now = nowText,
                }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Returns one non-deleted head for the tenant and product, or null if none exists. Ordering
    /// picks an active row first, then the highest version, then the highest id.
    /// </summary>
    internal static Task<HeaderRow?> LoadHeaderAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string productId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(
            "SELECT id, product_id, name, version, is_active, yield_qty, yield_unit,\r\n" +
            "       portion_count, prep_loss_bp, cook_loss_bp, notes, row_version\r\n" +
            "  FROM restaurant_recipes\r\n" +
            " WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL\r\n" +
            " ORDER BY is_active DESC, version DESC, id DESC\r\n" +
            " LIMIT 1",
            new { TenantId = tenantId, ProductId = productId }, tx, cancellationToken: ct));

    /// <summary>
    /// Would adding <paramref name="componentIds"/> to the recipe of <paramref name="productId"/>
    /// introduce a cycle anywhere in the tenant's component graph?
    /// </summary>
    internal static async Task<bool> WouldCreateCycleAsync(IDbConnection conn, IDbTransaction? tx, string tenantId,
        string productId, IReadOnlyCollection<string> componentIds, CancellationToken ct)
    {
        // The edge set we trace over: every active recipe's component edges
        // plus the edges a modifier option can add at the till. They live in
        // the same `effective` namespace, so a cycle caused by the modifier
        // graph can only be prevented here.
        //
        // Scoped to the tenant.
        var edges = (await conn.QueryAsync<EdgeRow>(new CommandDefinition(
            // (1) recipe components
            "SELECT r.product_id, i.component_product_id\r\n" +
            "  FROM restaurant_recipes r\r\n" +
            "  JOIN restaurant_recipe_items i ON i.recipe_id = r.id AND i.deleted_at IS NULL\r\n" +
            " WHERE r.tenant_id=@TenantId AND r.is_active=1 AND r.deleted_at IS NULL\r\n" +
            // (2) item-level modifier components (PRODUCT scope)
            // The table has no tenant_id of its own; the owning link row
            // carries it.
            "UNION\r\n" +
            "SELECT pmg.product_id, e.component_product_id\r\n" +
            "  FROM restaurant_product_modifier_groups pmg\r\n" +
            "  JOIN restaurant_modifier_options o ON o.group_id = pmg.group_id AND o.deleted_at IS NULL\r\n" +
            "  JOIN restaurant_modifier_recipe_effects e ON e.option_id = o.id AND e.deleted_at IS NULL\r\n" +
            " WHERE pmg.tenant_id=@TenantId AND e.tenant_id=@TenantId AND e.quantity > 0\r\n" +
            // (3) category-level modifier components (every product in the category can be asked)
            "UNION\r\n" +
            "SELECT p.id, e.component_product_id\r\n" +
            "  FROM products p\r\n" +
            "  JOIN restaurant_category_modifier_groups cmg\r\n" +
            "    ON cmg.category_id = p.category_id AND cmg.tenant_id = p.tenant_id\r\n" +
            "  JOIN restaurant_modifier_options o ON o.group_id = cmg.group_id AND o.deleted_at IS NULL\r\n" +
            "  JOIN restaurant_modifier_recipe_effects e ON e.option_id = o.id AND e.deleted_at IS NULL\r\n" +
            " WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND e.tenant_id=@TenantId AND e.quantity > 0",
            new { TenantId = tenantId }, tx, cancellationToken: ct))).ToList();

        // UNION already removes duplicate edge pairs. Grouping by parent product and applying
        // Distinct gives each product a unique, ordinal-compared list of child components.
        var adjacency = edges
            .GroupBy(e => e.product_id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(e => e.component_product_id).Distinct(StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
        // The proposed component ids are passed with the existing tenant-wide adjacency. The
        // decision itself is made by RecipeGraph.WouldCreateCycle.
        return RecipeGraph.WouldCreateCycle(productId, componentIds.ToList(), adjacency);
    }

    /// <summary>
    /// Writes one audit row under entity type 'recipe' with a freshly generated id. The caller's
    /// ISO timestamp text is stored as created_at.
    /// </summary>
    internal static Task AuditAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string action, string entityId, string detail, string nowText, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO audit_logs (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)\r\n" +
            "VALUES (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'recipe', @EntityId, @Detail, @Now)",
            new
            {
                Id = Ulid.NewUlid(), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                Action = action, EntityId = entityId, Detail = detail, Now = nowText,
            }, tx, cancellationToken: ct));

    /// <summary>
    /// Property names match the selected snake_case column names so Dapper can map rows by name.
    /// Numeric columns such as is_active are read as long, with 0 meaning inactive.
    /// </summary>
    internal sealed record HeaderRow(
        string id, string product_id, string name, long version, long is_active, long yield_qty,
        string yield_unit, long portion_count, long prep_loss_bp, long cook_loss_bp, string? notes, long row_version);

    /// <summary>
    /// One edge from a parent product to a component product it can consume, taken from recipes or
    /// modifier effects.
    /// </summary>
    private sealed record EdgeRow(string product_id, string component_product_id);

    /// <summary>
    /// The subset of a version item that ActivateVersionAsync copies into the current item rows.
    /// </summary>
    private sealed record VersionItemRow(string component_product_id, long quantity, string unit, long waste_bp, long sort_order);
}
