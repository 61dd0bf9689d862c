/*
 * Creates catalog products and validates category parents inside a connection and transaction
 * supplied by the caller, and holds shared constants (error codes, limits, price sources) for the
 * partial class. ValidateCategoryParentAsync returns null when a proposed parent is acceptable, or
 * an outcome carrying a failure code. CountCategoriesDeeperThanTwoAsync counts rows that break the
 * two-level rule. CreateProductCoreAsync first normalizes the request and checks the category,
 * scale PLU and barcodes. It then inserts the product and barcode rows, advances the PLU sequence
 * if it was locked, writes any opening stock movement and snapshot, audits, and emits a
 * ProductCreated event, all on the same transaction.
 */
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;
using Serilog;
using Drabeno.LocalCore.Services.Catalog;
using Drabeno.LocalCore.Catalog;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    public const string CoreOk = "OK";

    /// <summary>
    /// Failure codes that ValidateCategoryParentAsync returns for a cycle and for breaking the
    /// two-level depth limit.
    /// </summary>
    internal const string CategoryCycleCode = "CATEGORY_CYCLE";
    internal const string CategoryDepthExceededCode = "CATEGORY_DEPTH_EXCEEDED";

    internal const string PriceSourceBackofficeCommand = "BACKOFFICE_COMMAND";
    private const int MaxBarcodeLength = 128;
    /// <summary>
    /// Extra-barcode pack sizes outside 1..MaxPackSizeUnits fall back to 1.
    /// </summary>
    private const long MaxPackSizeUnits = 1000L;
    /// <summary>
    /// Pack sizes are stored scaled by this factor, so a pack of 6 units is written as 6000.
    /// </summary>
    private const long PackSizeScale = 1000L;
    /// <summary>
    /// SQL fragment that keeps only product-level barcodes, treating an empty variant_id the same
    /// as NULL.
    /// </summary>
    private const string ProductLevelBarcodeFilter = "AND (variant_id IS NULL OR variant_id = '')";
    private const int MaxListSize = 500;
    private const long MaxMoneyMinor = 100000000000000L;
    private const long MaxQuantityScaled = 100000000000000L;
    internal const int BulkPriceReadChunkSize = 1000;
    internal const int BulkPriceChunkSize = 250;
    internal const int MaxBulkPriceRequestProducts = 1000;
    /// <summary>
    /// 2097152 bytes is 2 MiB.
    /// </summary>
    private const int MaxImageSourceBytes = 2097152;
    public const string PatronBulkPriceKindSale = "sale";
    public const string PatronBulkPriceKindPurchase = "purchase";
    internal const string PriceScopeCentral = "CENTRAL";
    internal const string PriceScopeBranch = "BRANCH";
    internal const string PriceSourcePos = "POS";
    internal const string PriceSourceImport = "IMPORT";
    internal const string PriceSourcePatron = "PATRON";
    internal const string PriceSourceCampaign = "CAMPAIGN";
    internal const int MaxBulkVatRequestProducts = 1000;
    internal const string BulkVatBlockedCode = "BULK_VAT_BLOCKED";
    internal const string BulkVatOpenDocumentsCode = "OPEN_DOCUMENTS";
    internal const string BulkVatNotOnDeviceCode = "VAT_RATE_NOT_ON_DEVICE";
    internal const string BulkVatDeviceUnverifiedCode = "VAT_RATE_DEVICE_UNVERIFIED";
    internal const string BulkVatDeviceBusyCode = "VAT_RATE_DEVICE_BUSY";
    internal const string BulkVatExclusivePriceCode = "EXCLUSIVE_PRICE_CHANGES";
    private const int MaxProductImportRows = 2000;
    /// <summary>
    /// 8388608 bytes is 8 MiB, alongside a cap of 2000 import rows.
    /// </summary>
    private const int MaxProductImportBytes = 8388608;
    private const string XlsxMime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    private const char BarcodeSeparator = ';';
    private const char CategoryPathSeparator = '>';

    // Iki seviyeli kategori ağacı şema invariantıdır; kural, HTTP katmanından
    // bağımsız olarak çekirdekte çözülür.
    internal static async Task<CatalogCoreOutcome?> ValidateCategoryParentAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        Drabeno.LocalCore.Auth.AuthenticatedScope scope,
        string? categoryId,
        string parentId,
        CancellationToken ct)
    {
        // Reads the proposed parent together with a count of its own live parent in the same
        // tenant. A LiveParentCount above zero means the parent is already a subcategory.
        var parent = await conn.QuerySingleOrDefaultAsync<CategoryParentProbeRow>(
            new CommandDefinition(
                """
                SELECT c.id AS "Id",
                       (SELECT COUNT(*) FROM categories gp
                         WHERE gp.id=c.parent_id AND gp.tenant_id=c.tenant_id AND gp.deleted_at IS NULL) AS "LiveParentCount"
                  FROM categories c
                 WHERE c.id=@ParentId AND c.tenant_id=@TenantId AND c.deleted_at IS NULL
                """,
                new { ParentId = parentId, scope.TenantId },
                transaction: tx,
                cancellationToken: ct,
                flags: CommandFlags.Buffered));
        // Null covers a missing id, a soft-deleted category and a category of another tenant,
        // because the query filters on all three.
        if (parent is null)
        {
            return new CatalogCoreOutcome(
                "PARENT_CATEGORY_NOT_FOUND",
                "Üst kategori bulunamadı.");
        }

        // A null categoryId means a new category is being created, so the self, cycle and child
        // checks only run when an existing category is being re-parented.
        if (categoryId is not null)
        {
            // Rejects a category as its own parent with an ordinal comparison, before the
            // recursive query runs.
            if (string.Equals(parentId, categoryId, StringComparison.Ordinal))
                return new CatalogCoreOutcome(CategoryCycleCode, "Bir kategori kendisinin üst kategorisi olamaz.");

            // CTE alt kümesi çift sayılmasın diye UNION ile tekilleştirilir.
            var descendants = await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(
                    """
                    WITH RECURSIVE sub(id) AS (
                        SELECT id FROM categories
                         WHERE tenant_id=@TenantId AND parent_id=@CategoryId AND deleted_at IS NULL
                        UNION
                        SELECT c.id FROM categories c JOIN sub ON c.parent_id = sub.id
                         WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL
                    )
                    SELECT COUNT(*) FROM sub WHERE id=@ParentId
                    """,
                    new { CategoryId = categoryId, ParentId = parentId, scope.TenantId },
                    transaction: tx,
                    cancellationToken: ct,
                    flags: CommandFlags.Buffered));
            // The CTE collects every live descendant of categoryId, and a hit on parentId means a
            // cycle. Example: with A > B, moving A under B finds B in sub, the count is 1, and
            // CATEGORY_CYCLE is returned before the depth check can report its own code.
            if (descendants > 0)
                return new CatalogCoreOutcome(CategoryCycleCode, "Kategori kendi alt kategorisinin altına taşınamaz (döngü oluşur).");
        }

        // Üst kategori kök olmalıdır; kendi üstü olan bir kategori üst olarak seçilemez.
        if (parent.LiveParentCount > 0)
            return new CatalogCoreOutcome(
                CategoryDepthExceededCode,
                "Alt kategori üst kategori olarak seçilemez; en fazla iki seviye (ana ve alt kategori) kullanılabilir.");

        // Only an existing category can already have children. Example: if A has child B, putting
        // A under C would leave B at a third level, so any live child blocks the move.
        if (categoryId is not null)
        {
            // Alt kategorisi olan bir kategoriye üst atanırsa iki seviye sınırı aşılırdı.
            var farChildCount = await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(
                    """
                    SELECT COUNT(*) FROM categories
                     WHERE tenant_id=@TenantId AND parent_id=@CategoryId AND deleted_at IS NULL
                    """,
                    new { CategoryId = categoryId, scope.TenantId },
                    transaction: tx,
                    cancellationToken: ct,
                    flags: CommandFlags.Buffered));
            if (farChildCount > 0)
                return new CatalogCoreOutcome(
                    CategoryDepthExceededCode,
                    "Alt kategorisi olan kategori başka kategorinin altına taşınamaz.");
        }

        // Null signals that the parent passed every check; callers treat a non-null outcome as the
        // failure to return.
        return null;
    }

    // İki seviyeden derin duran canlı kategorileri sayan doğrudan bütünlük kontrolü.
    internal static async Task<long> CountCategoriesDeeperThanTwoAsync(
        System.Data.IDbConnection conn, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(
                """
                SELECT COUNT(*)
                  FROM categories c
                  JOIN categories p ON p.id=c.parent_id AND p.tenant_id=c.tenant_id AND p.deleted_at IS NULL
                  JOIN categories g ON g.id=p.parent_id AND g.tenant_id=p.tenant_id AND g.deleted_at IS NULL
                 WHERE c.deleted_at IS NULL
                """,
                cancellationToken: ct));

    /// <summary>
    /// Returns a failure outcome early for invalid input, or OK with the product id, event sequence
    /// and the PLU and barcode actually stored. The caller supplies productId and the transaction.
    /// The main barcode, when present, is listed first, so it becomes the primary barcode ahead of
    /// the extras.
    /// </summary>
    internal static async Task<CatalogCoreOutcome> CreateProductCoreAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        Drabeno.LocalCore.Data.SqlDialect dialect,
        Drabeno.LocalCore.Auth.AuthenticatedScope scope,
        string productId,
        CreateCatalogProductRequest request,
        string productSource,
        string? verifiedCentralProductId,
        DateTimeOffset now,
        CancellationToken ct,
        IReadOnlyList<CatalogBarcodeInput>? extraBarcodes = null)
    {
        var name = request.Name.Trim();
        // Unit is stored upper-case and tax mode lower-case, so later comparisons against these
        // columns see one casing.
        var unit = request.Unit.Trim().ToUpperInvariant();
        var taxMode = request.TaxMode.Trim().ToLowerInvariant();
        var categoryId = NormalizeOptional(request.CategoryId);
        var barcode = NormalizeOptional(request.Barcode);
        var scalePlu = NormalizeOptional(request.ScalePlu);
        var expiryDate = NormalizeOptional(request.ExpiryDate);
        var stockCode = NormalizeOptional(request.StockCode);
        // Falls back to "SALE" both when TryNormalize fails and when it succeeds with a null
        // value.
        var productRole = Drabeno.LocalCore.Catalog.ProductRoles.TryNormalize(request.ProductRole, out var productRoleNormalized) && productRoleNormalized is not null
            ? productRoleNormalized
            : "SALE";
        // The opening cost is computed before any database work, so an out-of-range purchase price
        // and stock pair fails without touching the database.
        if (!TryCalculateTotalCost(request.PurchasePrice, request.OpeningStock, out var openingTotalCost))
        {
            return new CatalogCoreOutcome("INVALID_OPENING_STOCK", "Açılış stoğu maliyeti desteklenen aralığın dışında.");
        }

        if (categoryId is not null)
        {
            // The category only has to be live in the same tenant; its depth is not checked here.
            var categoryCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                                                                        "SELECT COUNT(*) FROM categories\r\n WHERE id=@CategoryId AND tenant_id=@TenantId AND deleted_at IS NULL",
                                                                        new { CategoryId = categoryId, scope.TenantId },
                                                                        transaction: tx,
                                                                        cancellationToken: ct));
            if (categoryCount == 0)
            {
                return new CatalogCoreOutcome("CATEGORY_NOT_FOUND", "Kategori bulunamadı.");
            }
        }

        // Weighted-product handling is delegated. The helper is told whether a PLU was entered
        // explicitly, and it returns the effective PLU, an optional derived barcode, a failure,
        // and whether a sequence was locked.
        var scaleBarcode = await PrepareWeightedScaleFieldsAsync(
            conn,
            tx,
            scope,
            request.IsWeighted,
            request.ScalePrefix,
            request.ScalePluAuto,
            scalePlu,
            scalePlu is not null,
            barcode,
            now,
            ct);
        if (scaleBarcode.Failure is not null)
        {
            return scaleBarcode.Failure;
        }

        // The helper's PLU replaces the entered one unconditionally, so it may now be generated or
        // null.
        scalePlu = scaleBarcode.ScalePlu;
        // Terazi alanlarından türetilen barkod, girilen barkodun yerine geçer.
        var barcodeDerived = scaleBarcode.Barcode is not null;
        if (barcodeDerived)
        {
            barcode = scaleBarcode.Barcode;
        }

        if (scalePlu is not null)
        {
            // Checked after the helper runs, so a generated PLU is rejected the same way as an
            // entered one.
            if (IsZeroPlu(scalePlu))
            {
                return new CatalogCoreOutcome("INVALID_SCALE_PLU", "Terazi PLU 0 olamaz.");
            }

            // Stored PLUs have leading zeros stripped before they are compared with the value from
            // NormalizePluForCompare, so an existing "0042" and an entered "42" count as the same
            // PLU.
            var countPlu = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                                                                   "SELECT COUNT(*) FROM products WHERE tenant_id=@TenantId AND ltrim(scale_plu, '0')=@ScalePlu AND deleted_at IS NULL",
                                                                   new { scope.TenantId, ScalePlu = NormalizePluForCompare(scalePlu)! },
                                                                   transaction: tx,
                                                                   cancellationToken: ct));
            if (countPlu > 0)
            {
                return new CatalogCoreOutcome("SCALE_PLU_ALREADY_EXISTS", "Bu terazi PLU değeri zaten kullanılıyor.");
            }
        }

        // A barcode derived from the scale fields is always marked GENERATED; otherwise the
        // request's origin and source decide.
        var barcodeOrigin = barcodeDerived
            ? "GENERATED"
            : BarcodeOrigin.ForCreate(request.BarcodeOrigin, request.Source);

        // Request-supplied barcodes are validated BEFORE the product row is inserted so a
        // duplicate rolls back the whole create transaction (product + account).
        var allBarcodes = new List<(string Barcode, long PackSizeUnits, string Origin)>();
        // The main barcode always has a pack size of 1.
        if (barcode is not null)
        {
            allBarcodes.Add((barcode, 1, barcodeOrigin));
        }

        if (extraBarcodes is not null)
        {
            // Extras that are blank after normalization, or that repeat an already listed barcode
            // under ordinal comparison, are skipped, so the first occurrence wins.
            foreach (var extra in extraBarcodes)
            {
                var normalized = NormalizeOptional(extra.Barcode);
                if (normalized is not null && !allBarcodes.Any(x => string.Equals(x.Barcode, normalized, StringComparison.Ordinal)))
                {
                    // Examples: a pack size of 12 stays 12, while null, 0 and 1500 all become 1.
                    var packUnits = extra.PackSizeUnits is { } p && p is >= 1 and <= MaxPackSizeUnits ? p : 1;
                    // An extra without a recognised origin inherits the main barcode's origin.
                    allBarcodes.Add((normalized, packUnits, BarcodeOrigin.Normalize(extra.Origin) ?? barcodeOrigin));
                }
            }
        }

        // Every collected barcode is checked against the tenant's live barcodes. The first clash
        // stops the create with BARCODE_ALREADY_EXISTS before any row is written.
        foreach (var entry in allBarcodes)
        {
            var barcodeCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                                                                       "SELECT COUNT(*) FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL",
                                                                       new { scope.TenantId, Barcode = entry.Barcode },
                                                                       transaction: tx,
                                                                       cancellationToken: ct));
            if (barcodeCount > 0)
            {
                return new CatalogCoreOutcome("BARCODE_ALREADY_EXISTS", "Bu barkod zaten kullanılıyor.");
            }
        }

        // The try covers both the product insert and the barcode inserts, but the filter only
        // catches unique violations when a main barcode exists.
        try
        {
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    INSERT INTO products
                     (id, tenant_id, name, category_id, unit, is_weighted, scale_plu,
                      purchase_price, sale_price, second_sale_price, vat_rate_bp, tax_mode, critical_stock,
                      expiry_date, stock_code, product_source, central_product_id, is_domestic, product_role, is_active, created_at, updated_at)
                    VALUES
                     (@Id, @TenantId, @Name, @CategoryId, @Unit, @IsWeighted, @ScalePlu,
                      @PurchasePrice, @SalePrice, @SecondSalePrice, @VatRateBp, @TaxMode, @CriticalStock,
                      @ExpiryDate, @StockCode, @ProductSource, @CentralProductId, @IsDomestic, @ProductRole, @IsActive, @Now, @Now)
                    """,
                    new
                    {
                        Id = productId,
                        scope.TenantId,
                        Name = name,
                        CategoryId = categoryId,
                        Unit = unit,
                        request.IsWeighted,
                        ScalePlu = scalePlu,
                        request.PurchasePrice,
                        request.SalePrice,
                        request.SecondSalePrice,
                        request.VatRateBp,
                        TaxMode = taxMode,
                        request.CriticalStock,
                        ExpiryDate = expiryDate,
                        StockCode = stockCode,
                        ProductSource = productSource,
                        CentralProductId = verifiedCentralProductId,
                        request.IsDomestic,
                        ProductRole = productRole,
                        IsActive = true,
                        Now = now,
                    },
                    transaction: tx,
                    cancellationToken: ct));

            // Index 0 is primary. With no main barcode, the first kept extra becomes primary.
            // PackSize is scaled here, so 12 units are stored as 12000.
            for (var barcodeIndex = 0; barcodeIndex < allBarcodes.Count; barcodeIndex++)
            {
                await conn.ExecuteAsync(
                    new CommandDefinition(
                        """
                        INSERT INTO product_barcodes
                         (id, tenant_id, product_id, barcode, is_primary, pack_size, origin, created_at)
                        VALUES
                         (@Id, @TenantId, @ProductId, @Barcode, @IsPrimary, @PackSize, @Origin, @Now)
                        """,
                        new
                        {
                            Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now),
                            scope.TenantId,
                            ProductId = productId,
                            Barcode = allBarcodes[barcodeIndex].Barcode,
                            IsPrimary = barcodeIndex == 0,
                            PackSize = allBarcodes[barcodeIndex].PackSizeUnits * PackSizeScale,
                            Origin = allBarcodes[barcodeIndex].Origin,
                            Now = now,
                        },
                        transaction: tx,
                        cancellationToken: ct));
            }
        }
        catch (Exception exception) when (barcode is not null && IsUniqueViolation(exception))
        {
            // A concurrent create with the same barcode won the race; report the
            // winning product instead of the raw database error.
            var winning = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT product_id FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode",
                new { scope.TenantId, Barcode = barcode },
                transaction: tx,
                cancellationToken: ct));
            // The third argument carries the winning product id, so the caller can point at the
            // existing product rather than fail outright.
            return winning is null
                ? new CatalogCoreOutcome("BARCODE_RACE_UNRESOLVED", "Barkod yarış durumu tespit edildi ama kazanan kayıt okunamadı.")
                : new CatalogCoreOutcome("BARCODE_RACE_EXISTING", null, winning);
        }

        // The create succeeded with a counter-derived PLU — advance the
        // sequence past it so it is not handed out again.
        if (scaleBarcode.SequenceLocked)
        {
            // Runs only after every insert has succeeded. SequenceLocked implies the helper set a
            // PLU, which the null-forgiving operator relies on.
            await ScalePluSequence.AdvanceAsync(conn, tx, scope.TenantId, scalePlu!, now, ct);
        }

        // Zero or negative opening stock writes no movement, snapshot or stock audit.
        if (request.OpeningStock > 0)
        {
            // The opening stock always goes to the warehouse in the caller's scope, and the
            // product rows are already inserted by the time this check can fail.
            var warehouseExists = await WarehouseExistsAsync(conn, tx, scope, scope.WarehouseId, ct);
            if (!warehouseExists)
            {
                return new CatalogCoreOutcome("WAREHOUSE_NOT_FOUND", "Kimlik kapsamındaki depo bulunamadı.");
            }

            // One id links the movement row, the snapshot's last movement and the stock.opening
            // audit entry.
            var movementId = Drabeno.LocalCore.Domain.Ulid.NewUlid(now);
            await InsertStockMovementAsync(
                conn,
                tx,
                dialect,
                scope,
                scope.WarehouseId,
                movementId,
                productId,
                name,
                unit,
                "OPENING",
                request.OpeningStock,
                request.PurchasePrice,
                openingTotalCost,
                "Ürün açılış stoğu",
                now,
                ct);

            // The snapshot is given the opening quantity and the movement that produced it.
            await UpsertStockSnapshotAsync(conn, tx, dialect, scope, scope.WarehouseId, productId, request.OpeningStock, movementId, now, ct);
            await InsertAuditAsync(
                conn,
                tx,
                dialect,
                scope,
                "stock.opening",
                "StockMovement",
                movementId,
                null,
                new { ProductId = productId, WarehouseId = scope.WarehouseId, Quantity = request.OpeningStock, Unit = unit, request.PurchasePrice },
                now,
                ct);
        }

        // The audit records the effective barcode and PLU after scale derivation, not the raw
        // request values.
        await InsertAuditAsync(
            conn,
            tx,
            dialect,
            scope,
            "product.create",
            "Product",
            productId,
            null,
            new
            {
                Id = productId,
                Name = name,
                CategoryId = categoryId,
                Unit = unit,
                IsWeighted = request.IsWeighted,
                ScalePlu = scalePlu,
                request.PurchasePrice,
                request.SalePrice,
                request.SecondSalePrice,
                request.VatRateBp,
                TaxMode = taxMode,
                Barcode = barcode,
                request.CriticalStock,
                request.OpeningStock,
                ExpiryDate = expiryDate,
                StockCode = stockCode,
                IsActive = true,
                Source = request.Source,
                ProductSource = productSource,
                CentralProductId = verifiedCentralProductId,
                ProductRole = productRole,
            },
            now,
            ct);
        // A null event sequence falls back to 1 in the OK outcome.
        var eventSeq = await EmitProductEventAsync(conn, tx, dialect, scope, productId, "ProductCreated", now, ct);
        return CatalogCoreOutcome.Ok(productId, eventSeq ?? 1) with
        {
            // Return the effective PLU/barcode to the caller.
            ScalePlu = scalePlu,
            Barcode = barcode,
        };
    }
}
