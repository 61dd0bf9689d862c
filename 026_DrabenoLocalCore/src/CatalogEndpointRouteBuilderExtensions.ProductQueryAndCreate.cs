/*
 * Supports the catalog endpoints. One SQL query reads scoped product rows, and image resolution
 * fills each row's image fields. A fingerprint is computed from aggregates over the catalog
 * tables, and a helper checks that tag against If-None-Match. A central-catalog barcode lookup is
 * exposed. Product creation validates the request and verifies any claimed central product ID
 * before a transaction opens, then hands the insert to a connection-level overload and commits or
 * rolls back on its outcome.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog.ImageMatching;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Drabeno.LocalCore.CentralCatalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Services.Catalog;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Returns product rows for the scope's tenant, priced for its branch and stocked for its
    /// warehouse, ordered by name. A null productId lists every non-deleted product, while a given
    /// productId narrows the result to that single product.
    /// </summary>
    private static async Task<List<CatalogProductRow>> QueryCatalogProductRowsAsync(
        IDbConnection conn,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string? productId,
        CancellationToken ct)
    {
        // Varyant araması: varyant renk/beden/SKU ve varyant barkodları boşlukla birleştirilir;
        // agregasyon fonksiyonu SQL lehçesine göre seçilir.
        string variantSearchExpr = "COALESCE((SELECT " + dialect.GroupConcat("vs.color || ' ' || vs.size || ' ' || COALESCE(vs.variant_sku, '')") + "            FROM product_variants vs"
            + "           WHERE vs.tenant_id=p.tenant_id AND vs.product_id=p.id AND vs.deleted_at IS NULL), '') || ' ' || COALESCE((SELECT " + dialect.GroupConcat("vb.barcode") + "            FROM product_barcodes vb"
            + "           WHERE vb.tenant_id=p.tenant_id AND vb.product_id=p.id AND vb.deleted_at IS NULL), '')";
        // Online placeholders are hidden only in the full listing; asking for an id directly
        // returns the product even when it is a placeholder, though soft-deleted products stay
        // excluded in both cases.
        var onlyCatalogRows = productId is null ? " AND p.is_online_placeholder=0" : " AND p.id=@ProductId";
        // The primary barcode is the is_primary one, or else the oldest live barcode; the branch
        // price overrides the product sale price when a branch_prices row exists; the LEFT JOIN on
        // categories keeps uncategorised products with a null CategoryName.
        var sql = $@"SELECT p.id AS ""Id"",
       p.name AS ""Name"",
       p.category_id AS ""CategoryId"",
       c.name AS ""CategoryName"",
       p.unit AS ""Unit"",
       p.is_weighted AS ""IsWeighted"",
       p.scale_plu AS ""ScalePlu"",
       (SELECT pb.barcode
          FROM product_barcodes pb
         WHERE pb.tenant_id=p.tenant_id
           AND pb.product_id=p.id
           AND pb.deleted_at IS NULL
         ORDER BY pb.is_primary DESC, pb.created_at
         LIMIT 1) AS ""PrimaryBarcode"",
       p.purchase_price AS ""PurchasePrice"",
       COALESCE(bp.sale_price, p.sale_price) AS ""SalePrice"",
       p.vat_rate_bp AS ""VatRateBp"",
       p.tax_mode AS ""TaxMode"",
       p.is_active AS ""IsActive"",
       p.critical_stock AS ""CriticalStock"",
       -- Ürün toplam stoğu = varyant bakiyelerinin SUM'ı (variant_id='' dahil).
       -- LEFT JOIN yerine korelasyon subquery: aksi halde varyant başına satır çoğalırdı.
       COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss
                  WHERE ss.tenant_id=p.tenant_id AND ss.product_id=p.id
                    AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId), 0) AS ""StockQuantity"",
       p.second_sale_price AS ""SecondSalePrice"",
       CAST(p.expiry_date AS TEXT) AS ""ExpiryDate"",
       p.stock_code AS ""StockCode"",
       p.image_path AS ""ImagePath"",
       p.is_domestic AS ""IsDomestic"",
       {variantSearchExpr} AS ""VariantSearch"",
       CASE WHEN EXISTS (SELECT 1 FROM product_variants hv
                         WHERE hv.tenant_id=p.tenant_id AND hv.product_id=p.id
                           AND hv.deleted_at IS NULL AND hv.is_active=1) THEN 1 ELSE 0 END AS ""HasVariants"",
       p.row_version AS ""RowVersion"",
       p.product_role AS ""ProductRole""
  FROM products p
  LEFT JOIN categories c
    ON c.id=p.category_id
   AND c.tenant_id=p.tenant_id
   AND c.deleted_at IS NULL
  LEFT JOIN branch_prices bp
    ON bp.product_id=p.id
   AND bp.tenant_id=p.tenant_id
   AND bp.branch_id=@BranchId
   AND bp.deleted_at IS NULL
 WHERE p.tenant_id=@TenantId
   AND p.deleted_at IS NULL{onlyCatalogRows}
 ORDER BY p.name";

        // Property names match the @TenantId, @BranchId, @WarehouseId and @ProductId placeholders;
        // ProductId is passed even when null because the SQL then simply does not reference it.
        var args = new { scope.TenantId, scope.BranchId, scope.WarehouseId, ProductId = productId };
        return await conn.QueryListSafeAsync<CatalogProductRow>(new CommandDefinition(sql, args, cancellationToken: ct));
    }

    /// <summary>
    /// Both image indexes are awaited before the loop, so the resolver runs only after both have
    /// loaded; every row then has ResolvedImagePath and ImageSource overwritten with the resolver's
    /// result for its name and stored path.
    /// </summary>
    private static async Task ResolveProductImagesAsync(
        IReadOnlyList<CatalogProductRow> rows,
        ProductImageCatalogIndex catalogIndex,
        LocalProductImageIndex localImageIndex,
        ProductImageResolver imageResolver,
        CancellationToken ct)
    {
        await catalogIndex.EnsureLoadedAsync(ct);
        await localImageIndex.EnsureLoadedAsync(ct);
        foreach (var row in rows)
        {
            var resolved = imageResolver.ResolveProductImage(row.Name, row.ImagePath);
            row.ResolvedImagePath = resolved.Path;
            row.ImageSource = resolved.Source;
        }
    }

    /// <summary>
    /// Fallback without the resolver: a non-empty stored path is used as is with source PRODUCT,
    /// while a null or empty one leaves the path null and marks the row UNRESOLVED.
    /// </summary>
    private static void ApplyUnresolvedImage(CatalogProductRow row)
    {
        if (!string.IsNullOrEmpty(row.ImagePath))
        {
            row.ResolvedImagePath = row.ImagePath;
            row.ImageSource = "PRODUCT";
            return;
        }
        row.ResolvedImagePath = null;
        row.ImageSource = "UNRESOLVED";
    }

    /// <summary>
    /// A request may carry several If-None-Match values, each a comma-separated list; any trimmed
    /// entry equal to "*" or ordinally equal to etag returns true. For example, with the value
    /// "a1", "b2" and etag "b2" (quotes included), the second entry matches. Weak W/ prefixes and
    /// quotes must therefore match the etag string exactly.
    /// </summary>
    private static bool IfNoneMatchContains(HttpRequest request, string etag)
    {
        foreach (var headerValue in request.Headers.IfNoneMatch)
        {
            if (string.IsNullOrEmpty(headerValue)) continue;
            foreach (var raw in headerValue.Split(','))
            {
                var candidate = raw.Trim();
                if (candidate == "*" || string.Equals(candidate, etag, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Builds one text line per table from its row count, latest change, latest delete and
    /// row_version sum, then hashes the concatenation. An insert, update or soft delete in any of
    /// the tables therefore changes the result. No deleted_at filter is applied, so soft-deleted
    /// rows still count.
    /// </summary>
    private static async Task<string> ComputeCatalogFingerprintAsync(IDbConnection conn, AuthenticatedScope scope, CancellationToken ct)
    {
        var parameters = new
        {
            scope.TenantId,
            scope.BranchId,
            scope.WarehouseId,
        };
        // The queries run in this fixed order; reordering them changes every fingerprint. Barcodes
        // use created_at as their change time, stock snapshots are scoped to branch and warehouse
        // with no delete or version columns, and branch prices are scoped to the branch.
        string[] queries =
        {
            """
            SELECT COUNT(*) AS "Count", MAX(updated_at) AS "LastChange", MAX(deleted_at) AS "LastDelete", SUM(row_version) AS "VersionSum"
              FROM products WHERE tenant_id=@TenantId
            """,
            """
            SELECT COUNT(*) AS "Count", MAX(created_at) AS "LastChange", MAX(deleted_at) AS "LastDelete", SUM(row_version) AS "VersionSum"
              FROM product_barcodes WHERE tenant_id=@TenantId
            """,
            """
            SELECT COUNT(*) AS "Count", MAX(updated_at) AS "LastChange", MAX(deleted_at) AS "LastDelete", SUM(row_version) AS "VersionSum"
              FROM product_variants WHERE tenant_id=@TenantId
            """,
            """
            SELECT COUNT(*) AS "Count", MAX(updated_at) AS "LastChange", NULL AS "LastDelete", NULL AS "VersionSum"
              FROM stock_snapshots WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId
            """,
            """
            SELECT COUNT(*) AS "Count", MAX(updated_at) AS "LastChange", MAX(deleted_at) AS "LastDelete", SUM(row_version) AS "VersionSum"
              FROM branch_prices WHERE tenant_id=@TenantId AND branch_id=@BranchId
            """,
            """
            SELECT COUNT(*) AS "Count", MAX(updated_at) AS "LastChange", MAX(deleted_at) AS "LastDelete", SUM(row_version) AS "VersionSum"
              FROM categories WHERE tenant_id=@TenantId
            """,
        };

        // For a table with 5 rows and no deletes, the segment looks like "5:<time>::<sum>|"; NULL
        // aggregates become empty text between the colons.
        var builder = new StringBuilder();
        foreach (var query in queries)
        {
            CatalogFingerprintRow row = await conn.QueryFirstAsync<CatalogFingerprintRow>(
                new CommandDefinition(query, parameters, cancellationToken: ct));
            builder.Append(FingerprintText(row.Count)).Append(':')
                .Append(FingerprintText(row.LastChange)).Append(':')
                .Append(FingerprintText(row.LastDelete)).Append(':')
                .Append(FingerprintText(row.VersionSum)).Append('|');
        }

        // Only the first 12 of the 32 SHA-256 bytes are kept, giving a 24-character lowercase hex
        // string.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(hash, 0, 12).ToLowerInvariant();
    }

    /// <summary>
    /// Formats values with the invariant culture, and timestamps as UTC round-trip text, so the
    /// same data yields the same fingerprint whatever the server culture; null and DBNull become
    /// empty text.
    /// </summary>
    private static string FingerprintText(object? value) =>
        value switch
        {
            null or DBNull => string.Empty,
            DateTime dateTime => dateTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };

    /// <summary>
    /// A barcode that NormalizeOptional turns into null is rejected with INVALID_BARCODE. Otherwise
    /// the response is 200 with status found, not_found or unavailable, and any lookup status other
    /// than Found or NotFound is reported as unavailable.
    /// </summary>
    private static async Task<IResult> GetCentralCatalogLookupAsync(
        string? barcode,
        System.Security.Claims.ClaimsPrincipal user,
        ICentralCatalogClient centralCatalogClient,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var normalizedBarcode = NormalizeOptional(barcode);
        if (normalizedBarcode is null)
        {
            return Invalid("Barkod zorunludur.", "INVALID_BARCODE");
        }

        var result = await centralCatalogClient.LookupByBarcodeAsync(normalizedBarcode, scope.TenantId, ct);
        return result.Status switch
        {
            CentralCatalogLookupStatus.Found => Results.Ok(new
            {
                status = "found",
                product = new
                {
                    centralProductId = result.Product!.CentralProductId,
                    barcode = result.Product.Barcode,
                    name = result.Product.Name,
                    brand = result.Product.Brand,
                    category = result.Product.Category,
                    unit = result.Product.Unit,
                    vatRate = result.Product.VatRate,
                    imageUrl = result.Product.ImageUrl,
                },
            }),
            CentralCatalogLookupStatus.NotFound => Results.Ok(new { status = "not_found", barcode = normalizedBarcode }),
            _ => Results.Ok(new { status = "unavailable", barcode = normalizedBarcode }),
        };
    }

    /// <summary>
    /// Maps the core outcome to HTTP: an error result is returned as is, an existing product gives
    /// 200 with its id, and a new one gives 201 with the product's backoffice location, its scale
    /// PLU and its barcode.
    /// </summary>
    private static async Task<IResult> CreateProductAsync(
        CreateCatalogProductRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        ICentralCatalogClient centralCatalogClient,
        CancellationToken ct)
    {
        var outcome = await CreateProductCoreAsync(request, AuthenticatedScope.From(user), factory, dialect, clock, centralCatalogClient, ct);
        if (outcome.Error is not null) return outcome.Error;
        if (outcome.AlreadyExisted) return Results.Ok(new { productId = outcome.ProductId });
        return Results.Created("/backoffice/products/" + outcome.ProductId,
            new { productId = outcome.ProductId, scalePlu = outcome.ScalePlu, barcode = outcome.Barcode });
    }

    internal static async Task<CatalogProductCreateOutcome> CreateProductCoreAsync(
        CreateCatalogProductRequest request,
        AuthenticatedScope scope,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        ICentralCatalogClient centralCatalogClient,
        CancellationToken ct)
    {
        // Validation and the cost check run before any connection is opened, so rejected requests
        // touch no database.
        var validation = ValidateProduct(request);
        if (validation is not null)
        {
            return Failed(validation);
        }

        var normalizedBarcode = NormalizeOptional(request.Barcode);
        var now = clock.GetUtcNow();
        // The new product id is derived from the same timestamp used as now for the insert.
        var productId = Ulid.NewUlid(now);

        // Rejects the request when TryCalculateTotalCost reports failure for the purchase price
        // and opening stock.
        if (!TryCalculateTotalCost(request.PurchasePrice, request.OpeningStock, out var openingStockTotalCost))
        {
            return Failed(Invalid("Açılış stoğu maliyeti desteklenen aralığın dışında.", "INVALID_OPENING_STOCK"));
        }

        // Boş kaynak → MANUAL. Bildirilen merkez ürün kimliği yalnızca barkod merkez katalogda
        // aynı kimlikle bulunursa bağlanır; aksi hâlde kaynak MANUAL'e indirilir.
        var productSource = NormalizeOptional(request.ProductSource)?.ToUpperInvariant() ?? "MANUAL";
        // Without a claimed ID, the requested source is kept. A claim with no barcode makes the
        // source MANUAL. With a barcode, the claim is kept only on a Found lookup whose ID is
        // ordinally equal; not found, unavailable or a different ID drop it and make the source
        // MANUAL. For example, source central with claim X, where the lookup returns Y, ends as
        // MANUAL with no central ID.
        var claimedCentralProductId = NormalizeOptional(request.CentralProductId);
        string? verifiedCentralProductId = null;
        if (claimedCentralProductId is not null)
        {
            if (normalizedBarcode is not null)
            {
                // This lookup runs before the connection is opened, so no transaction is held open
                // while it waits.
                var lookup = await centralCatalogClient.LookupByBarcodeAsync(normalizedBarcode, scope.TenantId, ct);
                if (lookup.Status == CentralCatalogLookupStatus.Found
                    && string.Equals(lookup.Product!.CentralProductId, claimedCentralProductId, StringComparison.Ordinal))
                {
                    verifiedCentralProductId = claimedCentralProductId;
                }
                else
                {
                    productSource = "MANUAL";
                }
            }
            else
            {
                productSource = "MANUAL";
            }
        }

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Each plain barcode string is wrapped as a CatalogBarcodeInput with its two other
            // fields null; a null Barcodes list is passed on as null.
            var outcome = await CreateProductCoreAsync(conn, tx, dialect, scope, productId, request, productSource, verifiedCentralProductId, now, ct,
                request.Barcodes?.Select(b => new CatalogBarcodeInput(b, null, null)).ToList());
            if (!outcome.Success)
            {
                // BARCODE_RACE_EXISTING makes the insert count as an already-existing product. The
                // transaction is rolled back, and the id in the returned outcome is reported with
                // AlreadyExisted set, which the endpoint answers with 200.
                if (string.Equals(outcome.Code, "BARCODE_RACE_EXISTING", StringComparison.Ordinal))
                {
                    tx.Rollback();
                    return new CatalogProductCreateOutcome(outcome.Id, AlreadyExisted: true, null, null, null);
                }
                // Any other failure is rolled back and turned into an error result through
                // MapCoreFailure.
                return Failed(Rollback(tx, MapCoreFailure(outcome)));
            }
            tx.Commit();
            // The id reported is the ULID generated above, while the scale PLU and barcode come
            // from the inner outcome.
            return new CatalogProductCreateOutcome(productId.ToString(), AlreadyExisted: false, null,
                ScalePlu: outcome.ScalePlu, Barcode: outcome.Barcode);
        }
        catch
        {
            // Any exception from the insert rolls back the transaction before it propagates.
            tx.Rollback();
            throw;
        }
    }
}
