/*
 * Builds one flat key-to-value map for label binding, all on the caller's connection and optional
 * transaction. The product query runs first and decides the path. With no product, the sample
 * fields are added and returned without further queries. Otherwise the product barcode, the
 * optional variant and the latest applied campaign item are read in that order. Later steps may
 * overwrite the sale price set earlier, and the campaign step reads that final price to derive the
 * old price and discount.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Products;

/// <summary>
/// Etiket şablonlarının bağlama anahtarları (<c>product.*</c>, <c>variant.*</c>, <c>campaign.*</c>,
/// <c>computed.*</c>, <c>system.*</c>) için ürün verisini okur. Ürün verilmezse ya da bulunamazsa
/// önizlemenin kullandığı örnek ürün alanları döner.
/// </summary>
public static class ProductDataResolver
{
    /// <summary>
    /// The product.name value written by AddSample.
    /// </summary>
    public const string SampleProductName = "Örnek Ürün";

    public static async Task<IReadOnlyDictionary<string, object?>> ResolveAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        string? productId,
        string? variantId,
        DateTimeOffset now,
        CancellationToken ct,
        IAppDataPaths? appDataPaths = null)
    {
        // Keys compare ordinally, so binding keys are case-sensitive. system.printDate is set
        // before any branch, so even sample output carries it, formatted as the calendar day in
        // now's own offset.
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["system.printDate"] = now.ToString("yyyy-MM-dd"),
        };

        // A null productId skips the query entirely. The LEFT JOIN keeps the product when no
        // branch price exists, and COALESCE then falls back from the current branch's price to the
        // product's own sale price. Rows of other tenants and soft-deleted rows never match.
        var product = productId is null ? null : await conn.QuerySingleOrDefaultAsync<ProductRow>(new CommandDefinition(
            """
            SELECT p.name AS "Name", COALESCE(bp.sale_price, p.sale_price) AS "SalePrice",
                   p.image_path AS "ImagePath", CAST(p.updated_at AS TEXT) AS "UpdatedAt"
              FROM products p
              LEFT JOIN branch_prices bp ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id
                   AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
             WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL
            """, new { ProductId = productId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));

        // Taken both when no id was given and when the id does not resolve (deleted, other tenant,
        // unknown). In that case variantId is ignored.
        if (product is null)
        {
            AddSample(fields);
            return fields;
        }

        fields["product.name"] = product.Name;
        fields["product.salePrice"] = product.SalePrice;
        fields["product.lastUpdatedAt"] = product.UpdatedAt;
        // Left out when empty, so a template sees the key absent rather than an empty path.
        if (!string.IsNullOrEmpty(product.ImagePath))
            fields["product.imagePath"] = product.ImagePath;
        // Only product-level barcodes (variant_id IS NULL) count, with the primary one first and
        // then the oldest. The key is always written, holding null when the product has no
        // barcode.
        fields["product.primaryBarcode"] = await conn.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(
            """
            SELECT barcode FROM product_barcodes
             WHERE product_id=@ProductId AND tenant_id=@TenantId AND variant_id IS NULL AND deleted_at IS NULL
             ORDER BY is_primary DESC, created_at
             LIMIT 1
            """, new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));

        // Reached only for a found product. The variant must belong to that product and tenant, or
        // all variant.* keys stay unset.
        if (variantId is not null)
        {
            var variant = await conn.QuerySingleOrDefaultAsync<VariantRow>(new CommandDefinition(
                """
                SELECT v.color AS "Color", v.size AS "Size", v.variant_sku AS "Sku", v.sale_price AS "SalePrice",
                       (SELECT pb.barcode FROM product_barcodes pb
                         WHERE pb.variant_id=v.id AND pb.tenant_id=v.tenant_id AND pb.deleted_at IS NULL
                         ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS "Barcode"
                  FROM product_variants v
                 WHERE v.id=@VariantId AND v.product_id=@ProductId AND v.tenant_id=@TenantId AND v.deleted_at IS NULL
                """, new { VariantId = variantId, ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
            if (variant is not null)
            {
                fields["variant.color"] = variant.Color;
                fields["variant.size"] = variant.Size;
                fields["variant.sku"] = variant.Sku;
                fields["variant.barcode"] = variant.Barcode;
                // A variant price replaces the branch or product price only when it is not null.
                // For example, a branch price of 2000 and a variant price of 2200 bind 2200.
                if (variant.SalePrice is { } variantPrice)
                    fields["product.salePrice"] = variantPrice;
            }
        }

        // Uygulanmış, geri alınmamış aktif kampanya kalemi: kampanya öncesi fiyat eski fiyattır.
        var campaign = await conn.QueryFirstOrDefaultAsync<CampaignRow>(new CommandDefinition(
            """
            SELECT i.pre_campaign_price AS "PreCampaignPrice",
                   CAST(c.starts_at AS TEXT) AS "StartsAt", CAST(c.ends_at AS TEXT) AS "EndsAt"
              FROM price_campaign_items i
              JOIN price_campaigns c ON c.id=i.campaign_id AND c.tenant_id=i.tenant_id
             WHERE i.tenant_id=@TenantId AND i.product_id=@ProductId
               AND (i.variant_id IS NULL OR i.variant_id=@VariantId)
               AND (i.branch_id IS NULL OR i.branch_id=@BranchId)
               AND i.applied_at IS NOT NULL AND i.reverted_at IS NULL AND c.status='ACTIVE'
             ORDER BY i.applied_at DESC
             LIMIT 1
            """, new { ProductId = productId, VariantId = variantId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        // Always written for a real product. Without a variant, @VariantId is null, so only items
        // with variant_id IS NULL match. Among the matching items, which may be branch-wide or for
        // this branch, the most recently applied one wins.
        fields["campaign.active"] = campaign is not null;
        if (campaign is not null)
        {
            fields["campaign.startDate"] = campaign.StartsAt;
            fields["campaign.endDate"] = campaign.EndsAt;
            // The sale price is always stored as a boxed long here, so this unboxes it. The old
            // price and discount appear only when the pre-campaign price is strictly higher.
            var sale = fields["product.salePrice"] as long?;
            if (campaign.PreCampaignPrice is { } old && sale is { } s && old > s)
            {
                fields["product.oldPrice"] = old;
                // Casting to decimal avoids integer division. With old 2500 and sale 2000:
                // 500/2500*100 = 20. With old 3000 and sale 1999: 1001/3000*100 = 33.37, which
                // rounds to 33.
                fields["computed.discountPercent"] = Math.Round((decimal)(old - s) / old * 100, 0, MidpointRounding.AwayFromZero);
            }
        }

        return fields;
    }

    /// <summary>
    /// Covers only the product, barcode, price, campaign flag and variant keys. It sets no image,
    /// old price or discount. The price is a long, matching the type of a real price.
    /// </summary>
    private static void AddSample(Dictionary<string, object?> fields)
    {
        fields["product.name"] = SampleProductName;
        fields["product.primaryBarcode"] = "8690000000005";
        fields["product.salePrice"] = 2_500L;
        fields["campaign.active"] = false;
        fields["variant.color"] = "Siyah";
        fields["variant.size"] = "M";
        fields["variant.sku"] = "ORN-001-M";
        fields["variant.barcode"] = "8690000000012";
    }

    /// <summary>
    /// Filled by Dapper from the quoted column aliases. SalePrice is non-null because the COALESCE
    /// result is mapped into it.
    /// </summary>
    private sealed class ProductRow
    {
        public string Name { get; set; } = string.Empty;
        public long SalePrice { get; set; }
        public string? ImagePath { get; set; }
        public string? UpdatedAt { get; set; }
    }

    /// <summary>
    /// SalePrice is nullable so that a variant without its own price leaves the product price in
    /// place.
    /// </summary>
    private sealed class VariantRow
    {
        public string? Color { get; set; }
        public string? Size { get; set; }
        public string? Sku { get; set; }
        public long? SalePrice { get; set; }
        public string? Barcode { get; set; }
    }

    /// <summary>
    /// All members are nullable, and a null pre-campaign price skips the old-price and discount
    /// keys.
    /// </summary>
    private sealed class CampaignRow
    {
        public long? PreCampaignPrice { get; set; }
        public string? StartsAt { get; set; }
        public string? EndsAt { get; set; }
    }
}
