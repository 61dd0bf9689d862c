/*
 * Reads one tenant's categories, products and modifier tables through Dapper and reshapes the rows
 * into anonymous objects for serialization. BuildCatalogAsync returns categories and products.
 * BuildOptionsAsync returns modifier groups with their options nested inside, plus product and
 * category assignments and per-product group modes. It returns null when the group query throws.
 * Each method opens and disposes its own connection. Integer amounts are divided by 100 and
 * written as invariant "0.00" strings, and boolean columns come back as numbers that are compared
 * with zero.
 */
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// Yerel kategori/ürün tablolarından Super API import payload'ını üretir (backend v5.3).
/// priceKurus → decimal TL string (backend toNumberSafe bekliyor).
/// </summary>
public sealed class LoyaltyCatalogExporter
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies the SQL fragment that turns a boolean column into a number, so every flag maps onto
    /// a long property whatever the database.
    /// </summary>
    private readonly SqlDialect _dialect;

    public LoyaltyCatalogExporter(IDbConnectionFactory factory, SqlDialect dialect)
    { _factory = factory; _dialect = dialect; }

    /// <summary>{categories:[...], products:[...]} — ParentCategoryId immediate parent.</summary>
    public async Task<object> BuildCatalogAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        // Opened once so that all of the method's queries run on the same open connection.
        conn.Open();
        // Soft-deleted categories are excluded and the list is ordered by name; ParentId stays
        // null for top-level categories.
        var categories = (await conn.QueryAsync<CategoryRow>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, parent_id AS ParentId FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY name",
            new { TenantId = tenantId }, cancellationToken: ct))).ToList();
        // Products are not filtered on deleted_at, so deleted products are still exported, with
        // IsDeleted computed as 1.
        var products = (await conn.QueryAsync<ProductRow>(new CommandDefinition(
            $"SELECT id AS Id, stock_code AS Sku, name AS Name, category_id AS CategoryId, sale_price AS SalePrice,\r\n       {_dialect.BoolAsInt.Invoke("is_active")} AS IsActive,\r\n       CASE WHEN deleted_at IS NULL THEN 0 ELSE 1 END AS IsDeleted\r\nFROM products WHERE tenant_id=@TenantId ORDER BY name",
            new { TenantId = tenantId }, cancellationToken: ct))).ToList();

        // Example: SalePrice 12345 becomes 123.45m and the string "123.45", and 5 becomes "0.05".
        // isActive is true only when is_active is nonzero and the row is not deleted, so a deleted
        // product is sent as inactive rather than left out.
        return new { categories = categories.Select(c => new { id = c.Id, name = c.Name, parentCategoryId = c.ParentId }).ToList(),
                     products = products.Select(p => new { id = p.Id, sku = p.Sku, name = p.Name, categoryId = p.CategoryId,
                         priceKurus = (p.SalePrice / 100m).ToString("0.00", CultureInfo.InvariantCulture), isActive = p.IsActive != 0 && p.IsDeleted == 0 }).ToList() };
    }

    /// <summary>v2 modifier ağacı (restaurant_modifier_*); tablolar yoksa null.</summary>
    public async Task<object?> BuildOptionsAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        List<GroupRow> groups;
        List<OptionRow> options;
        List<AssignRow> productAssign, categoryAssign;
        List<ModeRow> modes;
        // Only the group query is guarded: any exception there, such as the tables not existing
        // yet, makes the method return null. Exceptions from the later queries propagate to the
        // caller.
        try
        {
            groups = (await conn.QueryAsync<GroupRow>(new CommandDefinition(
                $"SELECT id AS Id, name AS Name, selection_type AS SelectionType, min_selection AS MinSelection,\r\n       max_selection AS MaxSelection, tier AS Tier, {_dialect.BoolAsInt.Invoke("is_global")} AS IsGlobal,\r\n       sort_order AS SortOrder, {_dialect.BoolAsInt.Invoke("is_active")} AS IsActive\r\nFROM restaurant_modifier_groups WHERE tenant_id=@TenantId AND deleted_at IS NULL\r\nORDER BY tier, sort_order, name",
                new { TenantId = tenantId }, cancellationToken: ct))).ToList();
        }
        catch { return null; } //tablolar yok (pre-migration)
        // Options are ordered by sort_order then name. GroupBy below keeps this source order
        // inside each group's list.
        options = (await conn.QueryAsync<OptionRow>(new CommandDefinition(
            $"SELECT id AS Id, group_id AS GroupId, name AS Name, price_delta AS PriceDelta,\r\n       {_dialect.BoolAsInt.Invoke("is_default")} AS IsDefault, sort_order AS SortOrder, {_dialect.BoolAsInt.Invoke("is_active")} AS IsActive\r\nFROM restaurant_modifier_options WHERE tenant_id=@TenantId AND deleted_at IS NULL\r\nORDER BY sort_order, name",
            new { TenantId = tenantId }, cancellationToken: ct))).ToList();
        // Assignment rows have no deleted_at filter. OwnerId holds the product id here and the
        // category id in the next query, so one row type serves both.
        productAssign = (await conn.QueryAsync<AssignRow>(new CommandDefinition(
            "SELECT product_id AS OwnerId, group_id AS GroupId, sort_order AS SortOrder FROM restaurant_product_modifier_groups WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct))).ToList();
        categoryAssign = (await conn.QueryAsync<AssignRow>(new CommandDefinition(
            "SELECT category_id AS OwnerId, group_id AS GroupId, sort_order AS SortOrder FROM restaurant_category_modifier_groups WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct))).ToList();
        modes = (await conn.QueryAsync<ModeRow>(new CommandDefinition(
            "SELECT product_id AS ProductId, groups_mode AS Mode FROM restaurant_product_modifier_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct))).ToList();

        // Options are indexed by group id with ordinal comparison. Only the exported groups are
        // iterated, so options whose group was deleted or does not exist are dropped from the
        // output.
        var byGroup = options.GroupBy(o => o.GroupId).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // Any selection_type other than "multiple" is sent as "single". A null MaxSelection stays
        // null. A group with no options gets an empty list. Example: a priceDelta of -250 is
        // written as "-2.50".
        return new
        {
            v2 = true,
            groups = groups.Select(g => new
            {
                id = g.Id, name = g.Name,
                selectionType = g.SelectionType == "multiple" ? "multiple" : "single",
                minSelection = (int)g.MinSelection,
                maxSelection = g.MaxSelection is { } mx ? (int?)mx : null,
                tier = (int)g.Tier, isGlobal = g.IsGlobal != 0, sortOrder = (int)g.SortOrder, isActive = g.IsActive != 0,
                options = (byGroup.TryGetValue(g.Id, out var os) ? os : new List<OptionRow>()).Select(o => new
                {
                    id = o.Id, name = o.Name,
                    priceDelta = (o.PriceDelta / 100m).ToString("0.00", CultureInfo.InvariantCulture),
                    isDefault = o.IsDefault != 0, sortOrder = (int)o.SortOrder, isActive = o.IsActive != 0,
                }).ToList(),
            }).ToList(),
            productAssignments = productAssign.Select(a => new { productId = a.OwnerId, groupId = a.GroupId, sortOrder = (int)a.SortOrder }).ToList(),
            categoryAssignments = categoryAssign.Select(a => new { categoryId = a.OwnerId, groupId = a.GroupId, sortOrder = (int)a.SortOrder }).ToList(),
            productGroupSettings = modes.Select(m => new { productId = m.ProductId, groupsMode = m.Mode }).ToList(),
        };
    }

    /// <summary>
    /// Dapper mapping targets whose property names match the AS aliases used in the queries above.
    /// </summary>
    private sealed class CategoryRow { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string? ParentId { get; set; } }
    private sealed class ProductRow { public string Id { get; set; } = ""; public string Sku { get; set; } = ""; public string Name { get; set; } = ""; public string? CategoryId { get; set; } public long SalePrice { get; set; } public long IsActive { get; set; } public long IsDeleted { get; set; } }
    private sealed class GroupRow { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string SelectionType { get; set; } = "single"; public long MinSelection { get; set; } public long? MaxSelection { get; set; } public long Tier { get; set; } = 2; public long IsGlobal { get; set; } public long SortOrder { get; set; } public long IsActive { get; set; } = 1; }
    private sealed class OptionRow { public string Id { get; set; } = ""; public string GroupId { get; set; } = ""; public string Name { get; set; } = ""; public long PriceDelta { get; set; } public long IsDefault { get; set; } public long SortOrder { get; set; } public long IsActive { get; set; } = 1; }
    private sealed class AssignRow { public string OwnerId { get; set; } = ""; public string GroupId { get; set; } = ""; public long SortOrder { get; set; } }
    private sealed class ModeRow { public string ProductId { get; set; } = ""; public string Mode { get; set; } = "inherit"; }
}
