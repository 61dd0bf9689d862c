/*
 * Updates one catalog product inside a connection and transaction passed in by the caller, and
 * returns either an error outcome (a code plus a Turkish message) or a success outcome carrying
 * the new row version, scale warnings and the final PLU and barcode. UpdateProductCoreAsync reads
 * the current row, then runs its checks in order: placeholder, row version, campaign price, price
 * permission, cost permission, VAT with open documents, category, scale fields, PLU uniqueness and
 * barcode ownership. Only after all of them pass does it write the product, branch price, shelf
 * label, primary barcode, audit entry, product event and price history.
 * PrepareWeightedScaleFieldsAsync runs in the middle to validate the scale prefix, pick or
 * normalize the PLU and derive a weighted barcode. It may lock the PLU sequence, which the caller
 * advances only after the UPDATE succeeds. Nothing here commits or rolls back the transaction.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Catalog.Campaigns;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Scale.PriceLabel;
using Drabeno.LocalCore.Services.Catalog;
using Drabeno.LocalCore.Application.Models;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Ürün güncelleme çekirdeği: doğrulama, kayıt, barkod, denetim kaydı ve fiyat geçmişi;
    /// sonucu <c>CatalogCoreOutcome</c> olarak döner.
    /// </summary>
    internal static async Task<CatalogCoreOutcome> UpdateProductCoreAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string productId, UpdateCatalogProductRequest request, bool canChangePrice, bool canViewCost, ScaleSyncEnqueuer? scaleEnqueuer, DateTimeOffset now, CancellationToken ct)
    {
        // Placeholder products are rejected before anything else, so no later query or write runs
        // for them.
        if (await OnlinePlaceholderProduct.IsPlaceholderAsync(conn, tx, scope.TenantId, productId, ct))
        {
            return new CatalogCoreOutcome(
                "ONLINE_PLACEHOLDER_READONLY",
                "Online ürün (eşlenmemiş) sistem ürünüdür; değiştirilemez ve silinemez.");
        }

        // Fields are canonicalized once here and these local values, not the raw request, feed
        // both the UPDATE and the audit record. For example a unit of " kg " becomes "KG" and a
        // tax mode of " Incl " becomes "incl".
        string name = request.Name.Trim();
        string unit = request.Unit.Trim().ToUpperInvariant();
        string taxMode = request.TaxMode.Trim().ToLowerInvariant();
        string? categoryId = NormalizeOptional(request.CategoryId);
        string? barcode = NormalizeOptional(request.Barcode);
        string? scalePlu = NormalizeOptional(request.ScalePlu);
        string? expiryDate = NormalizeOptional(request.ExpiryDate);
        string? stockCode = NormalizeOptional(request.StockCode);

        // Both prices are read on purpose. BaseSalePrice is the product card price.
        // EffectiveSalePrice is the branch_prices row for the scope's branch if one exists,
        // otherwise the card price. For example, card 1000 and branch 900 give Effective 900. The
        // boolean columns are cast to BIGINT so they map onto the numeric IsWeightedValue and
        // IsActiveValue fields.
        const string productSql = """
            SELECT p.id AS "Id",
                   p.name AS "Name",
                   p.category_id AS "CategoryId",
                   p.unit AS "Unit",
                   CAST(CASE WHEN p.is_weighted THEN 1 ELSE 0 END AS BIGINT) AS "IsWeightedValue",
                   p.scale_plu AS "ScalePlu",
                   p.purchase_price AS "PurchasePrice",
                   p.sale_price AS "BaseSalePrice",
                   COALESCE(bp.sale_price, p.sale_price) AS "EffectiveSalePrice",
                   p.vat_rate_bp AS "VatRateBp",
                   p.tax_mode AS "TaxMode",
                   -- Ürünün "barkodu" DAİMA ürün-düzeyi birincil barkoddur; varyant barkodu (0032)
                   -- buraya sızarsa güncelleme onu birincil sanıp yerine yenisini yazardı.
                   (SELECT pb.barcode
                      FROM product_barcodes pb
                     WHERE pb.tenant_id=p.tenant_id
                       AND pb.product_id=p.id
                       AND pb.deleted_at IS NULL
                       AND (pb.variant_id IS NULL OR pb.variant_id = '')
                     ORDER BY pb.is_primary DESC, pb.created_at
                     LIMIT 1) AS "PrimaryBarcode",
                   p.critical_stock AS "CriticalStock",
                   CAST(CASE WHEN p.is_active THEN 1 ELSE 0 END AS BIGINT) AS "IsActiveValue",
                   p.second_sale_price AS "SecondSalePrice",
                   CAST(p.expiry_date AS TEXT) AS "ExpiryDate",
                   p.stock_code AS "StockCode",
                   p.row_version AS "RowVersion"
              FROM products p
              LEFT JOIN branch_prices bp
                ON bp.product_id=p.id
               AND bp.tenant_id=p.tenant_id
               AND bp.branch_id=@BranchId
               AND bp.deleted_at IS NULL
             WHERE p.id=@ProductId
               AND p.tenant_id=@TenantId
               AND p.deleted_at IS NULL
            """;
        CatalogProductUpdateRow? current = await conn.QuerySingleOrDefaultAsync<CatalogProductUpdateRow>(
            new CommandDefinition(productSql, new { ProductId = productId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (current is null)
        {
            return new CatalogCoreOutcome("PRODUCT_NOT_FOUND", "Ürün bulunamadı.");
        }
        // This first version check returns the stored version so the client can refresh. The
        // UPDATE below repeats the check in its WHERE clause to catch a write that lands between
        // this read and the update.
        if (current.RowVersion != request.RowVersion)
        {
            return new CatalogCoreOutcome(
                "ROW_VERSION_CONFLICT",
                "Ürün başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.",
                Version: current.RowVersion);
        }

        // Kampanyalı ürünlerde istemci mevcut satış fiyatını (= kampanya fiyatı) geri gönderir.
        // Gönderilen fiyat etkin kampanyanın uyguladığı fiyatla aynıysa kart fiyatı korunur.
        bool campaignPriceHeld = false;
        // The campaign lookup runs only when the client echoed the effective price and that price
        // differs from the card price. Example: base 1000, effective 800, and an active campaign
        // applying 800 with 800 sent. Then campaignPriceHeld is true and SalePrice is reset to
        // 1000, so the card price stays the same and the branch price steps further down are
        // skipped.
        if (request.SalePrice == current.EffectiveSalePrice && current.EffectiveSalePrice != current.BaseSalePrice)
        {
            ActivePriceCampaignInfo? campaign = await PriceCampaignStore.GetActiveForProductAsync(conn, scope.TenantId, scope.BranchId, productId, ct, tx, null);
            campaignPriceHeld = campaign?.AppliedPrice is long appliedCampaignPrice
                && appliedCampaignPrice == current.EffectiveSalePrice;
        }
        if (campaignPriceHeld)
        {
            // Kampanya sürerken ana satış fiyatı mevcut değerinde tutulur.
            request = request with { SalePrice = current.BaseSalePrice };
        }

        // This runs after the campaign substitution, so a user without price permission who only
        // echoes the campaign price is not rejected. Both the main and second sale price are
        // compared against the card values, not the branch price.
        if ((current.BaseSalePrice != request.SalePrice || current.SecondSalePrice != request.SecondSalePrice) && !canChangePrice)
        {
            return new CatalogCoreOutcome("PRICE_CHANGE_FORBIDDEN", "Ürün satış fiyatını değiştirmek için “" + PermissionCatalog.LabelOf("product.price.change") + "” yetkisi gerekir.");
        }

        // KŞ-021: Maliyet fiyatı (purchase_price) canViewCost yetkisi olmadan değiştirilemez;
        // yetkisiz gönderimde eski maliyet sessizce korunur.
        if (!canViewCost && request.PurchasePrice != current.PurchasePrice)
        {
            // Every later step (UPDATE, audit, price history) reads PurchasePrice from request, so
            // replacing it here keeps the stored cost everywhere.
            request = request with { PurchasePrice = current.PurchasePrice };
        }

        // KŞ-014: KDV oranı değişiyorsa ürünün açık belgesi bulunduğunda değişikliğe izin verilmez.
        if (current.VatRateBp != request.VatRateBp)
        {
            // The product is checked alone, as a one-entry map from its id to its current name.
            // Any open document found blocks the change, and the list is attached to the outcome
            // so the client can show it.
            List<BulkProductVatDocument> products = await FindOpenDocumentsForProductsAsync(
                conn, tx, scope.TenantId,
                new Dictionary<string, string>(StringComparer.Ordinal) { [productId] = current.Name }, ct);
            if (products.Count > 0)
            {
                return new CatalogCoreOutcome(
                    BulkVatOpenDocumentsCode,
                    ProductVatOpenDocumentsMessage(products))
                {
                    Documents = products
                };
            }
        }

        // The category is validated only when one is given. A null category passes through and the
        // UPDATE writes category_id as null.
        if (categoryId is not null)
        {
            const string categorySql = """
                SELECT COUNT(*) FROM categories
                 WHERE id=@CategoryId AND tenant_id=@TenantId AND deleted_at IS NULL
                """;
            long categoryCount = await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(categorySql, new { CategoryId = categoryId, scope.TenantId }, tx, cancellationToken: ct));
            if (categoryCount == 0)
            {
                return new CatalogCoreOutcome("CATEGORY_NOT_FOUND", "Kategori bulunamadı.");
            }
        }

        // A PLU counts as changed only when one is sent and its normalized form differs from the
        // stored one. A missing PLU is never a change, and this flag decides whether the PLU
        // sequence gets locked.
        string? currentScalePlu = current.ScalePlu is null ? null : NormalizePluForCompare(current.ScalePlu);
        bool pluChanged = scalePlu is not null && !string.Equals(NormalizePluForCompare(scalePlu), currentScalePlu, StringComparison.Ordinal);
        WeightedScaleFields scaleBarcode = await PrepareWeightedScaleFieldsAsync(conn, tx, scope, request.IsWeighted, request.ScalePrefix, request.ScalePluAuto, scalePlu, pluChanged, barcode, now, ct);
        // The helper may already hold the sequence lock when it fails; the error is returned as
        // is.
        if (scaleBarcode.Failure is not null) return scaleBarcode.Failure;
        scalePlu = scaleBarcode.ScalePlu;
        bool barcodeDerived = scaleBarcode.Barcode is not null;
        // A barcode derived from prefix plus PLU replaces the requested one; the helper has
        // already rejected a requested barcode that differs from it.
        if (barcodeDerived) barcode = scaleBarcode.Barcode;

        // The final PLU, possibly just allocated or normalized, is checked against the tenant's
        // other live products. Stored values are compared with leading zeros trimmed in SQL,
        // against the normalized requested value.
        if (scalePlu is not null)
        {
            if (IsZeroPlu(scalePlu))
            {
                return new CatalogCoreOutcome("INVALID_SCALE_PLU", "Terazi PLU 0 olamaz.");
            }
            const string pluSql = """
                SELECT COUNT(*) FROM products
                 WHERE tenant_id=@TenantId AND id<>@ProductId
                   AND ltrim(scale_plu, '0')=@ScalePlu AND deleted_at IS NULL
                """;
            long pluCount = await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(pluSql, new { scope.TenantId, ProductId = productId, ScalePlu = NormalizePluForCompare(scalePlu) }, tx, cancellationToken: ct));
            if (pluCount > 0)
            {
                return new CatalogCoreOutcome("SCALE_PLU_ALREADY_EXISTS", "Bu terazi PLU değeri zaten kullanılıyor.");
            }
        }

        // requestedBarcode stays null when no barcode is sent or the barcode is unused. It is
        // passed to ApplyPrimaryBarcodeAsync so that step knows whether the barcode row already
        // belongs to this product.
        CatalogBarcodeRow? requestedBarcode = null;
        if (barcode is not null)
        {
            const string barcodeSql = """
                SELECT id AS "Id", product_id AS "ProductId", barcode AS "Barcode", variant_id AS "VariantId"
                  FROM product_barcodes
                 WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL
                """;
            requestedBarcode = await conn.QuerySingleOrDefaultAsync<CatalogBarcodeRow>(
                new CommandDefinition(barcodeSql, new { scope.TenantId, Barcode = barcode }, tx, cancellationToken: ct));
            // A barcode owned by another product is rejected. One owned by this product is
            // rejected only when it belongs to one of its variants, as checked next.
            if (requestedBarcode is not null && !string.Equals(requestedBarcode.ProductId, productId, StringComparison.Ordinal))
            {
                return new CatalogCoreOutcome("BARCODE_ALREADY_EXISTS", "Bu barkod zaten kullanılıyor.");
            }
            if (requestedBarcode is not null && !string.IsNullOrEmpty(requestedBarcode.VariantId))
            {
                // 0032: varyanta ait barkod ürün düzenlemeden değiştirilemez; varyant
                // barkodlarından yönetilir.
                return new CatalogCoreOutcome("BARCODE_ALREADY_EXISTS", "Bu barkod ürünün bir varyantına ait; varyant barkodlarından yönetilmelidir.");
            }
        }

        // Every listed column is overwritten from the request, so optional fields sent as null
        // clear the stored value. row_version is incremented in SQL, and the version filter makes
        // this a compare-and-set.
        const string updateSql = """
            UPDATE products
               SET name=@Name,
                   category_id=@CategoryId,
                   unit=@Unit,
                   is_weighted=@IsWeighted,
                   scale_plu=@ScalePlu,
                   purchase_price=@PurchasePrice,
                   sale_price=@SalePrice,
                   second_sale_price=@SecondSalePrice,
                   vat_rate_bp=@VatRateBp,
                   tax_mode=@TaxMode,
                   critical_stock=@CriticalStock,
                   expiry_date=@ExpiryDate,
                   stock_code=@StockCode,
                   is_domestic=@IsDomestic,
                   is_active=@IsActive,
                   updated_at=@Now,
                   row_version=row_version + 1
             WHERE id=@ProductId
               AND tenant_id=@TenantId
               AND row_version=@RowVersion
               AND deleted_at IS NULL
            """;
        int affected = await conn.ExecuteAsync(new CommandDefinition(updateSql, new
        {
            ProductId = productId,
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
            request.IsDomestic,
            request.IsActive,
            Now = now,
            request.RowVersion
        }, tx, cancellationToken: ct));
        // Zero affected rows means the product was changed or deleted after the read above.
        if (affected != 1)
        {
            return new CatalogCoreOutcome("ROW_VERSION_CONFLICT", "Ürün başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.");
        }

        // While a campaign price is being held, the branch price and shelf label status are left
        // untouched so the campaign price stays in effect.
        if (!campaignPriceHeld)
        {
            await UpsertBranchPriceAsync(conn, tx, scope, productId, request.SalePrice, now, ct);
            await UpsertShelfLabelStatusOnPriceChangeAsync(conn, tx, scope, productId, current.EffectiveSalePrice, request.SalePrice, now, ct);
        }

        // The barcode origin is GENERATED for a derived barcode. Otherwise it is the normalized
        // origin sent by the client, or TYPED when Normalize returns null.
        await ApplyPrimaryBarcodeAsync(conn, tx, scope, productId, barcode, requestedBarcode,
            barcodeDerived ? "GENERATED" : BarcodeOrigin.Normalize(request.BarcodeOrigin) ?? "TYPED",
            now, ct);
        // The sequence is advanced only after the UPDATE succeeded and only if the helper locked
        // it. scalePlu is non-null here because a lock happens only for a changed PLU or a
        // successful allocation.
        if (scaleBarcode.SequenceLocked)
        {
            await ScalePluSequence.AdvanceAsync(conn, tx, scope.TenantId, scalePlu!, now, ct);
        }

        // Note the before snapshot records EffectiveSalePrice, the branch view, while the after
        // snapshot records the card price being written. The after row_version is request plus
        // one.
        await InsertAuditAsync(conn, tx, dialect, scope, "product.update", "Product", productId,
            new
            {
                name = current.Name,
                category_id = current.CategoryId,
                unit = current.Unit,
                is_weighted = current.IsWeightedValue != 0,
                scale_plu = current.ScalePlu,
                purchase_price = current.PurchasePrice,
                sale_price = current.EffectiveSalePrice,
                vat_rate_bp = current.VatRateBp,
                tax_mode = current.TaxMode,
                barcode = current.PrimaryBarcode,
                critical_stock = current.CriticalStock,
                is_active = current.IsActiveValue != 0,
                second_sale_price = current.SecondSalePrice,
                expiry_date = current.ExpiryDate,
                stock_code = current.StockCode,
                row_version = current.RowVersion
            },
            new
            {
                name,
                category_id = categoryId,
                unit,
                is_weighted = request.IsWeighted,
                scale_plu = scalePlu,
                purchase_price = request.PurchasePrice,
                sale_price = request.SalePrice,
                second_sale_price = request.SecondSalePrice,
                vat_rate_bp = request.VatRateBp,
                tax_mode = taxMode,
                barcode,
                critical_stock = request.CriticalStock,
                expiry_date = expiryDate,
                stock_code = stockCode,
                is_active = request.IsActive,
                row_version = request.RowVersion + 1
            }, now, ct);

        // Ürünün "aktif → pasif" geçişi ayrı bir olay türüyle yayınlanır.
        bool wasActive = current.IsActiveValue != 0;
        // ProductDeactivated is used only for an active-to-inactive change. Reactivation and every
        // other edit emit ProductUpdated.
        string updateEventType = wasActive && !request.IsActive ? "ProductDeactivated" : "ProductUpdated";
        long? eventId = await EmitProductEventAsync(conn, tx, dialect, scope, productId, updateEventType, now, ct);
        // The returned version is the event id when one is produced, otherwise the request version
        // plus one. For example, with request version 7 and no event id, the version is 8. The
        // same value is stamped on the central price history entries and returned to the client.
        long newRowVersion = eventId ?? request.RowVersion + 1;

        // Central history is recorded for purchase and sale prices, with old and new values taken
        // from the card.
        await RecordPriceChangeAsync(conn, tx, dialect, scope, productId,
            "", PriceScopeCentral, PatronBulkPriceKindPurchase,
            current.PurchasePrice, request.PurchasePrice, newRowVersion, PriceSourcePos, now, ct);
        await RecordPriceChangeAsync(conn, tx, dialect, scope, productId,
            "", PriceScopeCentral, PatronBulkPriceKindSale,
            current.BaseSalePrice, request.SalePrice, newRowVersion, PriceSourcePos, now, ct);
        // The second sale price is recorded only when the request carries one.
        if (request.SecondSalePrice.HasValue)
        {
            await RecordPriceChangeAsync(conn, tx, dialect, scope, productId,
                "", PriceScopeCentral, "second_sale",
                current.SecondSalePrice, request.SecondSalePrice.Value, newRowVersion, PriceSourcePos, now, ct);
        }
        // The branch sale entry compares against the effective branch price, has no version and is
        // skipped while a campaign price is held.
        if (!campaignPriceHeld)
        {
            await RecordPriceChangeAsync(conn, tx, dialect, scope, productId,
                "", PriceScopeBranch, PatronBulkPriceKindSale,
                current.EffectiveSalePrice, request.SalePrice, null, PriceSourcePos, now, ct);
        }

        // Warnings stay empty when no scale enqueuer is supplied.
        IReadOnlyList<string> warnings = [];
        if (scaleEnqueuer is not null)
        {
            warnings = await scaleEnqueuer.EnqueueProductUpdateAsync(
                conn, tx, scope.TenantId, scope.BranchId, productId, scope.UserId, true, ct);
        }

        // The final PLU and barcode are returned because they may differ from what was sent, for
        // example when they were allocated or generated.
        return CatalogCoreOutcome.Ok(productId, newRowVersion, warnings) with
        {
            ScalePlu = scalePlu,
            Barcode = barcode
        };
    }

    /// <summary>
    /// Works out the PLU and derived barcode for weighted products. It returns a failure outcome,
    /// the PLU to store, an optional generated barcode, and whether the PLU sequence lock was
    /// taken. The lock flag is passed through on every return after locking, so the caller knows
    /// whether to advance the sequence.
    /// </summary>
    private static async Task<WeightedScaleFields> PrepareWeightedScaleFieldsAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, bool isWeighted, string? scalePrefix, bool scalePluAuto, string? scalePlu, bool pluChanged, string? requestedBarcode, DateTimeOffset now, CancellationToken ct)
    {
        string? prefix = NormalizeOptional(scalePrefix);
        // Automatic allocation applies only when it is requested and no explicit PLU was sent; an
        // explicit PLU wins.
        bool autoPlu = scalePluAuto && scalePlu is null;
        // A prefix or automatic PLU on a non-weighted product is an error, even if scalePluAuto
        // was set.
        if ((prefix is not null || autoPlu) && !isWeighted)
        {
            return new WeightedScaleFields(
                new CatalogCoreOutcome("INVALID_SCALE_PREFIX", "Terazi öneki ve otomatik PLU yalnızca tartılı ürünlerde kullanılabilir."),
                scalePlu, null, false);
        }
        if (prefix is not null && !WeightedProductBarcode.IsValidPrefix(prefix))
        {
            return new WeightedScaleFields(
                new CatalogCoreOutcome("INVALID_SCALE_PREFIX", "Terazi öneki tam 2 rakam olmalıdır."),
                scalePlu, null, false);
        }

        // With a prefix, an explicit PLU must parse as a number and is rewritten in invariant
        // digits. If it parses to 42, it is stored as "42".
        if (prefix is not null && scalePlu is not null)
        {
            if (!WeightedProductBarcode.TryParsePlu(scalePlu, out int pluNumber, out string pluError))
            {
                return new WeightedScaleFields(
                    new CatalogCoreOutcome("INVALID_SCALE_PLU", pluError),
                    scalePlu, null, false);
            }
            scalePlu = pluNumber.ToString(CultureInfo.InvariantCulture);
        }

        bool locked = false;
        // The sequence is locked whenever a PLU is allocated or changed, so concurrent updates of
        // the same tenant cannot hand out the same number.
        if (autoPlu || pluChanged)
        {
            long sequence = await ScalePluSequence.LockAsync(conn, tx, scope.TenantId, now, ct);
            locked = true;
            if (autoPlu)
            {
                // The allocator is seeded with the locked sequence value. Next returns null when
                // no free PLU remains, which becomes SCALE_PLU_EXHAUSTED.
                ScalePluAllocator allocator = await ScalePluAllocator.LoadAsync(conn, tx, scope.TenantId, 5, ct, sequence);
                scalePlu = allocator.Next();
                if (scalePlu is null)
                {
                    return new WeightedScaleFields(
                        new CatalogCoreOutcome("SCALE_PLU_EXHAUSTED", "Bu terazi prefixi için kullanılabilir PLU numarası kalmadı."),
                        null, null, locked);
                }
            }
        }

        // Without a prefix no barcode is derived, and the PLU, possibly allocated, is returned as
        // is.
        if (prefix is null)
        {
            return new WeightedScaleFields(null, scalePlu, null, locked);
        }
        // Generation can still fail, for example on a PLU unsuitable for the prefix format. The
        // generator's own error code and message are returned.
        if (!WeightedProductBarcode.TryGenerate(prefix, scalePlu, out WeightedProductBarcode.Result generated, out string errorCode, out string errorMessage))
        {
            return new WeightedScaleFields(
                new CatalogCoreOutcome(errorCode, errorMessage),
                scalePlu, null, locked);
        }
        // A sent barcode must equal the generated one exactly. An empty request barcode was
        // already turned into null by the caller, so it passes and the generated barcode is used.
        if (requestedBarcode is not null && !string.Equals(requestedBarcode, generated.Barcode, StringComparison.Ordinal))
        {
            return new WeightedScaleFields(
                new CatalogCoreOutcome(
                    "SCALE_BARCODE_MISMATCH",
                    $"Tartılı ürün barkodu önek + PLU'dan hesaplanır; gönderilen barkod ({requestedBarcode}) " +
                    $"hesaplananla ({generated.Barcode}) uyuşmuyor."),
                scalePlu, null, locked);
        }
        return new WeightedScaleFields(null, scalePlu, generated.Barcode, locked);
    }
}
