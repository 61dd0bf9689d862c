/*
 * Reads the sellable product catalog for one tenant and branch and builds the match list used by
 * order text resolution. LoadProductsAsync runs one query that drops deleted, inactive, misc,
 * semi-finished and ingredient products and left-joins branch prices, optionally limited to a set
 * of ids. LoadMatchablesAsync calls it with no id filter, reads the tenant's aliases in a second
 * query and attaches them by product id.
 */
using System.Data;
using Dapper;
using Drabeno.Sync.Contracts;

namespace Drabeno.LocalCore.Ordering;

/// <summary>Sipariş için okunan ürün satırı; şube fiyatı varsa o geçerlidir.</summary>
public sealed record OrderingProductRow(
    string id, string name, string short_name, string category_id, string unit,
    long is_weighted, long vat_rate_bp, string tax_mode, long product_price, long? branch_price)
{
    /// <summary>
    /// Example: product_price 1500 with no branch_prices row gives a null branch_price through the
    /// left join and so 1500; a branch row of 1400 gives 1400.
    /// </summary>
    public long EffectivePrice => branch_price ?? product_price;

    /// <summary>
    /// A product counts as measured if it is flagged weighted or its unit is a measured unit by
    /// QrSelfOrderLimits.
    /// </summary>
    public bool IsMeasured => is_weighted != 0 || QrSelfOrderLimits.IsMeasuredUnit(unit);
}

/// <summary>
/// Ürün kataloğu okumaları.
/// Kurallar: misc/yarı-mamul/hammadde elenir; şube fiyatı için branch_prices satırı yoksa
/// ürün fiyatı geçerlidir.
/// </summary>
public static class OrderingCatalog
{
    /// <summary>
    /// Aktif, geçerli ürünler. <paramref name="onlyIds"/> null değilse yalnız o id'ler.
    /// </summary>
    public static async Task<List<OrderingProductRow>> LoadProductsAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId,
        IReadOnlyCollection<string>? onlyIds, CancellationToken ct)
    {
        // A non-null but empty id set can match nothing, so it returns without querying; null
        // means no id filter.
        if (onlyIds != null && onlyIds.Count == 0) return [];
        // The only interpolated text is this fixed fragment; the ids travel as a parameter that
        // Dapper expands into the IN list.
        var idPart = onlyIds == null ? string.Empty : " AND p.id IN @Ids";
        var sql = $"""
            SELECT p.id, p.name, p.short_name, p.category_id, p.unit, p.is_weighted, p.vat_rate_bp, p.tax_mode,
                   p.sale_price AS product_price, bp.sale_price AS branch_price
              FROM products p
              LEFT JOIN branch_prices bp ON bp.product_id=p.id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
               AND p.is_misc_product = 0 AND p.is_semi_finished = 0 AND p.product_role <> 'INGREDIENT'{idPart}
             ORDER BY p.name, p.id
            """;
        // Dapper maps columns to the record's constructor parameters by name, which is why the
        // record uses the snake_case column names.
        var rows = await conn.QueryAsync<OrderingProductRow>(
            new CommandDefinition(sql, new { TenantId = tenantId, BranchId = branchId, Ids = onlyIds?.ToArray() }, tx,
                cancellationToken: ct));
        return [.. rows];
    }

    /// <summary>
    /// Çözüm motoru için eşleştirilebilir ürünler: <see cref="LoadProductsAsync"/> ile aynı kurallar,
    /// takma adlarıyla birlikte (tenant geneli).
    /// </summary>
    public static async Task<List<MatchableProduct>> LoadMatchablesAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, CancellationToken ct)
    {
        var products = await LoadProductsAsync(conn, tx, tenantId, branchId, null, ct);
        // Aliases are read for the whole tenant with no branch filter; rows for products the first
        // query dropped are never used.
        var aliasRows = await conn.QueryAsync<(string ProductId, string Alias)>(
            new CommandDefinition(
                "SELECT product_id, alias FROM product_aliases WHERE tenant_id=@TenantId",
                new { TenantId = tenantId }, tx, cancellationToken: ct));
        // Grouped with ordinal comparison to match the product ids exactly; a product with no
        // alias rows gets an empty array below.
        var aliases = aliasRows
            .GroupBy(a => a.ProductId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(a => a.Alias).ToList(), StringComparer.Ordinal);
        // Keeps the name-then-id order of the product query.
        return [.. products.Select(p => new MatchableProduct(
            p.id, p.name, p.short_name,
            aliases.TryGetValue(p.id, out var a) ? a : Array.Empty<string>()))];
    }

}
