/*
 * Registers minimal-API endpoints for keeping modifier groups and their options, attaching groups
 * to products and categories, setting a per-product group mode, reading assignment summaries,
 * editing per-option recipe effects, and one order-line read. Every handler takes the tenant from
 * AuthenticatedScope.From(user) and filters its SQL by that tenant. Write handlers open a
 * serializable transaction and check existence first. When a check fails they return through
 * Rollback, and any exception rolls back and is rethrown. Group, option and effect writes call the
 * ModifierCommandCore emit helpers inside the same transaction before commit, while attachment and
 * mode writes do not.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

// Modifier endpoints under /restaurant/menu (menu manage): group CRUD, product and category
// attachments, per-product mode, grouped assignment reads and recipe-effect CRUD. The order-line
// read lives at /restaurant/products behind the order-read policy. Group, option and effect
// writes emit outbox MenuChanged events so they replicate.
public static class RestaurantMenuEndpoints
{
    /// <summary>
    /// Policy name used only by the order-line read at the end of the mapping. Because it is
    /// public, other code can register a policy under this same name.
    /// </summary>
    public const string OrderReadPolicy = "restaurant-modifiers-order-read";

    /// <summary>
    /// Ordinal and case-sensitive, so "Single" fails ValidateGroup. NormalizeSelection compares
    /// against the same literal "single".
    /// </summary>
    private static readonly HashSet<string> SelectionTypes = new(new[] { "single", "multiple" }, StringComparer.Ordinal);
    /// <summary>
    /// Case-sensitive, but the modifier-mode handler trims and lower-cases the input first, so "
    /// Custom " is accepted as "custom".
    /// </summary>
    private static readonly HashSet<string> ProductModes = new(new[] { "inherit", "custom", "none" }, StringComparer.Ordinal);

    /// <summary>
    /// Extension method that maps all routes and returns the same builder for chaining. Apart from
    /// the order-line read, every route requires the menu-manage policy.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantMenuEndpoints(this IEndpointRouteBuilder app)
    {
        // --- modifier groups (admin) ---
        app.MapGet("/restaurant/menu/modifier-groups", async (ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct) =>
        {
            // The tenant comes from the caller's claims, never from the request, and both queries
            // below filter on it.
            var scope = AuthenticatedScope.From(user);
            using var conn = factory.Create();
            conn.Open();

            // Inactive groups are included and only soft-deleted ones are excluded. The quoted
            // aliases give the dynamic rows camelCase member names, which the projection below
            // reads and the JSON output keeps.
            var groups = (await conn.QueryAsync(new CommandDefinition(
                    "SELECT id, name, selection_type AS \"selectionType\", min_selection AS \"minSelection\",\n" +
                    "       max_selection AS \"maxSelection\", tier AS \"tier\", is_global AS \"isGlobal\",\n" +
                    "       sort_order AS \"sortOrder\", is_active AS \"isActive\", row_version AS \"rowVersion\"\n" +
                    "  FROM restaurant_modifier_groups\n" +
                    " WHERE tenant_id=@TenantId AND deleted_at IS NULL\n" +
                    " ORDER BY tier, sort_order, name",
                    new { scope.TenantId }, cancellationToken: ct)))
                .ToList();

            // Options carry no tenant filter of their own here. The join restricts them to this
            // tenant's groups and also drops options whose group is soft-deleted.
            var options = (await conn.QueryAsync(new CommandDefinition(
                    "SELECT o.id, o.group_id AS \"groupId\", o.name, o.price_delta AS \"priceDelta\",\n" +
                    "       o.is_default AS \"isDefault\", o.sort_order AS \"sortOrder\", o.is_active AS \"isActive\"\n" +
                    "  FROM restaurant_modifier_options o\n" +
                    "  JOIN restaurant_modifier_groups g ON g.id = o.group_id\n" +
                    " WHERE g.tenant_id=@TenantId AND o.deleted_at IS NULL AND g.deleted_at IS NULL\n" +
                    " ORDER BY o.sort_order, o.name",
                    new { scope.TenantId }, cancellationToken: ct)))
                .ToList();

            // The dynamic groupId must be cast to string to serve as a dictionary key. GroupBy
            // keeps source order, so each list stays in sort_order, name order.
            var optionsByGroup = options.GroupBy(o => (string)o.groupId).ToDictionary(g => g.Key, g => g.ToList());
            // The output follows the group query's tier, sort_order, name order. A group with no
            // live options gets an empty list rather than null.
            var result = groups.Select(g => new
            {
                g.id, g.name, g.selectionType, g.minSelection, g.maxSelection, g.tier, g.isGlobal, g.sortOrder, g.isActive, g.rowVersion,
                options = optionsByGroup.TryGetValue((string)g.id, out var o) ? o : new List<dynamic>()
            }).ToList();
            // Wraps the list in a data envelope. With no groups it returns an empty array.
            return Results.Ok(new { data = result });
        }).RequireAuthorization("restaurant.menu.manage");

        app.MapPost("/restaurant/menu/modifier-groups", async (
            UpsertModifierGroupRequest request,
            ClaimsPrincipal user,
            IDbConnectionFactory factory,
            SqlDialect dialect,
            TimeProvider clock,
            CancellationToken ct) =>
        {
            // Validation runs before any connection is opened. A rejected request returns 400
            // without touching the database.
            var invalid = ValidateGroup(request);
            if (invalid is not null) return invalid;
            var scope = AuthenticatedScope.From(user);
            var now = clock.GetUtcNow();
            // Example: a "single" request with MinSelection 3 and MaxSelection 5 is stored as (1,
            // 1), and one with MinSelection 0 is stored as (0, 1).
            var (minSelection, maxSelection) = NormalizeSelection(request);
            using var conn = factory.Create();
            conn.Open();
            // Serializable isolation makes the group row, its options and the outbox events commit
            // or vanish together.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // The id is a ULID built from the injected clock's time, so a test clock controls
                // its timestamp part.
                var groupId = Ulid.NewUlid(now);
                // The name is trimmed before storage. IsGlobal is written as 1/0 while IsActive is
                // passed as a bool. row_version starts at 1.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO restaurant_modifier_groups\n" +
                    " (id, tenant_id, name, selection_type, min_selection, max_selection, tier, is_global,\n" +
                    "  sort_order, is_active, created_at, updated_at, row_version)\n" +
                    "VALUES\n" +
                    " (@Id, @TenantId, @Name, @SelectionType, @MinSelection, @MaxSelection, @Tier, @IsGlobal,\n" +
                    "  @SortOrder, @IsActive, @Now, @Now, 1)",
                    new
                    {
                        Id = groupId, scope.TenantId, Name = request.Name.Trim(), request.SelectionType,
                        MinSelection = minSelection, MaxSelection = maxSelection, request.Tier, IsGlobal = request.IsGlobal ? 1 : 0,
                        request.SortOrder, request.IsActive, Now = now
                    }, tx, cancellationToken: ct));

                // Collected so that each new option gets its own event after the group event.
                var createdOptionIds = new List<string>();
                // A null Options list creates a group with no options. ValidateGroup has already
                // rejected blank option names, so Trim inside InsertOptionAsync has a value to
                // work on.
                foreach (var option in request.Options ?? Array.Empty<UpsertModifierOptionInput>())
                    createdOptionIds.Add(await InsertOptionAsync(conn, tx, scope, groupId, option, now, ct));

                // One MenuChanged per aggregate so each replicates on its own.
                await ModifierCommandCore.EmitGroupEventAsync(conn, tx, dialect, scope, groupId, now, ct);
                // Option events are emitted after the group event and in payload order.
                foreach (var optionId in createdOptionIds)
                    await ModifierCommandCore.EmitOptionEventAsync(conn, tx, dialect, scope, optionId, now, ct);

                // Reached only when every insert and emit succeeded. Until here nothing is visible
                // outside the transaction.
                tx.Commit();
                // Returns 201 with a Location path built from the new id, and the id in the body.
                return Results.Created("/restaurant/menu/modifier-groups/" + groupId, new { id = groupId });
            }
            catch
            {
                // Any failure in the inserts or emits rolls back the whole group, so no partial
                // group is left. The exception is then rethrown.
                tx.Rollback();
                throw;
            }
        }).RequireAuthorization("restaurant.menu.manage");

        app.MapPut("/restaurant/menu/modifier-groups/{id}", async (
            string id,
            UpsertModifierGroupRequest request,
            ClaimsPrincipal user,
            IDbConnectionFactory factory,
            SqlDialect dialect,
            TimeProvider clock,
            CancellationToken ct) =>
        {
            // Same validation as create. A request that fails it never opens a connection.
            var invalid = ValidateGroup(request);
            if (invalid is not null) return invalid;
            var scope = AuthenticatedScope.From(user);
            var now = clock.GetUtcNow();
            var (minSelection, maxSelection) = NormalizeSelection(request);
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // A group that belongs to another tenant or is soft-deleted counts as missing.
                var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM restaurant_modifier_groups WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { Id = id, scope.TenantId }, tx, cancellationToken: ct));
                // Rolls back the still-empty transaction and returns 404.
                if (exists == 0) return Rollback(tx, NotFoundGroup());

                // Overwrites every editable column and adds one to row_version on each save. The
                // request carries no row version, so the update does not compare one.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_modifier_groups\n" +
                    "   SET name=@Name, selection_type=@SelectionType, min_selection=@MinSelection,\n" +
                    "       max_selection=@MaxSelection, tier=@Tier, is_global=@IsGlobal,\n" +
                    "       sort_order=@SortOrder, is_active=@IsActive,\n" +
                    "       updated_at=@Now, row_version=row_version+1\n" +
                    " WHERE id=@Id AND tenant_id=@TenantId",
                    new
                    {
                        Id = id, scope.TenantId, Name = request.Name.Trim(), request.SelectionType,
                        MinSelection = minSelection, MaxSelection = maxSelection, request.Tier,
                        IsGlobal = request.IsGlobal ? 1 : 0, request.SortOrder, request.IsActive, Now = now
                    }, tx, cancellationToken: ct));

                // Sync options: keep ids present in the payload, soft-delete the rest.
                var incomingIds = (request.Options ?? Array.Empty<UpsertModifierOptionInput>())
                    .Where(o => !string.IsNullOrWhiteSpace(o.Id))
                    .Select(o => o.Id!)
                    .ToList();

                // Not tenant-filtered itself, but the group id was confirmed for this tenant
                // above.
                var existingOptionIds = (await conn.QueryAsync<string>(new CommandDefinition(
                        "SELECT id FROM restaurant_modifier_options WHERE group_id=@GroupId AND deleted_at IS NULL",
                        new { GroupId = id }, tx, cancellationToken: ct)))
                    .ToList();
                // Example: live options A, B, C and a payload with ids A and C plus one new option
                // give toDelete = [B]. The new option has no id, so it never protects an existing
                // row.
                var toDelete = existingOptionIds.Where(existing => !incomingIds.Contains(existing)).ToList();
                // The soft-delete only runs when something is missing from the payload. Dapper
                // expands @Ids into an IN list.
                if (toDelete.Count > 0)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE restaurant_modifier_options SET deleted_at=@Now, updated_at=@Now, row_version=row_version+1 WHERE id IN @Ids",
                        new { Now = now, Ids = toDelete }, tx, cancellationToken: ct));
                }

                // Starts with the deleted ids so their tombstones also get option events and
                // replicate.
                var touchedOptionIds = new List<string>(toDelete);
                foreach (var option in request.Options ?? Array.Empty<UpsertModifierOptionInput>())
                {
                    // A blank or whitespace id means a new option, inserted under this group with
                    // a fresh ULID.
                    if (string.IsNullOrWhiteSpace(option.Id))
                    {
                        touchedOptionIds.Add(await InsertOptionAsync(conn, tx, scope, id, option, now, ct));
                        continue;
                    }
                    // The id is recorded before the update. An id that belongs to another group or
                    // is already deleted matches no row and is not reported, yet it still receives
                    // an event.
                    touchedOptionIds.Add(option.Id);
                    // The update is restricted to this group and to live rows, and adds one to
                    // row_version.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE restaurant_modifier_options\n" +
                        "   SET name=@Name, price_delta=@PriceDelta, is_default=@IsDefault, sort_order=@SortOrder,\n" +
                        "       is_active=@IsActive, updated_at=@Now, row_version=row_version+1\n" +
                        " WHERE id=@Id AND group_id=@GroupId AND deleted_at IS NULL",
                        new
                        {
                            Id = option.Id, GroupId = id, Name = option.Name.Trim(), option.PriceDelta, IsDefault = option.IsDefault,
                            option.SortOrder, option.IsActive, Now = now
                        }, tx, cancellationToken: ct));
                }

                // The group event comes first, then one event per touched option.
                await ModifierCommandCore.EmitGroupEventAsync(conn, tx, dialect, scope, id, now, ct);
                // Distinct makes a duplicated id in the payload yield a single event.
                foreach (var optionId in touchedOptionIds.Distinct(StringComparer.Ordinal))
                    await ModifierCommandCore.EmitOptionEventAsync(conn, tx, dialect, scope, optionId, now, ct);

                // Commits the group update, option sync and events as one unit.
                tx.Commit();
                // Returns 200 with the id. The body does not contain the new option ids.
                return Results.Ok(new { id });
            }
            catch
            {
                // Any failure undoes the group update and the option sync together before the
                // exception is rethrown.
                tx.Rollback();
                throw;
            }
        }).RequireAuthorization("restaurant.menu.manage");

        // Soft-delete + remove product attachments so the group simply stops applying (no stranded link).
        app.MapDelete("/restaurant/menu/modifier-groups/{id}", async (
            string id,
            ClaimsPrincipal user,
            IDbConnectionFactory factory,
            SqlDialect dialect,
            TimeProvider clock,
            CancellationToken ct) =>
        {
            // No body is read. The route id and the tenant from claims are the only inputs.
            var scope = AuthenticatedScope.From(user);
            var now = clock.GetUtcNow();
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // One statement does both the check and the soft-delete. Zero rows affected covers
                // a missing group, another tenant's group and a group already deleted.
                var affected = await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_modifier_groups SET deleted_at=@Now, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { Id = id, scope.TenantId, Now = now }, tx, cancellationToken: ct));
                // Returns 404 after rolling back. Nothing has been changed at this point.
                if (affected == 0) return Rollback(tx, NotFoundGroup());

                // The group's live options are soft-deleted with it and their row_version is
                // bumped.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_modifier_options SET deleted_at=@Now, updated_at=@Now, row_version=row_version+1 WHERE group_id=@Id AND deleted_at IS NULL",
                    new { Id = id, Now = now }, tx, cancellationToken: ct));
                // Product attachments are hard-deleted. Category attachment rows stay, and the
                // category read drops them through its join on live groups.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM restaurant_product_modifier_groups WHERE group_id=@Id AND tenant_id=@TenantId",
                    new { Id = id, scope.TenantId }, tx, cancellationToken: ct));

                // Only the group event is emitted. The options soft-deleted above get no option
                // event of their own here.
                await ModifierCommandCore.EmitGroupEventAsync(conn, tx, dialect, scope, id, now, ct);
                // The soft-deletes, link removal and event all commit together.
                tx.Commit();
                // Returns 204 with no body.
                return Results.NoContent();
            }
            catch
            {
                // Rolls back so the group is not left half-deleted, then rethrows.
                tx.Rollback();
                throw;
            }
        }).RequireAuthorization("restaurant.menu.manage");

        // --- attachment (per-product) ---
        app.MapGet("/restaurant/menu/products/{productId}/modifier-groups", async (string productId, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct) =>
        {
            // Read-only, so no transaction is opened.
            var scope = AuthenticatedScope.From(user);
            using var conn = factory.Create();
            conn.Open();
            // Returns only group ids in attachment order. The join hides soft-deleted groups but
            // keeps inactive ones. An unknown product yields an empty list, not 404.
            var ids = (await conn.QueryAsync<string>(new CommandDefinition(
                    "SELECT pmg.group_id\n" +
                    "  FROM restaurant_product_modifier_groups pmg\n" +
                    "  JOIN restaurant_modifier_groups g ON g.id = pmg.group_id AND g.deleted_at IS NULL\n" +
                    " WHERE pmg.product_id=@ProductId AND pmg.tenant_id=@TenantId\n" +
                    " ORDER BY pmg.sort_order",
                    new { ProductId = productId, scope.TenantId }, cancellationToken: ct)))
                .ToList();
            // The body is a plain id list under data.
            return Results.Ok(new { data = ids });
        }).RequireAuthorization("restaurant.menu.manage");

        app.MapPut("/restaurant/menu/products/{productId}/modifier-groups", async (
            string productId,
            SetProductModifierGroupsRequest request,
            ClaimsPrincipal user,
            IDbConnectionFactory factory,
            TimeProvider clock,
            CancellationToken ct) =>
        {
            // The tenant from claims is used for every check and write below.
            var scope = AuthenticatedScope.From(user);
            var now = clock.GetUtcNow();
            // Duplicates are removed keeping first-occurrence order, which becomes sort_order.
            // Example: [b, a, b] becomes [b, a] with sort orders 0 and 1. A null list clears all
            // attachments, and the product is still switched to custom.
            var groupIds = (request.GroupIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();

            using var conn = factory.Create();
            // The product check, group checks, replace and mode upsert share one serializable
            // transaction.
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Ownership re-check: the product and every group must belong to this tenant
                // (defence in depth).
                var productOk = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM products WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
                // A missing product returns 400 here rather than 404.
                if (productOk == 0) return Rollback(tx, Invalid("Ürün bulunamadı."));

                // Every group must be a live group of this tenant. The first one that fails aborts
                // the whole set before anything is deleted.
                foreach (var groupId in groupIds)
                {
                    // One COUNT query per group id.
                    var groupOk = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM restaurant_modifier_groups WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                        new { Id = groupId, scope.TenantId }, tx, cancellationToken: ct));
                    // The rollback leaves the existing attachments untouched.
                    if (groupOk == 0) return Rollback(tx, Invalid("Seçilen modifiye grubu bulunamadı.", "MODIFIER_GROUP_NOT_FOUND"));
                }

                // Replace-all: the old links for the product go first, then the new list is
                // inserted.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM restaurant_product_modifier_groups WHERE product_id=@ProductId AND tenant_id=@TenantId",
                    new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
                // sort_order is the position in the deduplicated list.
                for (var index = 0; index < groupIds.Count; index++)
                {
                    // Each link gets its own ULID from the same clock instant.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO restaurant_product_modifier_groups (id, tenant_id, product_id, group_id, sort_order, created_at)\n" +
                        "VALUES (@Id, @TenantId, @ProductId, @GroupId, @SortOrder, @Now)",
                        new { Id = Ulid.NewUlid(now), scope.TenantId, ProductId = productId, GroupId = groupIds[index], SortOrder = index, Now = now },
                        tx, cancellationToken: ct));
                }

                // A per-product set switches the product to custom mode.
                await UpsertProductModeAsync(conn, tx, scope, productId, "custom", now, ct);

                // No MenuChanged: product attachments stay local.
                tx.Commit();
                // Echoes the deduplicated ids in stored order.
                return Results.Ok(new { data = groupIds });
            }
            catch
            {
                // Any failure restores the previous attachments and mode before the exception is
                // rethrown.
                tx.Rollback();
                throw;
            }
        }).RequireAuthorization("restaurant.menu.manage");

        // Per-product group resolution mode (inherit|custom|none).
        app.MapPut("/restaurant/menu/products/{productId}/modifier-mode", async (
            string productId,
            SetProductModifierModeRequest request,
            ClaimsPrincipal user,
            IDbConnectionFactory factory,
            TimeProvider clock,
            CancellationToken ct) =>
        {
            // A null mode becomes an empty string and is then rejected. Trimming and lower-casing
            // run before the lookup.
            var mode = (request.Mode ?? "").Trim().ToLowerInvariant();
            // Rejected before any connection is opened.
            if (!ProductModes.Contains(mode)) return Invalid("Geçersiz mod (inherit|custom|none).", "INVALID_MODE");
            // The tenant is resolved only after the mode passes validation.
            var scope = AuthenticatedScope.From(user);
            var now = clock.GetUtcNow();
            using var conn = factory.Create();
            conn.Open();
            // The check and the upsert share one transaction so the product cannot vanish in
            // between.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Only a live product of this tenant may get a settings row.
                var productOk = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM products WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
                // Returns 400 without writing a settings row.
                if (productOk == 0) return Rollback(tx, Invalid("Ürün bulunamadı."));

                // Inserts or overwrites the single settings row for the product.
                await UpsertProductModeAsync(conn, tx, scope, productId, mode, now, ct);
                // Commits the mode change. No outbox event is emitted for it.
                tx.Commit();
                // Returns the normalized mode, not the raw input.
                return Results.Ok(new { productId, mode });
            }
            catch
            {
                // Rolls back on any failure and rethrows.
                tx.Rollback();
                throw;
            }
        }).RequireAuthorization("restaurant.menu.manage");

        // --- category attachment ---
        app.MapGet("/restaurant/menu/categories/{categoryId}/modifier-groups", async (string categoryId, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct) =>
        {
            // Read-only, so no transaction is opened.
            var scope = AuthenticatedScope.From(user);
            using var conn = factory.Create();
            conn.Open();
            // Same shape as the product read. Soft-deleted groups are dropped by the join, and an
            // unknown category gives an empty list.
            var ids = (await conn.QueryAsync<string>(new CommandDefinition(
                    "SELECT cmg.group_id\n" +
                    "  FROM restaurant_category_modifier_groups cmg\n" +
                    "  JOIN restaurant_modifier_groups g ON g.id = cmg.group_id AND g.deleted_at IS NULL\n" +
                    " WHERE cmg.category_id=@CategoryId AND cmg.tenant_id=@TenantId\n" +
                    " ORDER BY cmg.sort_order",
                    new { CategoryId = categoryId, scope.TenantId }, cancellationToken: ct)))
                .ToList();
            // The body is a plain id list under data.
            return Results.Ok(new { data = ids });
        }).RequireAuthorization("restaurant.menu.manage");

        app.MapPut("/restaurant/menu/categories/{categoryId}/modifier-groups", async (
            string categoryId,
            SetCategoryModifierGroupsRequest request,
            ClaimsPrincipal user,
            IDbConnectionFactory factory,
            TimeProvider clock,
            CancellationToken ct) =>
        {
            // The tenant from claims is used for every check and write below.
            var scope = AuthenticatedScope.From(user);
            var now = clock.GetUtcNow();
            // Same dedupe as the product set: first occurrence wins and order becomes sort_order.
            // A null list clears the category's attachments.
            var groupIds = (request.GroupIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();

            using var conn = factory.Create();
            conn.Open();
            // The category check, group checks and replace share one serializable transaction.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Category existence: tenant presence only.
                var categoryOk = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM categories WHERE id=@CategoryId AND tenant_id=@TenantId",
                    new { CategoryId = categoryId, scope.TenantId }, tx, cancellationToken: ct));
                // Unlike the product check, this query has no deleted_at condition.
                if (categoryOk == 0) return Rollback(tx, Invalid("Kategori bulunamadı.", "CATEGORY_NOT_FOUND"));

                // Each group must be a live group of this tenant. The first miss aborts before any
                // delete.
                foreach (var groupId in groupIds)
                {
                    // One COUNT query per group id.
                    var groupOk = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM restaurant_modifier_groups WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                        new { Id = groupId, scope.TenantId }, tx, cancellationToken: ct));
                    // The rollback leaves the existing attachments untouched.
                    if (groupOk == 0) return Rollback(tx, Invalid("Seçilen modifiye grubu bulunamadı.", "MODIFIER_GROUP_NOT_FOUND"));
                }

                // Replace-all, with the same order as the product variant.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM restaurant_category_modifier_groups WHERE category_id=@CategoryId AND tenant_id=@TenantId",
                    new { CategoryId = categoryId, scope.TenantId }, tx, cancellationToken: ct));
                // sort_order is the position in the deduplicated list.
                for (var index = 0; index < groupIds.Count; index++)
                {
                    // Each link gets its own ULID from the same clock instant.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO restaurant_category_modifier_groups (id, tenant_id, category_id, group_id, sort_order, created_at)\n" +
                        "VALUES (@Id, @TenantId, @CategoryId, @GroupId, @SortOrder, @Now)",
                        new { Id = Ulid.NewUlid(now), scope.TenantId, CategoryId = categoryId, GroupId = groupIds[index], SortOrder = index, Now = now },
                        tx, cancellationToken: ct));
                }

                // No product mode is changed and no outbox event is emitted.
                tx.Commit();
                // Echoes the deduplicated ids in stored order.
                return Results.Ok(new { data = groupIds });
            }
            catch
            {
                // Any failure restores the previous attachments before the exception is rethrown.
                tx.Rollback();
                throw;
            }
        }).RequireAuthorization("restaurant.menu.manage");

        // --- grouped assignments (admin picker) ---
        app.MapGet("/restaurant/menu/modifier-assignments/grouped", async (ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct) =>
        {
            // Read-only, so no transaction is opened.
            var scope = AuthenticatedScope.From(user);
            using var conn = factory.Create();
            conn.Open();

            // All of the tenant's category links come in sort_order. No join is made, so links to
            // soft-deleted groups are included here.
            var catRows = (await conn.QueryAsync(new CommandDefinition(
                    "SELECT category_id AS \"categoryId\", group_id AS \"groupId\" FROM restaurant_category_modifier_groups WHERE tenant_id=@TenantId ORDER BY sort_order",
                    new { scope.TenantId }, cancellationToken: ct)))
                .ToList();
            // Product links are read the same way, also without filtering deleted groups.
            var prodGroups = (await conn.QueryAsync(new CommandDefinition(
                    "SELECT product_id AS \"productId\", group_id AS \"groupId\" FROM restaurant_product_modifier_groups WHERE tenant_id=@TenantId ORDER BY sort_order",
                    new { scope.TenantId }, cancellationToken: ct)))
                .ToList();
            // One settings row per product. The upsert's ON CONFLICT(product_id) keeps product_id
            // unique, which the ToDictionary below relies on.
            var modeRows = (await conn.QueryAsync(new CommandDefinition(
                    "SELECT product_id AS \"productId\", groups_mode AS \"mode\" FROM restaurant_product_modifier_settings WHERE tenant_id=@TenantId",
                    new { scope.TenantId }, cancellationToken: ct)))
                .ToList();

            // GroupBy keeps first-appearance order for categories and sort_order within each
            // category's list.
            var byCategory = catRows.GroupBy(r => (string)r.categoryId)
                .Select(g => new { categoryId = g.Key, groupIds = g.Select(x => (string)x.groupId).ToList() })
                .ToList();
            // Ordinal keys so the union below matches ids exactly.
            var prodGroupsByProduct = prodGroups.GroupBy(r => (string)r.productId)
                .ToDictionary(g => g.Key, g => g.Select(x => (string)x.groupId).ToList(), StringComparer.Ordinal);
            // Maps each product id to its stored mode string.
            var modeByProduct = modeRows.ToDictionary(r => (string)r.productId, r => (string)r.mode, StringComparer.Ordinal);

            // Every product with assignments or a mode row appears; mode defaults to inherit.
            var allProducts = prodGroupsByProduct.Keys.Union(modeByProduct.Keys, StringComparer.Ordinal);
            // Example: a product with links but no settings row shows mode "inherit". A product
            // with mode "none" and no links shows an empty groupIds list.
            var perProduct = allProducts
                .Select(pid => new
                {
                    productId = pid,
                    mode = modeByProduct.GetValueOrDefault(pid, "inherit"),
                    groupIds = prodGroupsByProduct.GetValueOrDefault(pid, new List<string>())
                })
                .ToList();

            // Returns both views in one response. Categories with no links do not appear.
            return Results.Ok(new { byCategory, perProduct });
        }).RequireAuthorization("restaurant.menu.manage");

        // --- modifier recipe effects (admin) ---
        app.MapGet("/restaurant/menu/options/{optionId}/recipe-effects", async (string optionId, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct) =>
        {
            // Read-only, so no transaction is opened.
            var scope = AuthenticatedScope.From(user);
            using var conn = factory.Create();
            conn.Open();
            // The LEFT JOIN keeps an effect whose component product row is missing, with a null
            // componentName. Rows are ordered by that name. An unknown option gives an empty list.
            var rows = (await conn.QueryAsync(new CommandDefinition(
                    "SELECT e.id, e.component_product_id AS \"componentProductId\", p.name AS \"componentName\",\n" +
                    "       e.quantity AS \"quantity\", e.unit AS \"unit\"\n" +
                    "  FROM restaurant_modifier_recipe_effects e\n" +
                    "  LEFT JOIN products p ON p.id = e.component_product_id\n" +
                    " WHERE e.option_id=@OptionId AND e.tenant_id=@TenantId AND e.deleted_at IS NULL\n" +
                    " ORDER BY p.name",
                    new { OptionId = optionId, scope.TenantId }, cancellationToken: ct)))
                .ToList();
            // Rows are returned as stored, including the signed quantity.
            return Results.Ok(new { data = rows });
        }).RequireAuthorization("restaurant.menu.manage");

        app.MapPut("/restaurant/menu/options/{optionId}/recipe-effects", async (
            string optionId,
            SetModifierRecipeEffectsRequest request,
            ClaimsPrincipal user,
            IDbConnectionFactory factory,
            SqlDialect dialect,
            TimeProvider clock,
            CancellationToken ct) =>
        {
            // The tenant from claims is used for every check and write below.
            var scope = AuthenticatedScope.From(user);
            var now = clock.GetUtcNow();
            // A null list is treated as empty, which soft-deletes all current effects and inserts
            // none.
            var effects = request.Effects ?? Array.Empty<UpsertModifierRecipeEffectInput>();

            using var conn = factory.Create();
            conn.Open();
            // Validation, replace, version bump and event share one serializable transaction.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // The option must be live and belong to this tenant. Its group's state is not
                // checked here.
                var optionOk = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM restaurant_modifier_options WHERE id=@OptionId AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { OptionId = optionId, scope.TenantId }, tx, cancellationToken: ct));
                // Returns 400 with OPTION_NOT_FOUND after rolling back.
                if (optionOk == 0) return Rollback(tx, Invalid("Opsiyon bulunamadı.", "OPTION_NOT_FOUND"));

                // Every effect is validated before any write. The first failure rolls back and
                // returns 400, leaving the old effects intact.
                foreach (var effect in effects)
                {
                    // The component product id must not be blank.
                    if (string.IsNullOrWhiteSpace(effect.ComponentProductId))
                        return Rollback(tx, Invalid("Malzeme zorunludur."));
                    // Quantity may be positive or negative but not zero. It is stored as a signed
                    // delta.
                    if (effect.Quantity == 0)
                        return Rollback(tx, Invalid("Miktar 0 olamaz (işaretli: +ekle / −çıkar).", "INVALID_EFFECT_QTY"));
                    // The unit must not be blank. It is trimmed when stored.
                    if (string.IsNullOrWhiteSpace(effect.Unit))
                        return Rollback(tx, Invalid("Birim zorunludur."));
                    // The component must be a live product of this tenant.
                    var componentOk = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM products WHERE id=@Cid AND tenant_id=@TenantId AND deleted_at IS NULL",
                        new { Cid = effect.ComponentProductId, scope.TenantId }, tx, cancellationToken: ct));
                    // Returns 400 with COMPONENT_NOT_FOUND after rolling back.
                    if (componentOk == 0) return Rollback(tx, Invalid("Malzeme (ürün) bulunamadı.", "COMPONENT_NOT_FOUND"));
                }

                // Passes every (component, unit) pair at once. A non-null result is used as the
                // 400 message text.
                var unconvertible = await ModifierCommandCore.FindUnconvertibleEffectAsync(
                    conn, tx, scope.TenantId, effects.Select(e => (e.ComponentProductId, e.Unit)).ToList(), ct);
                // Rejects the whole set before any write happens.
                if (unconvertible is not null)
                    return Rollback(tx, Invalid(unconvertible, "UNIT_CONVERSION_UNSUPPORTED"));

                // Replace-all: soft-delete the current effects, then insert the new set.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_modifier_recipe_effects SET deleted_at=@Now, updated_at=@Now WHERE option_id=@OptionId AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { OptionId = optionId, scope.TenantId, Now = now }, tx, cancellationToken: ct));
                // The component id is stored as sent, while the unit is trimmed. Every row gets
                // effect_type 'delta' and a fresh ULID.
                foreach (var effect in effects)
                {
                    // Inserts one effect row per submitted effect.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO restaurant_modifier_recipe_effects\n" +
                        " (id, tenant_id, option_id, component_product_id, quantity, unit, effect_type, created_at, updated_at)\n" +
                        "VALUES\n" +
                        " (@Id, @TenantId, @OptionId, @Cid, @Quantity, @Unit, 'delta', @Now, @Now)",
                        new
                        {
                            Id = Ulid.NewUlid(now), scope.TenantId, OptionId = optionId,
                            Cid = effect.ComponentProductId, effect.Quantity, Unit = effect.Unit.Trim(), Now = now
                        }, tx, cancellationToken: ct));
                }

                // Bump the option's row_version so the effect change replicates with it.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_modifier_options SET row_version=row_version+1, updated_at=@Now WHERE id=@OptionId AND tenant_id=@TenantId",
                    new { OptionId = optionId, scope.TenantId, Now = now }, tx, cancellationToken: ct));
                // The option event is emitted after its row_version bump, inside the same
                // transaction.
                await ModifierCommandCore.EmitOptionEventAsync(conn, tx, dialect, scope, optionId, now, ct);
                // Commits the replace, the version bump and the event together.
                tx.Commit();
                // count is the number of effects submitted, which is also the number inserted.
                return Results.Ok(new { optionId, count = effects.Count });
            }
            catch
            {
                // Any failure restores the previous effects before the exception is rethrown.
                tx.Rollback();
                throw;
            }
        }).RequireAuthorization("restaurant.menu.manage");

        // --- private: modifiers for an order line ---
        // Returns the effective active groups and options for this product.
        app.MapGet("/restaurant/products/{productId}/modifiers", async (string productId, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct) =>
        {
            // Guarded by OrderReadPolicy instead of the menu-manage policy.
            var scope = AuthenticatedScope.From(user);
            using var conn = factory.Create();
            // Read-only, so no transaction is opened, and the resolver receives null for its
            // transaction.
            conn.Open();

            // No effective groups: empty list.
            var groupIds = await ModifierResolver.EffectiveGroupIdsAsync(conn, null, scope, productId, ct);
            // Returns early so the queries below never run with an empty IN list.
            if (groupIds.Count == 0)
                return Results.Ok(new { data = Array.Empty<object>() });

            // Resolved ids are filtered again: inactive or soft-deleted groups are dropped, so the
            // result can have fewer groups than groupIds.
            var groups = (await conn.QueryAsync(new CommandDefinition(
                    "SELECT g.id, g.name, g.selection_type AS \"selectionType\", g.min_selection AS \"minSelection\",\n" +
                    "       g.max_selection AS \"maxSelection\", g.tier AS \"tier\", g.is_global AS \"isGlobal\",\n" +
                    "       g.sort_order AS \"sortOrder\"\n" +
                    "  FROM restaurant_modifier_groups g\n" +
                    " WHERE g.id IN @GroupIds AND g.tenant_id=@TenantId\n" +
                    "   AND g.is_active=@Active AND g.deleted_at IS NULL\n" +
                    " ORDER BY g.tier, g.sort_order, g.name",
                    new { GroupIds = groupIds, scope.TenantId, Active = true }, cancellationToken: ct)))
                .ToList();

            // Options are filtered by their own tenant_id and active flag. Inactive options are
            // hidden even inside active groups.
            var options = (await conn.QueryAsync(new CommandDefinition(
                    "SELECT o.id, o.group_id AS \"groupId\", o.name, o.price_delta AS \"priceDelta\",\n" +
                    "       o.is_default AS \"isDefault\", o.sort_order AS \"sortOrder\"\n" +
                    "  FROM restaurant_modifier_options o\n" +
                    " WHERE o.group_id IN @GroupIds AND o.tenant_id=@TenantId\n" +
                    "   AND o.is_active=@Active AND o.deleted_at IS NULL\n" +
                    " ORDER BY o.sort_order, o.name",
                    new { GroupIds = groupIds, scope.TenantId, Active = true }, cancellationToken: ct)))
                .ToList();

            // Same grouping as the admin list, keeping sort_order, name order within each group.
            var optionsByGroup = options.GroupBy(o => (string)o.groupId).ToDictionary(g => g.Key, g => g.ToList());
            // Unlike the admin list, the output has no isActive or rowVersion fields. A group
            // whose options are all inactive is still returned with an empty list.
            var result = groups.Select(g => new
            {
                id = g.id, name = g.name, selectionType = g.selectionType,
                minSelection = g.minSelection, maxSelection = g.maxSelection, tier = g.tier, isGlobal = g.isGlobal, sortOrder = g.sortOrder,
                options = optionsByGroup.TryGetValue((string)g.id, out var o) ? o : new List<dynamic>()
            }).ToList();

            // Wraps the list in a data envelope.
            return Results.Ok(new { data = result });
        }).RequireAuthorization(OrderReadPolicy);

        // Returns the builder so calls can be chained.
        return app;
    }

    /// <summary>
    /// Shared by create and update. It must run inside the caller's transaction. It returns the new
    /// id so the caller can emit an option event for it.
    /// </summary>
    private static async Task<string> InsertOptionAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string groupId, UpsertModifierOptionInput option, DateTimeOffset now, CancellationToken ct)
    {
        // A time-based ULID from the caller's clock instant.
        var optionId = Ulid.NewUlid(now);
        // The name is trimmed and row_version starts at 1. Callers have already rejected blank
        // names.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO restaurant_modifier_options\n" +
            " (id, tenant_id, group_id, name, price_delta, is_default, sort_order, is_active, created_at, updated_at, row_version)\n" +
            "VALUES\n" +
            " (@Id, @TenantId, @GroupId, @Name, @PriceDelta, @IsDefault, @SortOrder, @IsActive, @Now, @Now, 1)",
            new
            {
                Id = optionId, scope.TenantId, GroupId = groupId, Name = option.Name.Trim(), option.PriceDelta,
                IsDefault = option.IsDefault, option.SortOrder, option.IsActive, Now = now
            }, tx, cancellationToken: ct));
        // The caller adds this id to the list of options that get events.
        return optionId;
    }

    /// <summary>
    /// Runs after ValidateGroup. For "single" the maximum is forced to 1 and the minimum is clamped
    /// to 0 or 1. "multiple" passes both values through, including a null maximum.
    /// </summary>
    private static (int MinSelection, int? MaxSelection) NormalizeSelection(UpsertModifierGroupRequest request)
    {
        // Example: single with MinSelection 2 and no maximum passes validation, since there is no
        // max to compare, and is stored as (1, 1).
        if (request.SelectionType == "single")
            return (MinSelection: request.MinSelection >= 1 ? 1 : 0, MaxSelection: 1);
        // Returns the request's values unchanged for "multiple".
        return (request.MinSelection, request.MaxSelection);
    }

    /// <summary>
    /// Returns the first failing rule as a 400, or null when the request is valid. A null Name or
    /// SelectionType fails the first two checks, so later Trim calls are safe.
    /// </summary>
    private static IResult? ValidateGroup(UpsertModifierGroupRequest request)
    {
        // Blank or whitespace names are rejected.
        if (string.IsNullOrWhiteSpace(request.Name)) return Invalid("Grup adı zorunludur.");
        // Only "single" and "multiple" are accepted, matched exactly.
        if (!SelectionTypes.Contains(request.SelectionType)) return Invalid("Geçersiz seçim tipi.");
        // Tier must be 1, 2 or 3.
        if (request.Tier is < 1 or > 3) return Invalid("Katman 1 (Ebat), 2 (Ekstra) veya 3 (Genel) olmalıdır.", "INVALID_TIER");
        // The minimum may be zero but not negative.
        if (request.MinSelection < 0) return Invalid("En az seçim negatif olamaz.");
        // A null maximum skips both bound checks, so any non-negative minimum passes.
        if (request.MaxSelection is { } maxSelection)
        {
            // A maximum must be at least 1.
            if (maxSelection < 1) return Invalid("En fazla seçim en az 1 olmalıdır.");
            // Example: MinSelection 3 with MaxSelection 2 is rejected, while 2 with 2 passes.
            if (request.MinSelection > maxSelection) return Invalid("En az seçim, en fazla seçimden büyük olamaz.");
        }
        // Only option names are checked. Price, sort and id values are not validated.
        foreach (var option in request.Options ?? Array.Empty<UpsertModifierOptionInput>())
        {
            // A blank option name is rejected.
            if (string.IsNullOrWhiteSpace(option.Name)) return Invalid("Opsiyon adı zorunludur.");
        }
        // Null means the request passed every rule.
        return null;
    }

    /// <summary>
    /// Produces 400 with message and code. When code is omitted it is serialized as null.
    /// </summary>
    private static IResult Invalid(string message, string? code = null) => Results.BadRequest(new { message, code });

    /// <summary>
    /// The 404 body shared by group update and delete.
    /// </summary>
    private static IResult NotFoundGroup() => Results.NotFound(new { message = "Modifiye grubu bulunamadı." });

    /// <summary>
    /// Lets early returns inside a try roll back without throwing, so the catch block is not
    /// reached. The using declaration still disposes the transaction afterwards.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        // Rolls back before the result is returned.
        tx.Rollback();
        // Returns the same result it was given.
        return result;
    }

    // Upserts the product's group resolution mode.
    private static Task UpsertProductModeAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string productId, string mode, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO restaurant_product_modifier_settings (product_id, tenant_id, groups_mode, updated_at)\n" +
            "VALUES (@ProductId, @TenantId, @Mode, @Now)\n" +
            "ON CONFLICT(product_id) DO UPDATE SET groups_mode=@Mode, updated_at=@Now",
            new { ProductId = productId, scope.TenantId, Mode = mode, Now = now }, tx, cancellationToken: ct));
}
