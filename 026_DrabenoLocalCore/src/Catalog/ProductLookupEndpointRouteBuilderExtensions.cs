/*
 * Registers three GET endpoints that look up a product by barcode, by scale PLU, or as the
 * tenant's Muhtelif Ürün, and all three require the product.view policy. Each handler builds an
 * AuthenticatedScope from the caller's claims. The tenant, branch and warehouse in that scope are
 * used to filter the query and to choose the branch price and stock. Each handler opens its own
 * connection from the factory and runs one Dapper query. It returns the dynamic row as 200 or a
 * 404 with a Turkish message. The method must be called on the app at startup and returns the same
 * app.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// POS ürün arama yolları: barkod ve tartı PLU'su (eşleşme ürünün kendi <c>scale_plu</c> alanında
/// ya da etkin tartı atama satırlarında). PLU, boşlukları ve baştaki sıfırları kırpılarak
/// karşılaştırılır.
/// </summary>
public static class ProductLookupEndpointRouteBuilderExtensions
{
    /// <summary>Ürün arama uçlarını kaydeder.</summary>
    public static WebApplication MapProductLookupEndpoints(this WebApplication app)
    {
        // Barkod ile arama — varyant, şube fiyatı ve paket adedi dahil.
        app.MapGet("/products/by-barcode/{barcode}", async (string barcode, ClaimsPrincipal user, IDbConnectionFactory f, SqlDialect d) =>
        {
            // The tenant, branch and warehouse come from the claims, not the route, so a caller
            // only reaches rows of its own scope.
            var s = AuthenticatedScope.From(user);
            // The using disposes the connection when the handler returns, on both the 200 and 404
            // paths.
            using var conn = f.Create();
            conn.Open();
            // The sale price falls back from variant to branch to product. With variant 15, branch
            // 12 and product 10 the result is 15. With no variant row it is 12, and with neither
            // it is 10. Stock sums stock_snapshots for the scope's branch and warehouse, or 0 if
            // there are none. A barcode with no variant gets '' for its variant fields and 1 for
            // variant_is_active. has_variants is 1 if the product has any active, non-deleted
            // variant.
            string sql =
                "SELECT p.id, p.name, p.unit, p.is_weighted, p.vat_rate_bp, p.tax_mode, p.purchase_price," +
                "       " + d.Coalesce + "(v.sale_price, bp.sale_price, p.sale_price) AS sale_price," +
                "       p.second_sale_price," +
                "       COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss" +
                "                  WHERE ss.product_id=p.id AND ss.tenant_id=p.tenant_id" +
                "                    AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId), 0) AS stock_quantity," +
                "       " + d.Coalesce + "(b.variant_id, '') AS variant_id," +
                "       " + d.Coalesce + "(v.color, '') AS variant_color," +
                "       " + d.Coalesce + "(v.size, '') AS variant_size," +
                "       " + d.Coalesce + "(v.is_active, 1) AS variant_is_active," +
                "       b.pack_size AS pack_size," +
                "       CASE WHEN EXISTS (SELECT 1 FROM product_variants hv" +
                "                    WHERE hv.tenant_id=p.tenant_id AND hv.product_id=p.id" +
                "                      AND hv.deleted_at IS NULL AND hv.is_active=1) THEN 1 ELSE 0 END AS has_variants" +
                " FROM product_barcodes b" +
                " JOIN products p ON p.id = b.product_id AND p.tenant_id=@TenantId AND p.is_active AND p.deleted_at IS NULL" +
                // Varyantlı barkodda fiyat önce varyanttan gelir.
                " LEFT JOIN product_variants v ON v.id = b.variant_id AND v.tenant_id = b.tenant_id AND v.deleted_at IS NULL" +
                " LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.tenant_id=p.tenant_id" +
                "                          AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL" +
                " WHERE b.tenant_id = @TenantId AND b.barcode = @Barcode AND b.deleted_at IS NULL";
            // QuerySingleOrDefaultAsync returns null when nothing matches and throws when the
            // joins yield more than one row.
            dynamic? row = await conn.QuerySingleOrDefaultAsync(sql, new { s.TenantId, s.BranchId, s.WarehouseId, Barcode = barcode });
            if (row is null)
            {
                // The errorCode lets the client tell a missing barcode apart from other failures.
                return Results.NotFound(new { message = "Ürün bulunamadı.", errorCode = "PRODUCT_NOT_FOUND" });
            }

            return Results.Ok(row);
        }).RequireAuthorization("product.view");

        // PLU ile arama: tartı atamasıyla eşleşen ürün, ürünün kendi PLU'suyla eşleşenden önce gelir.
        app.MapGet("/products/by-plu/{plu}", async (string plu, ClaimsPrincipal user, IDbConnectionFactory f, SqlDialect d) =>
        {
            var s = AuthenticatedScope.From(user);
            // The input is normalized like the stored PLUs. For example " 00123 " becomes "123",
            // "000" becomes "" and null becomes "".
            string key = (plu ?? string.Empty).Trim().TrimStart('0');
            // An empty or overlong key is answered with 404 without opening a connection.
            if (key.Length == 0 || key.Length > 32)
            {
                return Results.NotFound(new { message = "Bu PLU ile eşleşen ürün yok.", errorCode = "PRODUCT_NOT_FOUND" });
            }

            using var conn = f.Create();
            conn.Open();
            // A product matches if ltrim(...,'0') of its own scale_plu equals the key, so stored
            // "0123" matches "123". It also matches if an enabled assignment on a non-deleted
            // scale device has that PLU. Assignment matches sort first, then the oldest created_at
            // wins, and LIMIT 1 with QueryFirstOrDefault keeps one row. Price falls back from
            // branch to product only, with no variant.
            dynamic? row = await conn.QueryFirstOrDefaultAsync(
                "SELECT p.id, p.name, p.unit, p.is_weighted, p.vat_rate_bp, p.tax_mode, p.purchase_price," +
                "       " + d.Coalesce + "(bp.sale_price, p.sale_price) AS sale_price," +
                "       p.second_sale_price," +
                "       COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss" +
                "                  WHERE ss.product_id=p.id AND ss.tenant_id=p.tenant_id" +
                "                    AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId), 0) AS stock_quantity" +
                " FROM products p" +
                " LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.tenant_id=p.tenant_id" +
                "                          AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL" +
                " WHERE p.tenant_id = @TenantId AND p.is_active = 1 AND p.deleted_at IS NULL" +
                "   AND (ltrim(p.scale_plu, '0') = @Plu" +
                "        OR EXISTS (SELECT 1 FROM product_scale_assignments a" +
                "                     JOIN scale_devices sd ON sd.id = a.scale_id AND sd.deleted_at IS NULL" +
                "                    WHERE a.tenant_id = p.tenant_id AND a.product_id = p.id AND a.enabled = 1" +
                "                      AND ltrim(a.plu, '0') = @Plu))" +
                " ORDER BY CASE WHEN EXISTS (SELECT 1 FROM product_scale_assignments a2" +
                "                             JOIN scale_devices sd2 ON sd2.id = a2.scale_id AND sd2.deleted_at IS NULL" +
                "                            WHERE a2.tenant_id = p.tenant_id AND a2.product_id = p.id AND a2.enabled = 1" +
                "                              AND ltrim(a2.plu, '0') = @Plu) THEN 0 ELSE 1 END," +
                "          p.created_at" +
                " LIMIT 1",
                new { s.TenantId, s.BranchId, s.WarehouseId, Plu = key });
            // This 404 carries only a message and no errorCode field.
            return row is null
                ? Results.NotFound(new { message = "Bu PLU ile eşleşen ürün yok." })
                : (object)Results.Ok(row);
        }).RequireAuthorization("product.view");

        // Tenant'ın Muhtelif Ürün'ü (serbest satır).
        app.MapGet("/pos/misc-product", async (ClaimsPrincipal user, IDbConnectionFactory f, SqlDialect d) =>
        {
            var s = AuthenticatedScope.From(user);
            using var conn = f.Create();
            conn.Open();
            // The filter checks only is_misc_product and deleted_at, not is_active.
            // MiscProductSeed restores a soft-deleted misc product with is_active=1.
            string sql =
                "SELECT p.id, p.name, p.unit, p.is_weighted, p.vat_rate_bp, p.tax_mode, p.purchase_price," +
                "       " + d.Coalesce + "(bp.sale_price, p.sale_price) AS sale_price," +
                "       COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss" +
                "                  WHERE ss.product_id=p.id AND ss.tenant_id=p.tenant_id" +
                "                    AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId), 0) AS stock_quantity" +
                " FROM products p" +
                " LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.tenant_id=p.tenant_id" +
                "                          AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL" +
                " WHERE p.tenant_id = @TenantId AND p.is_misc_product AND p.deleted_at IS NULL";
            dynamic? row = await conn.QuerySingleOrDefaultAsync(sql, new { s.TenantId, s.BranchId, s.WarehouseId });
            // A 404 here means the tenant has no non-deleted misc product, for example before
            // MiscProductSeed has run for it.
            return row is null
                ? Results.NotFound(new { message = "Muhtelif ürün bulunamadı.", errorCode = "MISC_PRODUCT_NOT_FOUND" })
                : (object)Results.Ok(row);
        }).RequireAuthorization("product.view");

        // Returning the app lets endpoint registrations be chained.
        return app;
    }
}
