/*
 * Gives a sale line the variant's own sale price when the line has no manual price. ApplyAsync
 * first checks whether any line qualifies. It then loads the matching variant prices with one
 * query through LoadOwnPricesAsync and returns copies of the qualifying lines with
 * UnitPriceOverride set. All other lines keep their value, and when nothing qualifies the input
 * list itself is returned.
 */
using Dapper;
using System.Data;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

internal static class VariantLinePricing
{
    public static async Task<IReadOnlyDictionary<string, (string ProductId, long SalePrice)>> LoadOwnPricesAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId,
        IEnumerable<string> variantIds, CancellationToken ct)
    {
        // Empty ids are dropped and duplicates removed. Dapper expands the array into the IN list.
        var ids = variantIds.Where(v => !string.IsNullOrEmpty(v)).Select(v => v!).Distinct(StringComparer.Ordinal).ToArray();
        var result = new Dictionary<string, (string ProductId, long SalePrice)>(StringComparer.Ordinal);
        // With no ids, no query is sent at all, which avoids an empty IN list.
        if (ids.Length == 0) return result;

        // Soft-deleted variants and variants without their own sale_price are left out, so their
        // lines keep whatever price they already had.
        var rows = await conn.QueryAsync<VariantPriceRow>(new CommandDefinition(
            """
            SELECT id AS "Id", product_id AS "ProductId", sale_price AS "SalePrice"
              FROM product_variants
             WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL AND sale_price IS NOT NULL
            """,
            new { TenantId = tenantId, Ids = ids }, tx, cancellationToken: ct));
        foreach (var r in rows)
            result[r.Id] = (r.ProductId, r.SalePrice);
        return result;
    }

    public static async Task<IReadOnlyList<CreateSaleLine>> ApplyAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId,
        IReadOnlyList<CreateSaleLine> lines, CancellationToken ct)
    {
        // This is a quick exit when every line either has a manual price or has no variant.
        if (!lines.Any(l => l.UnitPriceOverride is null && !string.IsNullOrEmpty(l.VariantId)))
            return lines;

        // Null VariantIds can get through this projection, but LoadOwnPricesAsync filters them
        // out.
        var prices = await LoadOwnPricesAsync(conn, tx, tenantId,
            lines.Where(l => l.UnitPriceOverride is null).Select(l => l.VariantId!), ct);
        if (prices.Count == 0) return lines;

        return lines.Select(line =>
        {
            // A price is used only when the variant belongs to the line's product. A variant id
            // paired with a different product is left as it is.
            if (line.UnitPriceOverride is not null
                || string.IsNullOrEmpty(line.VariantId)
                || !prices.TryGetValue(line.VariantId, out var own)
                || !string.Equals(own.ProductId, line.ProductId, StringComparison.Ordinal))
                return line;
            // The record is copied with `with`, so the caller's line objects are not changed.
            return line with { UnitPriceOverride = new MoneyMinor(own.SalePrice) };
        }).ToList();
    }

    /// <summary>
    /// Dapper fills this class by matching the quoted column aliases in the query.
    /// </summary>
    private sealed class VariantPriceRow
    {
        public string Id { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public long SalePrice { get; set; }
    }
}
