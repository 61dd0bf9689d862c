/*
 * Creates a product together with its colour/size variants, barcodes and opening stock in one
 * request, and updates an existing product; a shared validator checks the product-level fields for
 * both. Creation validates and normalizes everything in memory first, then runs a serializable
 * transaction through a retry helper that checks for a replay, checks referenced rows and
 * uniqueness, inserts the rows, and records audit and event entries. The Idempotency-Key header
 * doubles as the new product id, so a repeated request finds the existing row and reports a replay
 * instead of inserting twice. Updating delegates the database work to UpdateProductCoreAsync and
 * signals scale sync jobs only after the transaction commits.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Scale.PriceLabel;
using Drabeno.LocalCore.Application.Models;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Returns 400-style results for bad input, 409 for duplicates, 404 for a missing category or
    /// warehouse, 200 on an idempotent replay and 201 with the created variant ids on success.
    /// </summary>
    private static async Task<IResult> CreateAggregateProductAsync(
        CreateAggregateProductRequest request,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(idempotencyKey))
            return Invalid("Idempotency-Key başlığı geçerli bir ULID(26) olmalıdır.", "INVALID_IDEMPOTENCY_KEY");

        // Reuse the single-product validation for the shared business fields
        // (name, unit, prices, tax, criticals).
        var productShaped = new CreateCatalogProductRequest(
            request.Name, request.CategoryId, request.Unit, false, null,
            request.PurchasePrice, request.SalePrice, request.VatRateBp, request.TaxMode,
            request.Barcode, request.CriticalStock, 0, request.SecondSalePrice,
            request.ExpiryDate, null, request.StockCode, null, null, request.IsDomestic, null,
            null, null, false, null);
        // IsWeighted false, OpeningStock 0 and a null ProductSource/ProductRole are passed, so
        // only the shared business fields can fail here; opening stock is taken per variant
        // instead.
        var baseInvalid = ValidateProduct(productShaped);
        if (baseInvalid is not null) return baseInvalid;

        if (request.Variants is null || request.Variants.Count == 0)
            return Invalid("En az bir varyant gereklidir.", "VARIANT_REQUIRED");
        // The cap bounds the per-variant queries and inserts done inside a single transaction.
        if (request.Variants.Count > MaxProductImportRows)
            return Invalid("Tek üründe en fazla 2000 varyant oluşturulabilir.", "TOO_MANY_VARIANTS");

        var scope = AuthenticatedScope.From(http.User);
        // Normalized the same way ValidateProduct checks them, so the stored values are exactly
        // the accepted forms, e.g. " pcs " becomes "PCS".
        var unit = request.Unit.Trim().ToUpperInvariant();
        var taxMode = request.TaxMode.Trim().ToLowerInvariant();
        var categoryId = NormalizeOptional(request.CategoryId);
        var productBarcode = NormalizeOptional(request.Barcode);

        // All three sets are ordinal and therefore case-sensitive: "Red" and "red" count as
        // different colours, and "abc1" and "ABC1" as different barcodes.
        var pairKeys = new HashSet<string>(StringComparer.Ordinal);
        var seenBarcodes = new HashSet<string>(StringComparer.Ordinal);
        var seenSkus = new HashSet<string>(StringComparer.Ordinal);
        // Seeding with the product barcode makes any variant barcode equal to it a duplicate as
        // well.
        if (productBarcode is not null) seenBarcodes.Add(productBarcode);

        var prepared = new List<PreparedVariant>(request.Variants.Count);
        // Fails fast on the first bad variant; nothing has touched the database yet, so no cleanup
        // is needed.
        foreach (var variant in request.Variants)
        {
            // Null colour or size is treated as empty, and surrounding whitespace is ignored
            // before the length and duplicate checks.
            var color = (variant.Color ?? string.Empty).Trim();
            var size = (variant.Size ?? string.Empty).Trim();
            if (color.Length == 0 && size.Length == 0)
                return Invalid("Her varyantta renk veya beden alanlarından en az biri dolu olmalıdır.", "INVALID_VARIANT");
            if (color.Length > 60 || size.Length > 60)
                return Invalid("Renk/beden 60 karakteri geçemez.", "INVALID_VARIANT");
            if (variant.OpeningStock < 0 || variant.OpeningStock > 100_000_000_000_000)
                return Invalid("Varyant başlangıç stoğu negatif olamaz veya desteklenen aralığı aşamaz.", "INVALID_OPENING_STOCK");
            // Prices are optional per variant; a null value matches neither pattern arm and
            // passes.
            if ((variant.SalePrice is < 0 or > 100_000_000_000_000)
                || (variant.PurchasePrice is < 0 or > 100_000_000_000_000))
                return Invalid("Varyant fiyatı negatif olamaz veya desteklenen aralığı aşamaz.", "INVALID_PRICE");

            // The separator keeps pairs apart that plain concatenation would merge, e.g.
            // ("ab","c") and ("a","bc") give different keys.
            var pairKey = color + "\u0001" + size;
            if (!pairKeys.Add(pairKey))
                return Conflict("Yinelenen renk/beden kombinasyonu: " + FormatVariant(color, size) + ".",
                    "VARIANT_COMBINATION_DUPLICATE");

            var barcodes = new List<string>();
            // Blank barcodes are skipped rather than rejected, so a variant may end up with an
            // empty barcode list.
            foreach (var raw in variant.Barcodes ?? [])
            {
                var barcode = NormalizeOptional(raw);
                if (barcode is null) continue;
                if (barcode.Length > MaxBarcodeLength)
                    return Invalid("Barkod 128 karakteri geçemez.", "INVALID_BARCODE");
                // Catches the same barcode repeated within one variant, across variants, or equal
                // to the product barcode; checks against stored rows happen later inside the
                // transaction.
                if (!seenBarcodes.Add(barcode))
                    return Conflict(barcode + " barkodu istekte birden fazla kez geçiyor.", "BARCODE_ALREADY_EXISTS");
                barcodes.Add(barcode);
            }

            // SKU is optional; only non-null SKUs take part in length and duplicate checks.
            var sku = NormalizeOptional(variant.Sku);
            if (sku is not null)
            {
                if (sku.Length > 64) return Invalid("SKU 64 karakteri geçemez.", "INVALID_SKU");
                if (!seenSkus.Add(sku))
                    return Conflict(sku + " SKU'su istekte birden fazla kez geçiyor.", "SKU_ALREADY_EXISTS");
            }

            // The prepared list is built once outside the retry lambda, so every retry attempt
            // reuses the same validated data.
            prepared.Add(new PreparedVariant(color, size, variant.OpeningStock, variant.SalePrice,
                variant.PurchasePrice, sku, barcodes, variant.Active));
        }

        // Taken once before the retry loop, so all rows written in any attempt share one
        // timestamp.
        var now = clock.GetUtcNow();
        var productId = idempotencyKey;

        // The whole lambda reruns on a serialization failure, opening a fresh connection and
        // transaction each time.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            // Serializable isolation lets the existence and uniqueness checks below hold until
            // commit.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // A row with this id means the same Idempotency-Key already succeeded, so the
                // read-only transaction is committed and a replay flag is returned instead of
                // inserting again.
                var replay = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM products WHERE id=@ProductId AND tenant_id=@TenantId",
                    new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
                if (replay > 0)
                {
                    tx.Commit();
                    return Results.Ok(new { productId, replayed = true });
                }

                // A category id that passed format validation must still exist for this tenant and
                // not be soft-deleted.
                if (categoryId is not null)
                {
                    var foundCategory = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM categories WHERE id=@CategoryId AND tenant_id=@TenantId AND deleted_at IS NULL",
                        new { CategoryId = categoryId, scope.TenantId }, tx, cancellationToken: ct));
                    if (foundCategory == 0)
                        return Rollback(tx, Results.NotFound(new
                        {
                            error = "Kategori bulunamadı.",
                            code = "CATEGORY_NOT_FOUND"
                        }));
                }

                // The warehouse from the caller's scope is looked up only when some variant has
                // positive opening stock, since only then are stock rows written.
                if (prepared.Any(static v => v.OpeningStock > 0)
                    && !await WarehouseExistsAsync(conn, tx, scope, scope.WarehouseId, ct))
                {
                    return Rollback(tx, Results.NotFound(new
                    {
                        error = "Kimlik kapsamındaki depo bulunamadı.",
                        code = "WAREHOUSE_NOT_FOUND"
                    }));
                }

                // Checks the product barcode and every variant barcode against live rows of the
                // tenant; soft-deleted barcodes do not block reuse.
                var allBarcodes = new List<string>();
                if (productBarcode is not null) allBarcodes.Add(productBarcode);
                allBarcodes.AddRange(prepared.SelectMany(static v => v.Barcodes));
                foreach (var barcode in allBarcodes)
                {
                    var taken = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL",
                        new { scope.TenantId, Barcode = barcode }, tx, cancellationToken: ct));
                    if (taken != 0)
                        return Rollback(tx, Conflict(barcode + " barkodu zaten başka bir üründe kullanılıyor.",
                            "BARCODE_ALREADY_EXISTS"));
                }

                // SKU uniqueness is checked per tenant against non-deleted variants only.
                foreach (var variant in prepared)
                {
                    if (variant.Sku is null) continue;
                    var taken = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM product_variants WHERE tenant_id=@TenantId AND variant_sku=@Sku AND deleted_at IS NULL",
                        new { scope.TenantId, Sku = variant.Sku }, tx, cancellationToken: ct));
                    if (taken != 0)
                        return Rollback(tx, Conflict(variant.Sku + " SKU'su zaten kullanılıyor.", "SKU_ALREADY_EXISTS"));
                }

                // Aggregate products are always stored as non-weighted, with no scale PLU, source
                // MANUAL and active.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
INSERT INTO products
 (id, tenant_id, name, category_id, unit, is_weighted, scale_plu,
  purchase_price, sale_price, second_sale_price, vat_rate_bp, tax_mode, critical_stock,
  expiry_date, stock_code, product_source, central_product_id, is_domestic, is_active, created_at, updated_at)
VALUES
 (@Id, @TenantId, @Name, @CategoryId, @Unit, 0, NULL,
  @PurchasePrice, @SalePrice, @SecondSalePrice, @VatRateBp, @TaxMode, @CriticalStock,
  @ExpiryDate, @StockCode, 'MANUAL', NULL, @IsDomestic, 1, @Now, @Now)
""",
                    new
                    {
                        Id = productId,
                        scope.TenantId,
                        Name = request.Name.Trim(),
                        CategoryId = categoryId,
                        Unit = unit,
                        request.PurchasePrice,
                        request.SalePrice,
                        request.SecondSalePrice,
                        request.VatRateBp,
                        TaxMode = taxMode,
                        request.CriticalStock,
                        ExpiryDate = NormalizeOptional(request.ExpiryDate),
                        StockCode = NormalizeOptional(request.StockCode),
                        request.IsDomestic,
                        Now = now
                    }, tx, cancellationToken: ct));

                // The product-level barcode is stored with is_primary 1 and no variant id.
                if (productBarcode is not null)
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
INSERT INTO product_barcodes (id, tenant_id, product_id, barcode, is_primary, pack_size, created_at)
VALUES (@Id, @TenantId, @ProductId, @Barcode, 1, 1000, @Now)
""",
                        new
                        {
                            Id = Ulid.NewUlid(now),
                            scope.TenantId,
                            ProductId = productId,
                            Barcode = productBarcode,
                            Now = now
                        }, tx, cancellationToken: ct));

                var createdVariants = new List<object>(prepared.Count);
                // Summed only for the audit record; e.g. variants with opening stock 5, 0 and 3
                // give 8.
                long totalOpeningStock = 0;
                foreach (var variant in prepared)
                {
                    // Generated inside the lambda, so a retried attempt creates new variant and
                    // barcode ids.
                    var variantId = Ulid.NewUlid(now);
                    // Only an explicit false in Active stores is_active 0; any other value stores
                    // 1.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
INSERT INTO product_variants
 (id, tenant_id, product_id, color, size, variant_sku, purchase_price, sale_price, is_active, row_version, created_at, updated_at)
VALUES
 (@Id, @TenantId, @ProductId, @Color, @Size, @Sku, @PurchasePrice, @SalePrice, @IsActive, 1, @Now, @Now)
""",
                        new
                        {
                            Id = variantId,
                            scope.TenantId,
                            ProductId = productId,
                            variant.Color,
                            variant.Size,
                            Sku = variant.Sku,
                            variant.PurchasePrice,
                            variant.SalePrice,
                            IsActive = variant.Active == false ? 0 : 1,
                            Now = now
                        }, tx, cancellationToken: ct));

                    // Variant barcodes carry the variant id and is_primary 0, which separates them
                    // from the product barcode.
                    foreach (var barcode in variant.Barcodes)
                        await conn.ExecuteAsync(new CommandDefinition(
                            """
INSERT INTO product_barcodes (id, tenant_id, product_id, variant_id, barcode, is_primary, pack_size, created_at)
VALUES (@Id, @TenantId, @ProductId, @VariantId, @Barcode, 0, 1000, @Now)
""",
                            new
                            {
                                Id = Ulid.NewUlid(now),
                                scope.TenantId,
                                ProductId = productId,
                                VariantId = variantId,
                                Barcode = barcode,
                                Now = now
                            }, tx, cancellationToken: ct));

                    // Variants with zero opening stock get no movement or snapshot rows.
                    if (variant.OpeningStock > 0)
                    {
                        // A variant without its own purchase price is costed at the product's
                        // purchase price.
                        var variantPurchase = variant.PurchasePrice ?? request.PurchasePrice;
                        // A cost that falls outside the supported range rolls back everything
                        // written so far in this attempt.
                        if (!TryCalculateTotalCost(variantPurchase, variant.OpeningStock, out var openingCost))
                            return Rollback(tx, Invalid("Açılış stoğu maliyeti desteklenen aralığın dışında.",
                                "INVALID_OPENING_STOCK"));
                        var movementId = Ulid.NewUlid(now);
                        // The movement is written before the snapshot, so the snapshot can
                        // reference the movement id; both carry the variant id.
                        await InsertStockMovementAsync(conn, tx, dialect, scope, scope.WarehouseId, movementId,
                            productId, request.Name.Trim(), unit, "OPENING", variant.OpeningStock, variantPurchase,
                            openingCost, "Varyant açılış stoğu", now, ct,
                            variantId: variantId);
                        await UpsertStockSnapshotAsync(conn, tx, dialect, scope, scope.WarehouseId, productId,
                            variant.OpeningStock, movementId, now, ct, variantId: variantId);
                        totalOpeningStock += variant.OpeningStock;
                    }

                    // Collects the generated id with its colour and size so the caller can map its
                    // input rows to the created variants.
                    createdVariants.Add(new { variant = variantId, variant.Color, variant.Size });
                }

                // Audit and event rows are written in the same transaction, so they are kept only
                // if the product is committed.
                await InsertAuditAsync(conn, tx, dialect, scope, "product.create.aggregate", "Product", productId,
                    null, new { productId, name = request.Name.Trim(), variantCount = prepared.Count, totalOpeningStock },
                    now, ct);
                await EmitProductEventAsync(conn, tx, dialect, scope, productId, "ProductCreated", now, ct);
                tx.Commit();
                return Results.Created("/backoffice/products/" + productId,
                    new { id = productId, variantCount = prepared.Count, variants = createdVariants });
            }
            catch (Exception ex) when (IsUniqueViolation(ex))
            {
                // A unique-constraint violation recognized by IsUniqueViolation becomes a 409
                // instead of an exception, for a barcode or SKU taken by a concurrent transaction
                // between the checks and the inserts.
                return Rollback(tx, Conflict("Barkod veya SKU başka bir işlem tarafından alındı, lütfen tekrar deneyin.",
                    "AGGREGATE_UNIQUE_CONFLICT"));
            }
            catch
            {
                // Any other error rolls back and is rethrown so it reaches
                // ExecuteWithSerializationRetryAsync.
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// Joins only the non-empty parts, e.g. ("Red","M") gives "Red/M" and ("","M") gives "M".
    /// </summary>
    private static string FormatVariant(string color, string size)
        => color.Length == 0 ? size : size.Length == 0 ? color : color + "/" + size;

    private static async Task<IResult> UpdateProductAsync(
        string id,
        UpdateCatalogProductRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        ScaleSyncEnqueuer scaleEnqueuer,
        ScaleSyncQueueSignal scaleSignal,
        CancellationToken ct)
    {
        // A null id stays null after the conditional access and is then rejected by IsPersistedId.
        var productId = id?.Trim();
        if (!IsPersistedId(productId))
            return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
        // The row version is required for optimistic concurrency and starts at 1, as in the
        // variant insert above.
        if (request.RowVersion < 1)
            return Invalid("Ürün sürümü geçersiz.", "INVALID_ROW_VERSION");

        // OpeningStock 0 and a null SecondSalePrice are passed, so those checks cannot fail for an
        // update.
        var validation = ValidateProduct(new CreateCatalogProductRequest(request.Name, request.CategoryId,
            request.Unit, request.IsWeighted, request.ScalePlu, request.PurchasePrice, request.SalePrice,
            request.VatRateBp, request.TaxMode, request.Barcode, request.CriticalStock, 0,
            null, request.ExpiryDate, null, request.StockCode, null, null,
            false, null, null, null, false, null));
        if (validation is not null) return validation;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Unlike creation, this uses the default isolation level and no retry wrapper.
        using var tx = conn.BeginTransaction();
        try
        {
            // Permission flags are computed from the caller and passed in, so the core routine can
            // decide what may change without reading claims itself.
            var outcome = await UpdateProductCoreAsync(conn, tx, dialect, scope, productId!, request,
                Permissions.Has(user, "product.price.change"), Permissions.Has(user, "cost.view"),
                scaleEnqueuer, now, ct);
            // A failed outcome is mapped to an HTTP result and its changes are rolled back.
            if (!outcome.Success)
                return Rollback(tx, MapCoreFailure(outcome));
            tx.Commit();
            // Job ids are written to the signal channel only after Commit, so a reader of the
            // channel is handed ids whose rows are already committed.
            foreach (var jobId in outcome.ScaleJobIds ?? Array.Empty<string>())
                await scaleSignal.Writer.WriteAsync(jobId, ct);
            // The returned row version is the request's version plus one.
            return Results.Ok(new
            {
                id = productId,
                rowVersion = request.RowVersion + 1,
                scalePlu = outcome.ScalePlu,
                barcode = outcome.Barcode
            });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }
    /// <summary>
    /// Returns the first failing rule as an error result, or null when every check passes; it is
    /// shared by creation and update.
    /// </summary>
    private static IResult? ValidateProduct(CreateCatalogProductRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Trim().Length > 240)
            return Invalid("Ürün adı zorunludur ve 240 karakteri geçemez.", "INVALID_PRODUCT_NAME");
        // Unit is compared after trimming and upper-casing, so " kg " is checked as "KG".
        if (string.IsNullOrWhiteSpace(request.Unit) || !Units.Contains(request.Unit.Trim().ToUpperInvariant()))
            return Invalid("Ürün birimi geçersiz.", "INVALID_UNIT");
        if (request.CategoryId is not null && !IsPersistedId(request.CategoryId.Trim()))
            return Invalid("Kategori kimliği geçersiz.", "INVALID_CATEGORY_ID");
        if (request.PurchasePrice is < 0 or > 100000000000000 || request.SalePrice is < 0 or > 100000000000000)
            return Invalid("Ürün fiyatları negatif olamaz veya desteklenen aralığı aşamaz.", "INVALID_PRICE");
        // VAT is in basis points, where 10000 is the full rate, so 1800 means 18 percent.
        if (request.VatRateBp is < 0 or > 10000)
            return Invalid("KDV oranı 0 ile 10000 basis point arasında olmalıdır.", "INVALID_VAT_RATE");
        // Case-insensitive after trimming, so " Inclusive " passes; a null tax mode fails.
        var taxMode = request.TaxMode?.Trim().ToLowerInvariant();
        if (taxMode is not ("inclusive" or "exclusive"))
            return Invalid("Vergi modu 'inclusive' veya 'exclusive' olmalıdır.", "INVALID_TAX_MODE");
        if (request.CriticalStock is < 0 or > 100000000000000
            || request.OpeningStock is < 0 or > 100000000000000)
            return Invalid("Stok miktarları negatif olamaz veya desteklenen aralığı aşamaz.", "INVALID_STOCK_QUANTITY");
        // Each barcode in the list is only length-checked here; blank entries normalize to null
        // and pass.
        foreach (var barcode in request.Barcodes ?? [])
            if (NormalizeOptional(barcode) is { Length: > MaxBarcodeLength })
                return Invalid("Barkod 128 karakteri geçemez.", "INVALID_BARCODE");
        if (NormalizeOptional(request.Barcode) is { Length: > MaxBarcodeLength })
            return Invalid("Barkod 128 karakteri geçemez.", "INVALID_BARCODE");
        if (NormalizeOptional(request.ScalePlu) is { Length: > 32 })
            return Invalid("Terazi PLU değeri 32 karakteri geçemez.", "INVALID_SCALE_PLU");
        if (request.SecondSalePrice is < 0 or > 100000000000000)
            return Invalid("İkinci satış fiyatı negatif olamaz veya desteklenen aralığı aşamaz.", "INVALID_SECOND_SALE_PRICE");
        // An expiry date is optional, but when given it must parse as a real calendar date in
        // exactly the yyyy-MM-dd form.
        var expiryDate = NormalizeOptional(request.ExpiryDate);
        if (expiryDate is not null && !IsValidDateOnly(expiryDate))
            return Invalid("SKT, YYYY-MM-DD biçiminde geçerli bir tarih olmalıdır.", "INVALID_EXPIRY_DATE");
        if (NormalizeOptional(request.StockCode) is { Length: > MaxBarcodeLength })
            return Invalid("Stok kodu 128 karakteri geçemez.", "INVALID_STOCK_CODE");
        var productSource = NormalizeOptional(request.ProductSource);
        // Source is matched upper-cased, so "manual" is accepted, while the value itself is
        // returned unchanged.
        if (productSource is not null && !ProductSources.Contains(productSource.ToUpperInvariant()))
            return Invalid("Ürün kaynağı MANUAL, CENTRAL_CATALOG, IMPORT veya SYNC değerlerinden biri olmalıdır.", "INVALID_PRODUCT_SOURCE");
        if (NormalizeOptional(request.CentralProductId) is { Length: > MaxBarcodeLength })
            return Invalid("Merkezi katalog ürün kimliği 128 karakteri geçemez.", "INVALID_CENTRAL_PRODUCT_ID");
        // Only the success of the role normalization matters here; the normalized value is not
        // used further in this method.
        if (!ProductRoles.TryNormalize(request.ProductRole, out var normalizedRole))
            return Invalid("Ürün rolü SALE, INGREDIENT veya BOTH olmalıdır.", "INVALID_PRODUCT_ROLE");
        return null;
    }

    /// <summary>
    /// Exact-format parsing rejects other separators, missing leading zeros and days that a month
    /// does not have.
    /// </summary>
    private static bool IsValidDateOnly(string value)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", out _);
}
