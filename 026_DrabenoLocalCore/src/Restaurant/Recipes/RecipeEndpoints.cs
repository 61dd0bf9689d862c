/*
 * Exposes the restaurant recipe API as minimal-API routes, each guarded by an authorization
 * policy. These routes cover recipes, their published versions, waste and production records,
 * per-product unit conversions and per-branch recipe settings. Every handler builds an
 * AuthenticatedScope from the caller's claims and runs its work inside Guarded, which first
 * applies the restaurant gate and then turns recipe-domain exceptions into JSON 403 or 400
 * responses. Recipe editing, cost listing, waste and production go through RecipeService, while
 * version history, unit conversions and settings are read and written here with Dapper. Unit
 * conversion writes and their master-data events share one transaction, so the row change and its
 * event commit or roll back together.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>Reçeteler ve birim dönüşüm matrisi API'i (restoran ileri modülü).</summary>
public static class RecipeEndpoints
{
    /// <summary>
    /// Returns the same builder it was given so registration calls can chain. Read routes ask for
    /// "recipe.view" and write routes for "recipe.manage"; cost, waste and production have their
    /// own policies.
    /// </summary>
    public static IEndpointRouteBuilder MapRecipeEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/recipes", ListRecipesAsync).RequireAuthorization("recipe.view");
        app.MapGet("/restaurant/recipes/missing", MissingRecipesAsync).RequireAuthorization("recipe.view");
        app.MapGet("/restaurant/products/{productId}/recipe", GetRecipeAsync).RequireAuthorization("recipe.view");
        app.MapPost("/restaurant/products/{productId}/recipe", SaveRecipeAsync).RequireAuthorization("recipe.manage");
        app.MapPost("/restaurant/products/{productId}/recipe/clone", CloneRecipeAsync).RequireAuthorization("recipe.manage");
        app.MapPost("/restaurant/products/{productId}/recipe/deactivate", DeactivateRecipeAsync).RequireAuthorization("recipe.manage");
        app.MapGet("/restaurant/cost/report", CostReportAsync).RequireAuthorization("cost.view");
        // Waste is the only route here that is also gated by RequireModule, in addition to its
        // authorization policy.
        app.MapPost("/restaurant/stock/waste", WasteAsync)
            .RequireAuthorization("stock.waste.create").RequireModule("stok_sayim");
        app.MapPost("/restaurant/production", ProduceAsync).RequireAuthorization("production.create");
        app.MapGet("/restaurant/products/{productId}/recipe/versions", ListRecipeVersionsAsync).RequireAuthorization("recipe.view");
        app.MapGet("/restaurant/recipe-versions/{versionId}", GetRecipeVersionAsync).RequireAuthorization("recipe.view");
        app.MapGet("/restaurant/unit-conversions", ListUnitConversionsAsync).RequireAuthorization("recipe.view");
        app.MapPost("/restaurant/unit-conversions", UpsertUnitConversionAsync).RequireAuthorization("recipe.manage");
        app.MapDelete("/restaurant/unit-conversions/{id}", DeleteUnitConversionAsync).RequireAuthorization("recipe.manage");
        app.MapGet("/restaurant/recipe-settings", GetSettingsAsync).RequireAuthorization("recipe.view");
        app.MapPut("/restaurant/recipe-settings", UpdateSettingsAsync).RequireAuthorization("recipe.manage");

        // İlave malzeme kütüphanesi.
        IngredientEndpoints.MapIngredientEndpoints(app);
        // Ingredient routes are registered on the same builder before it is returned, so callers
        // get both route sets from one call.
        return app;
    }

    /// <summary>Her reçete isteğinde restoran sektör kapısını uygular; 403 döner.</summary>
    internal static async Task<IResult> Guarded(IDbConnectionFactory factory, string tenantId, CancellationToken ct,
        Func<Task<IResult>> body)
    {
        // The gate runs on its own connection, which stays open until the body finishes; handlers
        // that query the database open a second connection from the factory.
        using var conn = factory.Create();
        conn.Open();
        var gate = await RestaurantGuard.CheckAsync(conn, tenantId, ct);
        // A non-null gate result is returned unchanged and the body is never invoked.
        if (gate is not null) return gate;
        // Only the three exception types below are translated, each into a JSON body with error
        // and code: sector errors become 403, and validation and conversion errors become 400. Any
        // other exception propagates to the hosting pipeline.
        try { return await body(); }
        catch (RestaurantSectorException se) { return Results.Json(new { error = se.Message, code = se.Code }, statusCode: 403); }
        catch (RecipeValidationException ve) { return Results.Json(new { error = ve.Message, code = ve.Code }, statusCode: 400); }
        catch (RecipeConversionException ce) { return Results.Json(new { error = ce.Message, code = ce.Code }, statusCode: 400); }
    }

    /// <summary>
    /// An optional filter query value is forwarded to RecipeService.ListAsync.
    /// </summary>
    private static async Task<IResult> ListRecipesAsync(
        string? filter,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        RecipeService svc,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            // A null, empty or whitespace filter is replaced by "all" before the service is
            // called.
            var list = await svc.ListAsync(scope, string.IsNullOrWhiteSpace(filter) ? "all" : filter!, ct);
            return Results.Ok(list);
        });
    }

    private static async Task<IResult> MissingRecipesAsync(ClaimsPrincipal user, IDbConnectionFactory factory, RecipeService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            var list = await svc.MissingAsync(scope, ct);
            return Results.Ok(list);
        });
    }

    private static async Task<IResult> GetRecipeAsync(string productId, ClaimsPrincipal user, IDbConnectionFactory factory, RecipeService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            var recipe = await svc.GetRecipeAsync(scope, productId, ct);
            // A null recipe from the service becomes 404 rather than an empty 200.
            return recipe is null ? Results.NotFound() : Results.Ok(recipe);
        });
    }

    private static async Task<IResult> SaveRecipeAsync(
        string productId, SaveRecipeRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, RecipeService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            // The recipe is saved first and then re-read, so the response shows what was stored
            // rather than echoing the request. A RecipeValidationException from the save skips the
            // re-read and surfaces as 400 through Guarded.
            await svc.SaveRecipeAsync(scope, productId, request, ct);
            var view = await svc.GetRecipeAsync(scope, productId, ct);
            return Results.Ok(view);
        });
    }

    private static async Task<IResult> CloneRecipeAsync(
        string productId, RecipeCloneRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, RecipeService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            // The route's productId is the target and the body's SourceProductId is the source;
            // the response is the target's recipe as read after cloning.
            await svc.CloneRecipeAsync(scope, productId, request.SourceProductId, ct);
            var view = await svc.GetRecipeAsync(scope, productId, ct);
            return Results.Ok(view);
        });
    }

    private static async Task<IResult> DeactivateRecipeAsync(string productId, ClaimsPrincipal user, IDbConnectionFactory factory, RecipeService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            await svc.DeactivateRecipeAsync(scope, productId, ct);
            // Returns a fixed { ok = true } body instead of the recipe view.
            return Results.Ok(new { ok = true });
        });
    }

    private static async Task<IResult> CostReportAsync(ClaimsPrincipal user, IDbConnectionFactory factory, RecipeService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            // The cost report reuses the recipe list with the "has" filter, so it has the same
            // shape as the list endpoint.
            var list = await svc.ListAsync(scope, "has", ct);
            return Results.Ok(list);
        });
    }

    private static async Task<IResult> WasteAsync(WasteRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, RecipeService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The client request id must be a valid ULID. The check runs before Guarded, so a
        // malformed id gets 400 without the gate or the database being touched.
        if (!Ulid.IsValid(request.ClientRequestId))
            return Results.BadRequest(new { error = "Geçersiz istek kimliği.", code = "INVALID_CLIENT_REQUEST_ID" });
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            await svc.RecordWasteAsync(scope, request, ct);
            return Results.Ok(new { ok = true });
        });
    }

    private static async Task<IResult> ProduceAsync(ProductionRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, RecipeService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Production uses the same ULID pre-check as waste before anything reaches the service.
        if (!Ulid.IsValid(request.ClientRequestId))
            return Results.BadRequest(new { error = "Geçersiz istek kimliği.", code = "INVALID_CLIENT_REQUEST_ID" });
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            var result = await svc.ProduceAsync(scope, request, ct);
            return Results.Ok(result);
        });
    }

    private static async Task<IResult> ListRecipeVersionsAsync(
        string productId, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // Versions are read straight from the tables, newest first. itemCount comes from a
            // correlated count of version items, and isCurrent is 1 only for the version that the
            // parent recipe's current_version_id points to. A product with no versions yields an
            // empty items array, not 404.
            var rows = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT v.id AS "versionId", v.version AS "version", v.name AS "name",
                       v.effective_from AS "effectiveFrom", v.published_at AS "publishedAt",
                       v.published_by AS "publishedBy", v.cost_snapshot_minor AS "costSnapshotMinor",
                       v.source AS "source", v.command_id AS "commandId",
                       (SELECT COUNT(*) FROM recipe_version_items i WHERE i.version_id = v.id) AS "itemCount",
                       CASE WHEN r.current_version_id = v.id THEN 1 ELSE 0 END AS "isCurrent"
                  FROM recipe_versions v
                  JOIN restaurant_recipes r ON r.id = v.recipe_id
                 WHERE v.tenant_id=@TenantId AND v.product_id=@ProductId
                 ORDER BY v.version DESC
                """, new { TenantId = scope.TenantId, ProductId = productId }, cancellationToken: ct));
            // Rows are dynamic Dapper results, so the JSON property names are exactly the quoted
            // column aliases in the query.
            return Results.Ok(new { items = rows });
        });
    }

    private static async Task<IResult> GetRecipeVersionAsync(
        string versionId, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // The header is filtered by tenant as well as id, so a version id that belongs to
            // another tenant gives 404, just like an unknown id.
            var header = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
                """
                SELECT id AS "versionId", recipe_id AS "recipeId", product_id AS "productId", version AS "version",
                       name AS "name", effective_from AS "effectiveFrom", yield_qty AS "yieldQty",
                       yield_unit AS "yieldUnit", portion_count AS "portionCount", prep_loss_bp AS "prepLossBp",
                       cook_loss_bp AS "cookLossBp", notes AS "notes", cost_snapshot_minor AS "costSnapshotMinor",
                       published_by AS "publishedBy", published_at AS "publishedAt", source AS "source",
                       command_id AS "commandId"
                  FROM recipe_versions WHERE id=@Id AND tenant_id=@TenantId
                """, new { Id = versionId, TenantId = scope.TenantId }, cancellationToken: ct));
            if (header is null) return Results.NotFound();
            // The LEFT JOIN keeps item lines whose component product row is missing; such lines
            // come back with a null componentName. Lines are ordered by sort_order.
            var items = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT i.component_product_id AS "componentProductId", p.name AS "componentName",
                       i.quantity AS "quantity", i.unit AS "unit", i.waste_bp AS "wasteBp",
                       i.sort_order AS "sortOrder", i.unit_cost_snapshot_minor AS "unitCostSnapshotMinor",
                       i.line_cost_snapshot_minor AS "lineCostSnapshotMinor"
                  FROM recipe_version_items i
                  LEFT JOIN products p ON p.id = i.component_product_id
                 WHERE i.version_id=@Id AND i.tenant_id=@TenantId
                 ORDER BY i.sort_order
                """, new { Id = versionId, TenantId = scope.TenantId }, cancellationToken: ct));
            return Results.Ok(new { header, items });
        });
    }

    private static async Task<IResult> ListUnitConversionsAsync(string? productId, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // Soft-deleted conversions are excluded. When ProductId is null the OR short-circuits
            // and every conversion of the tenant is returned, sorted by product name and then
            // source unit.
            var rows = await conn.QueryAsync(new CommandDefinition(
                """
                SELECT c.id AS "id", c.product_id AS "productId", p.name AS "productName",
                       c.from_unit AS "fromUnit", c.from_qty AS "fromQty",
                       c.to_unit AS "toUnit", c.to_qty AS "toQty", c.updated_at AS "updatedAt"
                  FROM product_unit_conversions c
                  LEFT JOIN products p ON p.id = c.product_id
                 WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL
                   AND (@ProductId IS NULL OR c.product_id=@ProductId)
                 ORDER BY p.name, c.from_unit
                """, new { TenantId = scope.TenantId, ProductId = string.IsNullOrWhiteSpace(productId) ? null : productId }, cancellationToken: ct));
            return Results.Ok(new { items = rows });
        });
    }

    private static async Task<IResult> UpsertUnitConversionAsync(
        UnitConversionRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // All input checks run before Guarded, so malformed input gets 400 even for a tenant that
        // the gate would reject with 403.
        if (!Ulid.IsValid(request.ProductId))
            return Results.BadRequest(new { error = "Ürün kimliği geçersiz.", code = "INVALID_PRODUCT_ID" });
        // Units are compared only after normalization, and the normalized forms are what get
        // stored and returned.
        var from = UnitConversion.Normalize(request.FromUnit);
        var to = UnitConversion.Normalize(request.ToUnit);
        if (from.Length == 0 || to.Length == 0)
            return Results.BadRequest(new { error = "Birimler zorunludur.", code = "INVALID_UNIT" });
        // A conversion from a unit to itself is rejected, including when two different spellings
        // normalize to the same unit.
        if (from == to)
            return Results.BadRequest(new { error = "Kaynak ve hedef birim aynı olamaz.", code = "INVALID_UNIT" });
        // Both sides must be positive; for example FromQty 1 and ToQty 1000 for a kilogram-to-gram
        // style pair passes, while 0 on either side is rejected.
        if (request.FromQty <= 0 || request.ToQty <= 0)
            return Results.BadRequest(new { error = "Miktarlar sıfırdan büyük olmalıdır.", code = "INVALID_QUANTITY" });

        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // Timestamps are stored as round-trip ("O") ISO 8601 strings in UTC.
            var now = clock.GetUtcNow().ToString("O");
            // The product must exist in the caller's tenant and must not be soft-deleted;
            // otherwise the request gets 400 PRODUCT_NOT_FOUND, not 404.
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { Id = request.ProductId, scope.TenantId }, cancellationToken: ct));
            if (exists == 0)
                return Results.BadRequest(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" });

            // An existing live conversion is identified by tenant, product and normalized unit
            // pair. This lookup runs before the transaction begins.
            var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT id FROM product_unit_conversions
                 WHERE tenant_id=@TenantId AND product_id=@ProductId AND from_unit=@FromUnit AND to_unit=@ToUnit
                   AND deleted_at IS NULL
                """, new { scope.TenantId, request.ProductId, FromUnit = from, ToUnit = to }, cancellationToken: ct));

            // An existing row keeps its id, so repeated posts for the same unit pair update one
            // row instead of creating new ones.
            var id = existing ?? Ulid.NewUlid();
            using var tx = conn.BeginTransaction();
            try
            {
                if (existing is null)
                {
                    // A new row starts at row_version 1, with created_at and updated_at set to the
                    // same instant.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO product_unit_conversions (id, tenant_id, product_id, from_unit, from_qty, to_unit, to_qty, created_at, updated_at, row_version)
                        VALUES (@Id, @TenantId, @ProductId, @FromUnit, @FromQty, @ToUnit, @ToQty, @Now, @Now, 1)
                        """, new { Id = id, scope.TenantId, request.ProductId, FromUnit = from, request.FromQty, ToUnit = to, request.ToQty, Now = now }, tx, cancellationToken: ct));
                }
                else
                {
                    // Only the quantities change on update, because the units are the lookup key.
                    // Each update bumps row_version, which the emitted event carries.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE product_unit_conversions SET from_qty=@FromQty, to_qty=@ToQty, updated_at=@Now, row_version=row_version+1 WHERE id=@Id
                        """, new { Id = id, request.FromQty, request.ToQty, Now = now }, tx, cancellationToken: ct));
                }
                // The event is built inside the same transaction after the write, so its payload
                // and row version reflect the row just written. Its timestamp is a fresh clock
                // reading, not the string stored in updated_at.
                await EmitUnitConversionAsync(conn, tx, dialect, scope, id, clock.GetUtcNow(), includeDeleted: false, ct);
                tx.Commit();
            }
            catch { TransactionRetry.SafeRollback(tx); throw; }
            // The response echoes the normalized unit names, not the raw request values.
            return Results.Ok(new { id, productId = request.ProductId, fromUnit = from, fromQty = request.FromQty, toUnit = to, toQty = request.ToQty });
        });
    }

    private static async Task<IResult> DeleteUnitConversionAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            var now = clock.GetUtcNow();
            using var tx = conn.BeginTransaction();
            int affected;
            try
            {
                // This is a soft delete. Because the filter requires deleted_at IS NULL, deleting
                // an already deleted, unknown or other-tenant id affects no rows.
                affected = await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE product_unit_conversions SET deleted_at=@Now, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { Id = id, scope.TenantId, Now = now.ToString("O") }, tx, cancellationToken: ct));
                // An event is emitted only when a row actually changed; includeDeleted lets the
                // payload builder still find the row it has just marked deleted.
                if (affected > 0)
                    await EmitUnitConversionAsync(conn, tx, dialect, scope, id, now, includeDeleted: true, ct);
                tx.Commit();
            }
            catch { TransactionRetry.SafeRollback(tx); throw; }
            // Zero affected rows become 404 and a successful delete becomes 204 with no body.
            return affected == 0 ? Results.NotFound() : Results.NoContent();
        });
    }

    /// <summary>
    /// Loads the conversion's sync payload and row version on the caller's connection and
    /// transaction, then emits a "UnitConversion" master-data event. The scope's tenant, branch and
    /// terminal are recorded with it.
    /// </summary>
    private static async Task EmitUnitConversionAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string conversionId, DateTimeOffset now, bool includeDeleted, CancellationToken ct)
    {
        var built = await MasterDataPayloads.UnitConversionAsync(conn, tx, dialect, scope.TenantId, conversionId, ct, includeDeleted);
        // The pattern fails when the builder returns null, so no event is written when the payload
        // cannot be built.
        if (built is not var (payload, rowVersion)) return;
        // Deletes and upserts both use the event name "UnitConversionUpserted"; they differ only
        // in the payload that was built.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, "UnitConversion", conversionId,
            "UnitConversionUpserted", rowVersion, payload, now, ct);
    }

    private static async Task<IResult> GetSettingsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // Settings are keyed by branch alone, so each branch has at most one row.
            var row = await conn.QuerySingleOrDefaultAsync<SettingsRow>(new CommandDefinition(
                """
                SELECT recipe_enabled, recipe_default_warehouse_id, target_food_cost_bp, recipe_allow_negative_stock,
                       recipe_deduction_timing, recipe_cancel_prepared_policy, recipe_advanced_cost_enabled,
                       recipe_cancel_prepared_mode, recipe_cancel_waste_after_minutes
                FROM branch_restaurant_settings WHERE branch_id=@BranchId
                """, new { scope.BranchId }, cancellationToken: ct));
            // When the branch has no row, defaults are returned: recipes enabled, no default
            // warehouse, a target of 3000 bp (30%), negative stock allowed, deduction at
            // check_close, cancel policy "ask", advanced cost off, cancel mode "restock" and a
            // 5-minute waste delay. Stored integer flags map to true when non-zero.
            var dto = row is null
                ? new RecipeSettingsDto(true, null, 3000, true, "check_close", "ask", false, "restock", 5)
                : new RecipeSettingsDto(row.recipe_enabled != 0, row.recipe_default_warehouse_id, (int)row.target_food_cost_bp,
                    row.recipe_allow_negative_stock != 0, row.recipe_deduction_timing, row.recipe_cancel_prepared_policy,
                    row.recipe_advanced_cost_enabled != 0, row.recipe_cancel_prepared_mode, (int)row.recipe_cancel_waste_after_minutes);
            return Results.Ok(dto);
        });
    }

    /// <summary>
    /// Property names match the snake_case columns so Dapper can map them without aliases; integer
    /// columns are read as long and narrowed to int or bool above.
    /// </summary>
    private sealed record SettingsRow(long recipe_enabled, string? recipe_default_warehouse_id, long target_food_cost_bp,
        long recipe_allow_negative_stock, string recipe_deduction_timing, string recipe_cancel_prepared_policy,
        long recipe_advanced_cost_enabled, string recipe_cancel_prepared_mode, long recipe_cancel_waste_after_minutes);

    private static async Task<IResult> UpdateSettingsAsync(
        RecipeSettingsDto request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The target food cost is in basis points, so 0 to 10000 covers 0% to 100%; for example
        // 2850 means 28.5%.
        if (request.TargetFoodCostBp is < 0 or > 10000)
            return Results.BadRequest(new { error = "Hedef food cost %0-100 aralığında olmalıdır.", code = "TARGET_FOODCOST_INVALID" });
        // Only the listed literal values pass; any other string, including a differently cased
        // one, gets 400.
        if (request.DeductionTiming is not ("check_close" or "kitchen_send"))
            return Results.BadRequest(new { error = "Geçersiz stok düşüm zamanı.", code = "DEDUCTION_TIMING_INVALID" });
        if (request.CancelPreparedPolicy is not ("ask" or "restock" or "waste"))
            return Results.BadRequest(new { error = "Geçersiz iptal politikası.", code = "CANCEL_POLICY_INVALID" });
        // A blank cancel mode defaults to "restock" before it is validated.
        var cancelMode = string.IsNullOrWhiteSpace(request.CancelPreparedMode) ? "restock" : request.CancelPreparedMode!;
        if (cancelMode is not ("restock" or "auto_time" or "ask"))
            return Results.BadRequest(new { error = "Geçersiz iptal stok modu.", code = "CANCEL_MODE_INVALID" });
        // A missing waste delay defaults to 5 minutes; the upper bound of 1440 is one day.
        var wasteAfter = request.CancelWasteAfterMinutes ?? 5;
        if (wasteAfter < 0 || wasteAfter > 1440)
            return Results.BadRequest(new { error = "Otomatik zayi süresi 0-1440 dakika aralığında olmalıdır.", code = "CANCEL_WASTE_MINUTES_INVALID" });

        return await Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            var now = clock.GetUtcNow().ToString("O");
            // This is an upsert on branch_id, so the first save inserts the branch's row and later
            // saves overwrite every setting column.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO branch_restaurant_settings (branch_id, recipe_enabled, recipe_default_warehouse_id, target_food_cost_bp,
                    recipe_allow_negative_stock, recipe_deduction_timing, recipe_cancel_prepared_policy, recipe_advanced_cost_enabled,
                    recipe_cancel_prepared_mode, recipe_cancel_waste_after_minutes, updated_at)
                VALUES (@BranchId, @Enabled, @Wh, @Target, @AllowNeg, @Timing, @Cancel, @Advanced, @CancelMode, @WasteAfter, @Now)
                ON CONFLICT(branch_id) DO UPDATE SET
                    recipe_enabled=@Enabled, recipe_default_warehouse_id=@Wh, target_food_cost_bp=@Target,
                    recipe_allow_negative_stock=@AllowNeg, recipe_deduction_timing=@Timing,
                    recipe_cancel_prepared_policy=@Cancel, recipe_advanced_cost_enabled=@Advanced,
                    recipe_cancel_prepared_mode=@CancelMode, recipe_cancel_waste_after_minutes=@WasteAfter, updated_at=@Now
                """,
                new
                {
                    scope.BranchId,
                    Enabled = request.RecipeEnabled != false ? 1 : 0,
                    Wh = string.IsNullOrWhiteSpace(request.DefaultWarehouseId) ? null : request.DefaultWarehouseId,
                    Target = request.TargetFoodCostBp,
                    AllowNeg = request.AllowNegativeStock != false ? 1 : 0,
                    Timing = request.DeductionTiming,
                    Cancel = request.CancelPreparedPolicy,
                    Advanced = request.AdvancedCostEnabled != false ? 1 : 0,
                    CancelMode = cancelMode,
                    WasteAfter = wasteAfter,
                    Now = now
                }, cancellationToken: ct));
            // The response is the request with the resolved cancel mode and waste minutes filled
            // in. Every other field is echoed as sent, so a blank warehouse id comes back blank
            // even though null is stored.
            return Results.Ok(request with { CancelPreparedMode = cancelMode, CancelWasteAfterMinutes = wasteAfter });
        });
    }
}
