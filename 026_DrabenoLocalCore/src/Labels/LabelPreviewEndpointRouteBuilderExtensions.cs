/*
 * Maps two authenticated POST routes that resolve label designs against product data so a client
 * can preview each element's final content. The single route tries, in order: a stored parked-sale
 * template, a draft parked-sale config, any stored template by id, then a draft config against a
 * product. The batch route checks and dedupes the ids, loads the templates scoped to the user's
 * tenant and branch, and picks one general product and one garment variant once. It then resolves
 * each template in request order, caching product fields per product and variant. Price designs
 * that show an old price or discount get a sample old price when the product has none, and QR
 * matrices are returned as nested arrays.
 */
using System.Data;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.Labels;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Labels.Rendering;
using Drabeno.LocalCore.Labels.SaleLabels;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Products;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Labels;

/// <summary>
/// Etiket şablonu önizleme çözücü uçları: şablon (kayıtlı id veya anlık taslak) + örnek ürün
/// → elemanların çözümlenmiş halini döner. <b>Toplu önizleme</b>:
/// <c>POST /labels/preview/resolve-batch</c> verilen her saklı şablonu mağaza ürün örneğiyle
/// (ya da istekteki ürünle) çözer.
/// </summary>
public static class LabelPreviewEndpointRouteBuilderExtensions
{
    /// <summary>Toplu önizlemede tek istekte izin verilen en çok şablon.</summary>
    public const int MaxBatchTemplates = 50;

    /// <summary>Ürün bulunamadığında çözücünün kullandığı örnek ürün adı.</summary>
    private const string SampleProductName = "Örnek Ürün";

    // İndirim gösteren şablonlar için önizleme "eski fiyatı" = satış fiyatı × 1,25,
    // 10 birimin katına en yakın değere yuvarlanır.
    /// <summary>Önizlemede eski fiyat için örnek indirim oranı (yaklaşık %20 indirim).</summary>
    private const decimal SampleOldPriceFactor = 1.25m;

    /// <summary>Önizlemede kullanılan ürün/varyant ve nereden seçildiği.</summary>
    private sealed record PreviewProduct(string ProductId, string? VariantId, string Source);

    /// <summary>Mağaza kataloğundan seçilen örnek varyant.</summary>
    private sealed class VariantPick
    {
        /// <summary>
        /// Dapper fills these from the quoted column aliases in PickStoreVariantAsync, so the
        /// property names must match those aliases.
        /// </summary>
        public string ProductId { get; set; } = string.Empty;
        public string VariantId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Both routes require an authenticated user; the builder is returned so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapLabelPreviewEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/labels/preview/resolve", ResolveAsync).RequireAuthorization();
        app.MapPost("/labels/preview/resolve-batch", ResolveBatchAsync).RequireAuthorization();
        return app;
    }

    private static async Task<IResult> ResolveBatchAsync(
        LabelPreviewBatchRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        TimeProvider clock, CancellationToken ct)
    {
        // A null list counts as empty, blank ids are dropped and duplicates are removed by ordinal
        // comparison while first-seen order is kept, so ["a", "a", " "] becomes ["a"].
        var ids = (request.TemplateIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0)
            return Results.BadRequest(new { message = "En az bir şablon belirtilmelidir.", code = "INVALID_REQUEST" });
        // The limit counts distinct ids, so sixty copies of one id still pass.
        if (ids.Length > MaxBatchTemplates)
            return Results.BadRequest(new { message = $"Tek istekte en fazla {MaxBatchTemplates} şablon önizlenebilir.", code = "INVALID_REQUEST" });

        // Tenant and branch from the user's claims scope every query below.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Captured once, so every template in the batch resolves against the same instant.
        var now = clock.GetUtcNow();
        // Dapper expands IN @Ids into one parameter per id. Templates that are deleted, belong to
        // another tenant or belong to another branch are simply not returned. Rows with a null
        // branch_id are visible to every branch.
        var templates = (await conn.QueryAsync<BatchTemplateRow>(new CommandDefinition(
            """
            SELECT id AS "Id", design_json AS "DesignJson", width_mm AS "WidthMm", height_mm AS "HeightMm", dpi AS "Dpi",
                   template_type AS "TemplateType", purpose AS "Purpose"
              FROM label_templates
             WHERE id IN @Ids AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL
            """, new { Ids = ids, scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToList();

        // Genel ürün: istekteki ürün ya da mağaza kataloğundan barkodlu örnek ürün.
        // Giysi etiketleri için varyant: seçili ürünün ilk varyantı ya da mağazanın örnek varyantı.
        PreviewProduct? general;
        PreviewProduct? garment;
        // A non-empty ProductId means the caller chose the product, so both picks are labelled
        // SELECTED.
        if (request.ProductId is { Length: > 0 })
        {
            general = new PreviewProduct(request.ProductId, request.VariantId, "SELECTED");
            // A variant is looked up only when none was given and a non-parked garment template is
            // in the batch. If the product has no active variant, the plain product is used
            // instead.
            garment = request.VariantId == null && templates.Any(t => t.TemplateType == "GARMENT_LABEL" && t.Purpose != "PARKED_SALE")
                ? await PickVariantOfAsync(conn, scope, request.ProductId, ct) ?? general
                : general;
        }
        else
        {
            // May be null when the catalog has no matching product; fields are then resolved
            // without a product id.
            general = await PickStoreProductAsync(conn, scope, ct);
            // Without a non-parked garment template the garment pick is never read, so the query
            // is skipped.
            garment = templates.Any(t => t.TemplateType == "GARMENT_LABEL" && t.Purpose != "PARKED_SALE")
                ? await PickStoreVariantAsync(conn, scope, ct)
                : null;
        }

        // Key joins product and variant ids with "|": product "p1" with no variant gives "p1|" and
        // no product gives "|". When the general and garment picks match, fields are resolved only
        // once.
        var fieldCache = new Dictionary<string, IReadOnlyDictionary<string, object?>>(StringComparer.Ordinal);
        async Task<IReadOnlyDictionary<string, object?>> FieldsOfAsync(PreviewProduct? product)
        {
            var key = product?.ProductId + "|" + product?.VariantId;
            if (!fieldCache.TryGetValue(key, out var fields))
                fieldCache[key] = fields = await ProductDataResolver.ResolveAsync(
                    conn, null, scope, product?.ProductId, product?.VariantId, now, ct);
            return fields;
        }

        // Built lazily on the first parked template and reused for the rest of the batch.
        IReadOnlyDictionary<string, object?>? parkedFields = null;
        var items = new List<object>(templates.Count);
        // Walks the ids in request order, not query order. An id with no loaded row yields null
        // and OfType drops it, so missing templates are silently left out of the response.
        foreach (var template in ids.Select(id => templates.FirstOrDefault(t => t.Id == id)).OfType<BatchTemplateRow>())
        {
            var config = JsonSerializer.Deserialize<JsonElement>(template.DesignJson);
            if (template.Purpose == "PARKED_SALE")
            {
                // Park etiketi ürün verisine bağlı değil; sabit örnek içerikle çözülür.
                parkedFields ??= ParkedSaleLabelTemplate.Fields(ParkedSaleLabelTemplate.Sample(ReceiptDisplayTime.ToLocal(now)), rawCommandMode: false);
                // Unlike the single route, this uses the stored Dpi. Parked items always report
                // SAMPLE and no sample discount.
                var result = LabelDocumentResolver.Resolve(config, template.WidthMm, template.HeightMm, template.Dpi, parkedFields);
                items.Add(ToBatchItem(template.Id, "SAMPLE", false, result));
                continue;
            }
            // Non-parked garment templates take the variant pick, all others the general one; the
            // garment pick may be null, giving SAMPLE.
            var product = template.TemplateType == "GARMENT_LABEL" ? garment : general;
            var fields = await FieldsOfAsync(product);
            // SAMPLE when no product was picked or the resolved name equals the sample product
            // name; otherwise the pick's own source (SELECTED or STORE).
            var productSource = product is null || Equals(fields.GetValueOrDefault("product.name"), SampleProductName) ? "SAMPLE" : product.Source;
            // WithSampleDiscount copies into a new dictionary, so the cached fields stay unchanged
            // for later templates.
            var discounted = WithSampleDiscount(fields, config);
            var resolved = LabelDocumentResolver.Resolve(config, template.WidthMm, template.HeightMm, template.Dpi, discounted ?? fields);
            items.Add(ToBatchItem(template.Id, productSource, discounted is not null, resolved));
        }
        return Results.Ok(new { data = items });
    }

    private static object ToBatchItem(string templateId, string productSource, bool sampleDiscount, ResolvedLabelDocument document) =>
        new
        {
            templateId,
            productSource,
            sampleDiscount,
            fields = document.Fields,
            elements = document.Elements.Select(ToElementResponse),
        };

    /// <summary>
    /// Şablon eski fiyat üstü çizili ya da otomatik indirim yüzdesi gösteren bir fiyat elemanı
    /// içeriyorsa örnek eski fiyat = satış × 1,25 (10'un katına yuvarlanmış) ve indirim yüzdesi
    /// eklenmiş alanları döner; aksi halde null.
    /// Ürün kendi `product.oldPrice`'ını zaten taşıyorsa ASLA ezilmez.
    /// </summary>
    internal static IReadOnlyDictionary<string, object?>? WithSampleDiscount(IReadOnlyDictionary<string, object?> fields, JsonElement config)
    {
        // A non-null product.oldPrice means the product carries its own old price, which is never
        // replaced.
        if (fields.TryGetValue("product.oldPrice", out var old) && old != null) return null; // ürünün gerçek eski fiyatı
        if (!fields.TryGetValue("product.salePrice", out var sale) || sale == null) return null;
        long saleValue;
        // Converted with the invariant culture; unparsable strings, unsupported types and
        // out-of-range values yield no discount instead of an error.
        try { saleValue = Convert.ToInt64(sale, System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
        // A zero or negative price, or a design with no discount-showing price element, leaves the
        // fields as they are.
        if (saleValue <= 0 || !WantsDiscount(config)) return null;
        var raw = saleValue * SampleOldPriceFactor;
        // Example: sale 79 gives raw 98.75, and 9.875 rounds to 10, so the old price is 100. Sale
        // 4 gives raw 5, and 0.5 rounds away from zero to 1, so the old price is 10.
        var oldValue = (long)(Math.Round(raw / 10m, 0, MidpointRounding.AwayFromZero) * 10);
        // Small prices can round to nothing: sale 1 gives raw 1.25, 0.125 rounds to 0, so the old
        // price is 0, which is not above 1 and yields null.
        if (oldValue <= saleValue) return null;
        // Copies all existing fields with ordinal keys and adds the two derived ones.
        var derived = new Dictionary<string, object?>(fields, StringComparer.Ordinal)
        {
            ["product.oldPrice"] = oldValue,
            ["computed.discountPercent"] = Math.Round((decimal)(oldValue - saleValue) / oldValue * 100, 0, MidpointRounding.AwayFromZero),
        };
        return derived;
    }

    private static bool WantsDiscount(JsonElement config)
    {
        // Only a JSON true counts; a string "true" or the number 1 does not.
        static bool IsTrue(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        // A design without an "elements" array never asks for a discount.
        if (!config.TryGetProperty("elements", out var elements) || elements.ValueKind != JsonValueKind.Array) return false;
        // One element of type "price" with either flag set is enough.
        foreach (var el in elements.EnumerateArray())
            if (el.TryGetProperty("type", out var t) && t.GetString() == "price"
                && (IsTrue(el, "showOldPriceStrikethrough") || IsTrue(el, "autoDiscountPercent"))) return true;
        return false;
    }

    /// <summary>Mağaza kataloğundan en son güncellenen barkodlu, aktif, fiyatlı ürün (şube fiyatı öncelikli); yoksa null.</summary>
    private static async Task<PreviewProduct?> PickStoreProductAsync(IDbConnection conn, AuthenticatedScope scope, CancellationToken ct)
    {
        // COALESCE prefers the live branch price over the product price. At least one non-deleted
        // barcode is required. The most recently updated product wins, with id breaking ties so
        // the pick is stable. With no row the scalar is null.
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT p.id FROM products p
              LEFT JOIN branch_prices bp ON bp.product_id=p.id AND bp.branch_id=@BranchId AND bp.tenant_id=p.tenant_id AND bp.deleted_at IS NULL
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active=1
               AND COALESCE(bp.sale_price, p.sale_price) > 0
               AND EXISTS (SELECT 1 FROM product_barcodes pb
                            WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL)
             ORDER BY p.updated_at DESC, p.id
             LIMIT 1
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return id is null ? null : new PreviewProduct(id, null, "STORE");
    }

    /// <summary>Mağaza kataloğundan en son güncellenen aktif, fiyatlı varyant; yoksa null.</summary>
    private static async Task<PreviewProduct?> PickStoreVariantAsync(IDbConnection conn, AuthenticatedScope scope, CancellationToken ct)
    {
        // Filters by tenant only and does not read branch prices. A variant without its own price
        // falls back to its product's price. Order follows the parent product's update time, then
        // variant id.
        var row = await conn.QueryFirstOrDefaultAsync<VariantPick>(new CommandDefinition(
            """
            SELECT p.id AS "ProductId", v.id AS "VariantId" FROM product_variants v
              JOIN products p ON p.id=v.product_id AND p.tenant_id=v.tenant_id AND p.deleted_at IS NULL AND p.is_active=1
             WHERE v.tenant_id=@TenantId AND v.deleted_at IS NULL AND v.is_active=1
               AND COALESCE(v.sale_price, p.sale_price) > 0
             ORDER BY p.updated_at DESC, v.id
             LIMIT 1
            """, new { scope.TenantId }, cancellationToken: ct));
        return row is null ? null : new PreviewProduct(row.ProductId, row.VariantId, "STORE");
    }

    /// <summary>Seçili ürünün ilk aktif varyantı; varyant yoksa null — çağıran ürünü kendi başına önizler.</summary>
    private static async Task<PreviewProduct?> PickVariantOfAsync(IDbConnection conn, AuthenticatedScope scope, string productId, CancellationToken ct)
    {
        // "First" means the lowest variant id among active, non-deleted variants of that product.
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT v.id FROM product_variants v
             WHERE v.tenant_id=@TenantId AND v.product_id=@ProductId AND v.deleted_at IS NULL AND v.is_active=1
             ORDER BY v.id
             LIMIT 1
            """, new { scope.TenantId, ProductId = productId }, cancellationToken: ct));
        // Keeps the SELECTED source because the variant belongs to the product the caller chose.
        return id is null ? null : new PreviewProduct(productId, id, "SELECTED");
    }

    /// <summary>
    /// Branch order matters. A config with type PARKED_SALE_LABEL is checked before the stored-id
    /// branch, so it wins over a TemplateId that does not name a parked template.
    /// </summary>
    private static async Task<IResult> ResolveAsync(LabelPreviewResolveRequest request,
        ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        ResolvedLabelDocument result;
        // Park etiketi şablonu ürün verisi içermez — kayıtlı id (kapsamlı) ya da anlık taslak
        // olarak örnek içerikle (ParkedSaleLabelTemplate.Sample) çözülür.
        var parkedTemplate = request.TemplateId is { Length: > 0 }
            ? await conn.QuerySingleOrDefaultAsync<ParkedSaleLabelTemplate.TemplateRow?>(new CommandDefinition(
                """
                SELECT design_json AS "DesignJson", width_mm AS "WidthMm", height_mm AS "HeightMm" FROM label_templates
                 WHERE id=@Id AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL
                   AND purpose=@Purpose
                """, new { Id = request.TemplateId, scope.TenantId, scope.BranchId, Purpose = "PARKED_SALE" },
                cancellationToken: ct))
            : null;
        // Sample parked-sale content uses the current time converted by
        // ReceiptDisplayTime.ToLocal.
        var sample = ParkedSaleLabelTemplate.Sample(ReceiptDisplayTime.ToLocal(clock.GetUtcNow()));
        // Set only when the id matched a scoped template whose purpose is PARKED_SALE; other
        // purposes fall through to the later branches.
        if (parkedTemplate is not null)
        {
            // The DPI is fixed at 203 here, not read from the row.
            result = LabelDocumentResolver.Resolve(
                JsonSerializer.Deserialize<JsonElement>(parkedTemplate.DesignJson),
                parkedTemplate.WidthMm,
                parkedTemplate.HeightMm,
                203,
                ParkedSaleLabelTemplate.Fields(sample, rawCommandMode: false));
        }
        else if (request.TemplateType == "PARKED_SALE_LABEL"
                 && request.Config is { ValueKind: JsonValueKind.Object } parkedConfig)
        {
            // Draft parked designs carry no size, so 0 by 0 is passed with 203 DPI.
            result = LabelDocumentResolver.Resolve(
                parkedConfig,
                0,
                0,
                203,
                ParkedSaleLabelTemplate.Fields(sample, rawCommandMode: false));
        }
        else if (request.TemplateId is { Length: > 0 })
        {
            // Saklı şablon: id verildiğinde config yok sayılır.
            var resolved = await LabelDocumentResolver.ResolveByTemplateIdAsync(
                conn, null, scope, request.TemplateId, request.ProductId, request.VariantId, clock.GetUtcNow(), ct);
            if (resolved is null)
                return Results.NotFound(new { message = "Etiket şablonu bulunamadı.", code = "LABEL_TEMPLATE_NOT_FOUND" });
            result = resolved;
        }
        else if (request.Config is { ValueKind: JsonValueKind.Object } config)
        {
            // A draft design is resolved against the given product and variant with zero size and
            // 203 DPI.
            result = await LabelDocumentResolver.ResolveAsync(
                conn,
                null,
                scope,
                config,
                0,
                0,
                203,
                request.ProductId,
                request.VariantId,
                clock.GetUtcNow(),
                ct);
        }
        else
            return Results.BadRequest(new { message = "templateId veya config belirtilmelidir.", code = "INVALID_REQUEST" });
        // Same fields and elements shape as each batch item, without the batch metadata.
        return Results.Ok(new
        {
            fields = result.Fields,
            elements = result.Elements.Select(ToElementResponse),
        });
    }

    /// <summary>
    /// qrMatrix stays null for elements without a QR code.
    /// </summary>
    private static object ToElementResponse(ResolvedLabelElement element) => new
    {
        id = element.Id,
        visible = element.Visible,
        bindingValue = element.BindingValue,
        barcodeModules = element.BarcodeModules,
        barcodeError = element.BarcodeError,
        qrMatrix = element.QrMatrix is { } matrix ? ToJagged(matrix) : null,
    };

    /// <summary>
    /// Copies row by row with the first dimension as rows, so a 21 × 21 matrix becomes 21 arrays of
    /// 21 values.
    /// </summary>
    private static bool[][] ToJagged(bool[,] matrix)
    {
        int rows = matrix.GetLength(0);
        int columns = matrix.GetLength(1);
        var jagged = new bool[rows][];
        for (int row = 0; row < rows; row++)
        {
            jagged[row] = new bool[columns];
            for (int column = 0; column < columns; column++)
                jagged[row][column] = matrix[row, column];
        }
        return jagged;
    }

    /// <summary>Toplu önizlemede okunan kayıtlı şablon satırı.</summary>
    private sealed class BatchTemplateRow
    {
        /// <summary>
        /// Dapper fills these from the quoted aliases in the batch query. Purpose may be null and
        /// is compared with "PARKED_SALE"; TemplateType is compared with "GARMENT_LABEL".
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string DesignJson { get; set; } = "{}";
        public string TemplateType { get; set; } = string.Empty;
        public decimal WidthMm { get; set; }
        public decimal HeightMm { get; set; }
        public int Dpi { get; set; }
        public string? Purpose { get; set; }
    }
}
