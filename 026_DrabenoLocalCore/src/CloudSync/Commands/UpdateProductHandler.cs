/*
 * Applies an UpdateProduct sync command as a partial update. It loads the product's current row,
 * overlays each field the payload supplies, validates the merged values and writes them through
 * UpdateProductCoreAsync inside the command transaction. Only after that write succeeds does it
 * align the non-primary barcodes with a barcodes array when the key is present, then reconcile
 * variants when the payload carries them. Each step runs in ctx.Tx, and the first failure is
 * returned at once without running the later steps. For nullable columns, TryProp separates an
 * absent key (keep the stored value) from a present one (take whatever the payload reads as,
 * including null), so those fields can be cleared.
 */
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Application.Models;
using Drabeno.LocalCore.Services.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Scale.PriceLabel;
using Microsoft.Extensions.DependencyInjection;
using static Drabeno.LocalCore.CatalogEndpointRouteBuilderExtensions;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// The scope factory is optional; without it, no ScaleSyncEnqueuer reaches the core update.
/// </summary>
public sealed class UpdateProductHandler(
    SqlDialect dialect,
    IServiceScopeFactory? scopeFactory = null
) : ICommandHandler
{
    private readonly SqlDialect _dialect = dialect;
    private readonly IServiceScopeFactory? _scopeFactory = scopeFactory;

    public string CommandType => "UpdateProduct";
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        JsonElement payload = ctx.Payload;
        string productId = ctx.AggregateId("id", "productId");
        if (string.IsNullOrWhiteSpace(productId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "productId zorunlu.", false);
        }

        // Booleans come back as integers through BoolAsInt, so CurrentRow holds them as long and
        // the merge compares them with 0. The Barcode subquery takes only product-level rows
        // (variant_id null or empty), preferring the primary and then the oldest row.
        var current = await ctx.Connection.QuerySingleOrDefaultAsync<CurrentRow>(
            new CommandDefinition(
                $"""
                SELECT p.name AS "Name", p.category_id AS "CategoryId", p.unit AS "Unit", {_dialect.BoolAsInt("p.is_weighted")} AS "IsWeighted",
                       p.scale_plu AS "ScalePlu", p.purchase_price AS "PurchasePrice", p.sale_price AS "SalePrice",
                       p.second_sale_price AS "SecondSalePrice", p.vat_rate_bp AS "VatRateBp", p.tax_mode AS "TaxMode",
                       p.critical_stock AS "CriticalStock", {_dialect.BoolAsInt("p.is_active")} AS "IsActive",
                       CAST(p.expiry_date AS TEXT) AS "ExpiryDate", p.stock_code AS "StockCode",
                       {_dialect.BoolAsInt("COALESCE(p.is_domestic, 0)")} AS "IsDomestic", p.row_version AS "RowVersion",
                       -- Ürünün "barkodu" DAİMA ürün-düzeyi birincildir; varyant barkodu (0032) buraya
                       -- sızarsa kısmi güncelleme onu birincil sanıp yerine yenisini yazardı.
                       (SELECT pb.barcode FROM product_barcodes pb
                         WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL
                           AND (pb.variant_id IS NULL OR pb.variant_id = '')
                         ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS "Barcode"
                  FROM products p
                 WHERE p.id=@Id AND p.tenant_id=@TenantId AND p.deleted_at IS NULL
                """,
                new { Id = productId, ctx.Scope.TenantId },
                transaction: ctx.Tx,
                cancellationToken: ct
            )
        );
        // A product that is missing, soft-deleted or owned by another tenant all end here.
        if (current is null)
        {
            return CommandOutcome.Failed("PRODUCT_NOT_FOUND", "Ürün bulunamadı.", false);
        }

        // The first value becomes the primary-barcode candidate and the second is the list of
        // extra barcodes used later by ReconcileExtraBarcodesAsync.
        var (barcodes, extras) = CreateProductHandler.ReadBarcodes(payload);

        // Name, unit and taxMode use Str with a fallback, so a missing key and an explicit null
        // both keep the stored value; these fields cannot be cleared this way.
        string name = CommandPayload.Str(payload, "name") ?? current.Name;
        string? categoryId = CommandPayload.TryProp(payload, "categoryId", out _)
            ? CommandPayload.Str(payload, "categoryId")
            : current.CategoryId;
        string unit = CommandPayload.Str(payload, "unit") ?? current.Unit;
        // The stored flag is 0 or 1, so != 0 turns it back into a bool when the payload omits
        // isWeighted.
        bool isWeighted = CommandPayload.Bool(payload, "isWeighted") ?? current.IsWeighted != 0;
        string? scalePlu = CommandPayload.TryProp(payload, "scalePlu", out _)
            ? CommandPayload.Str(payload, "scalePlu")
            : current.ScalePlu;
        long purchasePrice = CommandPayload.Long(payload, "purchasePrice") ?? current.PurchasePrice;
        long salePrice = CommandPayload.Long(payload, "salePrice") ?? current.SalePrice;
        var vatRate = CommandPayload.Int(payload, "vatRateBp");
        int vatRateBp = vatRate ?? current.VatRateBp;
        string taxMode = CommandPayload.Str(payload, "taxMode") ?? current.TaxMode;
        // Birincil barkod: yalnız payload'da barcode/barcodes geldiyse birincili ona çevir (boş dizi
        // birincili temizler); içerik hiç gelmediyse dokunma (sadece ek barkodlar değişmiş olabilir).
        string? primaryBarcode;
        if (barcodes is not null)
            primaryBarcode = barcodes;
        else if (CommandPayload.TryProp(payload, "barcodes", out _) || CommandPayload.Str(payload, "scalePrefix") is not null)
            primaryBarcode = null; // dizi açıkça boş ya da scalePrefix geldi: birincili temizle
        else
            primaryBarcode = current.Barcode;
        long criticalStock = CommandPayload.Long(payload, "criticalStock") ?? current.CriticalStock;
        bool isActive = CommandPayload.Bool(payload, "isActive") ?? current.IsActive != 0;
        // The null-forgiving unwrap relies on RequiresExpectedVersion being true for this handler.
        long expectedVersion = ctx.ExpectedVersion!.Value;

        long? secondSalePrice = CommandPayload.TryProp(payload, "secondSalePrice", out _)
            ? CommandPayload.Long(payload, "secondSalePrice")
            : current.SecondSalePrice;
        string? expiryDate = CommandPayload.TryProp(payload, "expiryDate", out _)
            ? CommandPayload.Str(payload, "expiryDate")
            : current.ExpiryDate;
        string? stockCode = CommandPayload.TryProp(payload, "stockCode", out _)
            ? CommandPayload.Str(payload, "stockCode")
            : current.StockCode;
        bool isDomestic = CommandPayload.Bool(payload, "isDomestic") ?? current.IsDomestic != 0;
        // These four values are not merged with stored data: barcodeOrigin defaults to "SYNC",
        // scalePluAuto to false, and scalePrefix is null unless sent.
        string barcodeOrigin = CommandPayload.Str(payload, "barcodeOrigin") ?? "SYNC";
        string? scalePrefix = CommandPayload.Str(payload, "scalePrefix");
        bool scalePluAuto = CommandPayload.Bool(payload, "scalePluAuto") ?? false;

        var body = new UpdateCatalogProductRequest(
            name,
            categoryId,
            unit,
            isWeighted,
            scalePlu,
            purchasePrice,
            salePrice,
            vatRateBp,
            taxMode,
            primaryBarcode,
            criticalStock,
            isActive,
            expectedVersion,
            secondSalePrice,
            expiryDate,
            stockCode,
            isDomestic,
            barcodeOrigin,
            scalePrefix,
            scalePluAuto
        );
        // Validation reuses the create-request validator by copying the merged fields. isActive,
        // isDomestic, barcodeOrigin, scalePrefix and scalePluAuto are not passed to it, so they
        // are not checked here.
        var invalid = ValidateProductForCommand(
            new CreateCatalogProductRequest(
                body.Name,
                body.CategoryId,
                body.Unit,
                body.IsWeighted,
                body.ScalePlu,
                body.PurchasePrice,
                body.SalePrice,
                body.VatRateBp,
                body.TaxMode,
                body.Barcode,
                body.CriticalStock,
                SecondSalePrice: body.SecondSalePrice,
                ExpiryDate: body.ExpiryDate,
                StockCode: body.StockCode
            )
        );
        if (invalid is not null)
        {
            return CommandOutcome.Failed(invalid.Value.Code, invalid.Value.Message, false);
        }

        using IServiceScope? diScope = _scopeFactory?.CreateScope();
        ScaleSyncEnqueuer? scaleSyncEnqueuer =
            diScope?.ServiceProvider.GetService<ScaleSyncEnqueuer>();
        // If this write fails, the method returns before barcodes or variants are touched.
        CatalogCoreOutcome outcome = await UpdateProductCoreAsync(
            ctx.Connection,
            ctx.Tx,
            _dialect,
            ctx.Scope,
            productId,
            body,
            true,
            true,
            scaleSyncEnqueuer, // aynı TX'te cihaz senkronunu tohumla.
            ctx.Now,
            ct
        );
        if (!outcome.Success)
        {
            return ChangeProductPriceHandler.Map(outcome, new { productId });
        }

        // Ek barkod uzlaştırması: istemci `barcodes` dizisini verdiyse ek barkodlar onunla
        // hizalanır — dizide olmayan mevcut ek barkod kaldırılır, dizide olup kayıtta olmayan
        // eklenir. Birincil barkod bu kapsamda DEĞİŞTİRİLMEZ (o `primaryBarcode` üzerinden geçer);
        // `barcodes` alanı hiç yoksa ek barkodlara dokunulmaz. Uzlaştırma çağıranın komut TX'i
        // (ctx.Tx) içinde çalışır.
        if (CommandPayload.TryProp(payload, "barcodes", out _))
        {
            CommandOutcome? barcodeConflict = await ReconcileExtraBarcodesAsync(
                ctx,
                _dialect,
                productId,
                extras,
                ct
            );
            if (barcodeConflict is not null)
            {
                return barcodeConflict;
            }
        }

        // Varyant haritası payload'da varsa varyantları aynı TX içinde uzlaştır.
        if (ProductVariantCommandSupport.HasVariants(payload))
        {
            CommandOutcome? variantConflict = await ProductVariantCommandSupport.ReconcileAsync(
                ctx,
                _dialect,
                productId,
                ct
            );
            if (variantConflict is not null)
            {
                return variantConflict;
            }
        }

        // On full success, the core update's result is mapped with only productId as extra data.
        return ChangeProductPriceHandler.Map(outcome, new { productId });
    }

    /// <summary>
    /// Flag properties are long because the query casts them through BoolAsInt, and ExpiryDate is a
    /// string because of CAST AS TEXT. Default values apply only when a column comes back null.
    /// </summary>
    private sealed class CurrentRow
    {
        public string Name { get; set; } = string.Empty;
        public string? CategoryId { get; set; }
        public string Unit { get; set; } = "ADET";
        public long IsWeighted { get; set; }
        public string? ScalePlu { get; set; }
        public long PurchasePrice { get; set; }
        public long SalePrice { get; set; }
        public long? SecondSalePrice { get; set; }
        public int VatRateBp { get; set; }
        public string TaxMode { get; set; } = "inclusive";
        public long CriticalStock { get; set; }
        public long IsActive { get; set; }
        public string? ExpiryDate { get; set; }
        public string? StockCode { get; set; }
        public long IsDomestic { get; set; }
        public long RowVersion { get; set; }
        public string? Barcode { get; set; }
    }

    /// <summary>
    /// IsPrimaryValue holds the BoolAsInt result, so 0 means the barcode is an extra.
    /// </summary>
    private sealed class ExistingBarcodeRow
    {
        public string Id { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public long IsPrimaryValue { get; set; }
    }

    /// <summary>
    /// Aynı komut TX'i (ctx.Tx) içinde ek barkodları <paramref name="desired"/> ile hizalar —
    /// dizide olmayan mevcut ek barkodu kaldırır, dizide olup kayıtta olmayanı
    /// <see cref="AddProductBarcodeCoreAsync"/> ile ekler. Birincil barkod dokunulmaz.
    /// Hata → başarısız sonuç; başarı → null.
    /// </summary>
    private static async Task<CommandOutcome?> ReconcileExtraBarcodesAsync(
        CommandContext ctx,
        SqlDialect dialect,
        string productId,
        IReadOnlyList<CatalogBarcodeInput> desired,
        CancellationToken ct
    )
    {
        // The list includes the primary row, which removal skips but the existing-code set below
        // still counts.
        var current = (
            await ctx.Connection.QueryAsync<ExistingBarcodeRow>(
                new CommandDefinition(
                    $"""
                    SELECT id AS "Id", barcode AS "Barcode", {dialect.BoolAsInt("is_primary")} AS "IsPrimaryValue"
                      FROM product_barcodes
                     WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
                       AND (variant_id IS NULL OR variant_id = '')
                    """,
                    new { ctx.Scope.TenantId, ProductId = productId },
                    transaction: ctx.Tx,
                    cancellationToken: ct
                )
            )
        ).ToList();
        // Barcodes are compared with ordinal, case-sensitive equality.
        var desiredCodes = desired.Select(x => x.Barcode).ToHashSet(StringComparer.Ordinal);

        // Dizide olmayan ek barkodları kaldır (birincil dokunulmaz).
        foreach (ExistingBarcodeRow row in current.Where(r =>
            r.IsPrimaryValue == 0 && !desiredCodes.Contains(r.Barcode)
        ))
        {
            CatalogCoreOutcome removed = await RemoveProductBarcodeCoreAsync(
                ctx.Connection,
                ctx.Tx,
                dialect,
                ctx.Scope,
                productId,
                row.Id,
                ctx.Now,
                ct
            );
            // A failed removal stops reconciliation, and later removals and all additions are
            // skipped.
            if (!removed.Success)
            {
                return CommandOutcome.Failed(removed.Code, removed.Message, false);
            }
        }

        // Dizide olup kayıtta olmayan ek barkodları ekle (paket çarpanıyla).
        HashSet<string> existingCodes = current.Select(r => r.Barcode).ToHashSet(StringComparer.Ordinal);
        foreach (
            CatalogBarcodeInput add in desired.Where(x => !existingCodes.Contains(x.Barcode))
        )
        {
            (CatalogCoreOutcome added, _) = await AddProductBarcodeCoreAsync(
                ctx.Connection,
                ctx.Tx,
                dialect,
                ctx.Scope,
                productId,
                add.Barcode,
                false,
                add.PackSizeUnits,
                ctx.Now,
                ct,
                add.Origin ?? "SYNC"
            );
            if (!added.Success)
            {
                return CommandOutcome.Failed(added.Code, added.Message, false);
            }
        }

        // Null tells the caller that reconciliation succeeded and the handler should continue.
        return null;
    }
}
