/*
 * Returns the price overrides that differ from each product's stored second sale price, fetching
 * those prices in one tenant-scoped query.
 */
using Dapper;
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Sales;

public static class SecondSalePriceGuard {
    /// <summary>Override fiyatı, ürünün <c>second_sale_price</c> değerine eşit olmayan
    /// kalemleri döndürür.</summary>
    public static async Task<IReadOnlyList<(string ProductId, long Price)>> ExceptSecondPricesAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope,
        IReadOnlyCollection<(string ProductId, long Price)> overrides,
        CancellationToken ct) {
        // An empty input returns at once, with no database round trip.
        if (overrides.Count == 0) {
            return Array.Empty<(string, long)>();
        }

        // Duplicate product ids are queried once; ordinal comparison matches the dictionary
        // lookup.
        var productIds = overrides.Select(o => o.ProductId).Distinct(StringComparer.Ordinal).ToList();
        var secondPrices = (await conn.QueryAsync<(string Id, long SecondSalePrice)>(new CommandDefinition(
            """
SELECT id, second_sale_price FROM products
 WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL AND second_sale_price IS NOT NULL
""", new { scope.TenantId, Ids = productIds }, cancellationToken: ct)))
            .ToDictionary(r => r.Id, r => r.SecondSalePrice, StringComparer.Ordinal);

        // A product with second price 500 overridden at 500 is dropped, and one overridden at 450
        // is kept; products absent from the query result are kept.
        return overrides.Where(o =>
            !(secondPrices.TryGetValue(o.ProductId, out var sp) && sp == o.Price)).ToList();
    }
}
