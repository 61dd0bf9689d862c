/*
 * Serves HTTP endpoints for ingredient products, all scoped to the caller's tenant: a list with
 * stock and recipe-usage counts, a list of sale products that could become ingredients, ingredient
 * creation and bulk role assignment. Each handler reads tenant, branch, warehouse and user from
 * the authenticated principal and runs its work inside RecipeEndpoints.Guarded. Reads are Dapper
 * queries whose dialect-specific casts come from SqlDialect. Creation hands off to the catalog's
 * shared product-creation path with the role INGREDIENT. A role change validates, updates and
 * writes an audit row in one transaction.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Remote ingredient management: malzemeler (ürün rolü) ve toplu rol atama.
/// </summary>
public static class IngredientEndpoints
{
    /// <summary>
    /// Limit on distinct product ids per role request, checked after trimming and deduplication;
    /// 501 distinct ids give 400 TOO_MANY_PRODUCTS.
    /// </summary>
    private const int MaxRoleBatch = 500;

    public static IEndpointRouteBuilder MapIngredientEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/ingredients", ListAsync).RequireAuthorization("recipe.view");
        app.MapGet("/restaurant/ingredients/suggestions", SuggestionsAsync).RequireAuthorization("recipe.view");
        // The two write routes need the product.manage policy plus the license guard for product
        // modification; the two read routes need only recipe.view.
        app.MapPost("/restaurant/ingredients", CreateAsync).RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));
        app.MapPost("/restaurant/products/role", SetRoleAsync).RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));
        return app;
    }

    /// <summary>
    /// Correlated subquery that depends on the outer query aliasing products as p. It counts
    /// distinct active, undeleted recipes of the same tenant with an undeleted item pointing at
    /// p.id, so a product listed twice in one recipe counts once.
    /// </summary>
    private const string UsedInRecipeCountSql = """
        (SELECT COUNT(DISTINCT r.id)
           FROM restaurant_recipe_items ri
           JOIN restaurant_recipes r ON r.id=ri.recipe_id AND r.is_active=1 AND r.deleted_at IS NULL
          WHERE ri.component_product_id=p.id AND ri.deleted_at IS NULL AND r.tenant_id=p.tenant_id)
        """;

    /// <summary>
    /// Flag and numeric columns are read as long and converted when building IngredientRow:
    /// IsSemiFinished becomes bool, while VatRateBp and UsedInRecipeCount are cast to int.
    /// </summary>
    private sealed class IngredientDbRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string ProductRole { get; set; } = "SALE";
        public long IsSemiFinished { get; set; }
        public long PurchasePrice { get; set; }
        public long VatRateBp { get; set; }
        public long CriticalStock { get; set; }
        public long StockQuantity { get; set; }
        public string? PrimaryBarcode { get; set; }
        public long UsedInRecipeCount { get; set; }
    }

    private static async Task<IResult> ListAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Evaluated once before the query; without cost.view every row's PurchasePrice is sent as
        // null.
        var canViewCost = Permissions.Has(user, "cost.view");
        return await RecipeEndpoints.Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // Returns active, undeleted products whose role is INGREDIENT or BOTH, plus every
            // semi-finished product whatever its role. StockQuantity sums snapshots for the
            // caller's branch and warehouse only, giving 0 when none exist. PrimaryBarcode takes
            // the primary barcode first, otherwise the oldest one.
            var rows = await conn.QueryAsync<IngredientDbRow>(new CommandDefinition($"""
                SELECT p.id AS "Id", p.name AS "Name", p.unit AS "Unit", p.product_role AS "ProductRole",
                       {dialect.BoolAsInt("p.is_semi_finished")} AS "IsSemiFinished",
                       p.purchase_price AS "PurchasePrice", p.vat_rate_bp AS "VatRateBp",
                       p.critical_stock AS "CriticalStock",
                       {dialect.AsLong("COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss WHERE ss.tenant_id=p.tenant_id AND ss.product_id=p.id AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId), 0)")} AS "StockQuantity",
                       (SELECT pb.barcode FROM product_barcodes pb
                         WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL
                         ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS "PrimaryBarcode",
                       {dialect.AsLong(UsedInRecipeCountSql)} AS "UsedInRecipeCount"
                  FROM products p
                 WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active=1
                   AND (p.product_role IN ('INGREDIENT', 'BOTH') OR p.is_semi_finished=1)
                 ORDER BY p.name
                """, new { scope.TenantId, scope.BranchId, scope.WarehouseId }, cancellationToken: ct));
            // A nonzero IsSemiFinished becomes true, for example 1 → true.
            return Results.Ok(rows.Select(r => new IngredientRow(r.Id, r.Name, r.Unit, r.ProductRole, r.IsSemiFinished != 0,
                canViewCost ? r.PurchasePrice : null, (int)r.VatRateBp, r.CriticalStock, r.StockQuantity,
                r.PrimaryBarcode, (int)r.UsedInRecipeCount)).ToList());
        });
    }

    private sealed class SuggestionDbRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public long UsedInRecipeCount { get; set; }
    }

    /// <summary>Malzemeye çevrilebilecek satış ürünleri: kendi reçetesi olmayan ama başka reçetelerde
    /// bileşen olarak kullanılan ürünler, ada göre sıralı.</summary>
    private static async Task<IResult> SuggestionsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await RecipeEndpoints.Guarded(factory, scope.TenantId, ct, async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // Keeps plain sale products (role SALE, not semi-finished) that have no active recipe
            // of their own. They must appear as a component in at least one active recipe. This
            // EXISTS uses the same conditions as UsedInRecipeCountSql, so every returned row has a
            // count of at least 1.
            var rows = await conn.QueryAsync<SuggestionDbRow>(new CommandDefinition($"""
                SELECT p.id AS "Id", p.name AS "Name", p.unit AS "Unit",
                       {dialect.AsLong(UsedInRecipeCountSql)} AS "UsedInRecipeCount"
                  FROM products p
                 WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active=1
                   AND p.product_role='SALE' AND p.is_semi_finished=0
                   AND NOT EXISTS (SELECT 1 FROM restaurant_recipes own
                                    WHERE own.tenant_id=p.tenant_id AND own.product_id=p.id
                                      AND own.is_active=1 AND own.deleted_at IS NULL)
                   AND EXISTS (SELECT 1 FROM restaurant_recipe_items ri
                                 JOIN restaurant_recipes r ON r.id=ri.recipe_id AND r.is_active=1 AND r.deleted_at IS NULL
                                WHERE ri.component_product_id=p.id AND ri.deleted_at IS NULL AND r.tenant_id=p.tenant_id)
                 ORDER BY p.name
                """, new { scope.TenantId }, cancellationToken: ct));
            return Results.Ok(rows.Select(r => new IngredientSuggestionRow(r.Id, r.Name, r.Unit, (int)r.UsedInRecipeCount)).ToList());
        });
    }

    /// <summary>Malzeme oluşturma: ürün INGREDIENT rolüyle yaratılır; barkod başka bir üründe kayıtlıysa
    /// mevcut ürünün kimliğiyle 409 döner.</summary>
    private static async Task<IResult> CreateAsync(CreateIngredientRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, Drabeno.LocalCore.CentralCatalog.ICentralCatalogClient centralCatalogClient, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await RecipeEndpoints.Guarded(factory, scope.TenantId, ct, async () =>
        {
            // Null name or unit is turned into an empty string before being passed on. The
            // remaining positional arguments are fixed literals, ending with the product role
            // INGREDIENT.
            var core = new CreateCatalogProductRequest(request.Name ?? string.Empty, null, request.Unit ?? string.Empty, false, null,
                request.PurchasePrice, 0, request.VatRateBp, "inclusive", request.Barcode, request.CriticalStock, request.OpeningStock, null, null,
                "INGREDIENTS_SCREEN", null, null, null, false, null, null, null, false,
                "INGREDIENT");
            var outcome = await CatalogEndpointRouteBuilderExtensions.CreateProductCoreAsync(core, scope, factory, dialect, clock, centralCatalogClient, ct);
            // An error result from the shared creation path is returned unchanged.
            if (outcome.Error != null) return outcome.Error;
            // AlreadyExisted means the barcode belongs to another product, so the response is a
            // 409 carrying that product's id. Otherwise the response is a 201 pointing at the new
            // product.
            return outcome.AlreadyExisted
                ? Results.Json(new { error = "Bu barkod başka bir üründe kayıtlı.", code = "BARCODE_ALREADY_EXISTS", existingProductId = outcome.ProductId }, statusCode: 409)
                : Results.Created($"/backoffice/products/{outcome.ProductId}", new { productId = outcome.ProductId });
        });
    }

    /// <summary>Toplu ürün rolü ataması: rol SALE | INGREDIENT | BOTH. Reçetesi olan bir ürün yalnız malzeme
    /// (INGREDIENT) yapılamaz; yalnız rolü gerçekten değişen ürünler güncellenir.</summary>
    private static async Task<IResult> SetRoleAsync(SetProductRoleRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return await RecipeEndpoints.Guarded(factory, scope.TenantId, ct, async () =>
        {
            // Both a successful normalization and a non-null result are required. From here on,
            // the normalized role is the value that is compared and stored.
            if (!ProductRoles.TryNormalize(request.Role, out var role) || role == null)
                return Invalid("Ürün rolü SALE, INGREDIENT veya BOTH olmalıdır.", "INVALID_PRODUCT_ROLE");
            // A null list counts as empty, and blank ids are dropped. The rest are trimmed and
            // deduplicated ordinally, so [" a", "a", ""] becomes ["a"].
            var ids = (request.ProductIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim())
                .Distinct(StringComparer.Ordinal).ToArray();
            // A request containing only whitespace ids also ends here with 400.
            if (ids.Length == 0) return Invalid("En az bir ürün seçin.", "PRODUCT_IDS_REQUIRED");
            if (ids.Length > MaxRoleBatch) return Invalid($"Tek seferde en çok {MaxRoleBatch} ürün güncellenebilir.", "TOO_MANY_PRODUCTS");
            using var conn = factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction();
            // The existence check runs inside the transaction. Because ids are distinct, a count
            // mismatch means at least one id is missing, deleted or belongs to another tenant.
            // That case rolls back with 404 before any write.
            var exists = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM products WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL",
                new { scope.TenantId, Ids = ids }, tx, cancellationToken: ct)))
                .ToHashSet(StringComparer.Ordinal);
            if (exists.Count != ids.Length)
            {
                tx.Rollback();
                return Results.Json(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }, statusCode: 404);
            }
            // Reçetesi olan bir ürün yalnız malzeme (INGREDIENT) olamaz — "Hem satılık hem malzeme" (BOTH) seçilmeli.
            if (role == "INGREDIENT")
            {
                // Only products that are not semi-finished and have an active recipe block the
                // change. The error message names at most the first five of them in alphabetical
                // order.
                var withRecipe = (await conn.QueryAsync<string>(new CommandDefinition("""
                    SELECT p.name FROM products p
                     WHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.is_semi_finished=0
                       AND EXISTS (SELECT 1 FROM restaurant_recipes r
                                    WHERE r.tenant_id=p.tenant_id AND r.product_id=p.id AND r.is_active=1 AND r.deleted_at IS NULL)
                     ORDER BY p.name
                    """, new { scope.TenantId, Ids = ids }, tx, cancellationToken: ct))).ToList();
                if (withRecipe.Count > 0)
                {
                    tx.Rollback();
                    return Invalid("Reçetesi olan ürün yalnız malzeme yapılamaz: " + string.Join(", ", withRecipe.Take(5)) +
                        ". \"Hem satılık hem malzeme\" seçin.", "PRODUCT_HAS_RECIPE");
                }
            }
            // One timestamp is used for updated_at, the audit row id and its created_at.
            var now = clock.GetUtcNow();
            // Only rows whose role actually differs are touched, so updated can be less than
            // ids.Length. For example, 3 ids with one already BOTH and role BOTH gives updated 2,
            // and it is 0 when all already match.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE products SET product_role=@Role, updated_at=@Now WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL AND product_role<>@Role",
                new { Role = role, Now = now, scope.TenantId, Ids = ids }, tx, cancellationToken: ct));
            // One audit row per request, not per product. entity_id is the first id, the role and
            // full id list go into new_value as JSON, and the row is written even when updated is
            // 0. created_at is stored as an ISO 8601 round-trip string.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO audit_logs (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)
                VALUES (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'product.role.change', 'product', @EntityId, @Detail, @Now)
                """, new
            {
                Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                EntityId = ids[0],
                Detail = System.Text.Json.JsonSerializer.Serialize(new { role, productIds = ids }),
                Now = now.ToString("O")
            }, tx, cancellationToken: ct));
            // Commits only after both the update and the audit insert succeed. If an exception
            // occurs earlier, the using disposes the transaction uncommitted.
            tx.Commit();
            return Results.Ok(new { role, updated });
        });
    }

    /// <summary>
    /// Error bodies share the shape { error, code }, matching the 404 and 409 responses above.
    /// </summary>
    private static IResult Invalid(string message, string code) =>
        Results.Json(new { error = message, code }, statusCode: 400);
}
