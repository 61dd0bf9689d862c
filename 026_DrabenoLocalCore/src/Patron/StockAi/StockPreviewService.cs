/*
 * Runs a two-step stock flow: CreateAsync writes a PENDING row to ai_stock_previews under a ULID
 * token with an expiry and returns a card, and CommitAsync later redeems that token to post the
 * real stock movement. Quantities are longs scaled by 1000, and Scale and Descale convert them to
 * and from decimals. The preview's status column is the only state shared between the two calls.
 * Commit claims the row by moving it from PENDING to CONSUMED, and returns it to PENDING if
 * posting fails so the same token can be retried.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Printing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// Holds no mutable state of its own; each method opens its own connection from the factory, so
/// calls are independent apart from the rows they read and write.
/// </summary>
public sealed class StockPreviewService
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Only PreviewTtlMinutes is read here, to set each preview's expiry.
    /// </summary>
    private readonly StockAiOptions _options;
    /// <summary>
    /// Passed through only to the purchase-document call on the stock-in commit path.
    /// </summary>
    private readonly PrintQueueService _printQueue;
    private readonly ILogger<StockPreviewService> _log;

    public StockPreviewService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, StockAiOptions options, PrintQueueService printQueue, ILogger<StockPreviewService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _options = options;
        _printQueue = printQueue;
        _log = log;
    }

    /// <summary>
    /// Returns null for a missing, inactive or soft-deleted product. CommitAsync calls it again so
    /// that a product deactivated after its preview was made cannot be committed.
    /// </summary>
    public async Task<ProductInfo?> GetActiveProductAsync(string tenantId, string productId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<ProductRow>(new CommandDefinition(
            """
            SELECT id AS ProductId, name AS Name, unit AS Unit, purchase_price AS PurchasePrice
              FROM products
             WHERE tenant_id=@TenantId AND id=@ProductId AND is_active AND deleted_at IS NULL
            """,
            new { TenantId = tenantId, ProductId = productId },
            cancellationToken: ct));
        return row is null ? null : new ProductInfo(row.ProductId, row.Name, row.Unit, row.PurchasePrice);
    }

    /// <summary>
    /// Picks the variant a sentence is most likely referring to, by colour/size token match.
    /// Returns "" when there is no confident single match: zero, or more than one, candidates.
    /// </summary>
    public async Task<string> ResolveVariantFromTextAsync(string tenantId, string productId, string text, CancellationToken ct)
    {
        // Blank text gives the same "" as "no confident match" and skips the database query.
        if (string.IsNullOrWhiteSpace(text)) return "";
        using var conn = _factory.Create();
        conn.Open();
        var variants = (await conn.QueryAsync<VariantMatchRow>(new CommandDefinition(
            """
            SELECT id AS Id, color AS Color, size AS Size FROM product_variants
             WHERE tenant_id=@TenantId AND product_id=@ProductId AND is_active=1 AND deleted_at IS NULL
            """,
            new { TenantId = tenantId, ProductId = productId },
            cancellationToken: ct))).AsList();
        if (variants.Count == 0) return "";
        var lower = text.ToLowerInvariant();
        // Tokens are whole words after splitting on these separators; the set allows exact word
        // lookups below.
        var tokens = lower.Split([' ', ',', '\t', '\n', '/', '-', '\'', '.'], StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        bool Matches(VariantMatchRow v)
        {
            var color = v.Color.ToLowerInvariant();
            var size = v.Size.ToLowerInvariant();
            // Colour also matches as a substring of the whole text, so a multi-word colour or one
            // joined to other characters still counts. An empty colour or size is treated as "no
            // constraint".
            var colorOk = color.Length == 0 || tokens.Contains(color) || lower.Contains(color);
            // Size must be an exact token, so a short size such as "s" is not found inside an
            // unrelated word.
            var sizeOk = size.Length == 0 || tokens.Contains(size);
            // A variant with neither colour nor size is never a match, even though both checks
            // above pass trivially for it.
            return (color.Length > 0 || size.Length > 0) && colorOk && sizeOk;
        }
        var matched = variants.Where(Matches).ToList();
        // Example: for text "red, L" the tokens are {red, l}. Variants (red, L) and (red, M) give
        // exactly one match, so its id is returned. With variants (red, "") and (red, L), both
        // match and the result is "".
        return matched.Count == 1 ? matched[0].Id : "";
    }

    private sealed class ProductRow { public string ProductId { get; set; } = ""; public string Name { get; set; } = ""; public string Unit { get; set; } = ""; public long PurchasePrice { get; set; } }
    private sealed class VariantMatchRow { public string Id { get; set; } = ""; public string Color { get; set; } = ""; public string Size { get; set; } = ""; }

    /// <summary>
    /// Sums every snapshot row for the product in the scope's tenant, branch and warehouse; the
    /// result stays in the ×1000 scale.
    /// </summary>
    private async Task<long> CurrentStockScaledAsync(AuthenticatedScope scope, string productId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var total = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            SELECT SUM(quantity) FROM stock_snapshots
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId AND product_id=@ProductId
            """,
            new { scope.TenantId, scope.BranchId, scope.WarehouseId, ProductId = productId },
            cancellationToken: ct));
        // SUM returns NULL when no rows exist, which is reported as zero stock.
        return total ?? 0;
    }

    private async Task<string> WarehouseNameAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM warehouses WHERE id=@WarehouseId AND tenant_id=@TenantId",
            new { scope.WarehouseId, scope.TenantId },
            cancellationToken: ct));
        // An unknown warehouse id yields a fixed default name rather than failing card creation.
        return name ?? "Ana Depo";
    }

    /// <summary>
    /// inputQuantityScaled and packMultiplierScaled are both ×1000 values. Any movementKind other
    /// than exactly "STOCK_OUT" is treated as incoming stock.
    /// </summary>
    public async Task<StockAiPreviewCard> CreateAsync(AuthenticatedScope scope, string patronUserId, string conversationId,
        ProductInfo product, string inputUnit, long inputQuantityScaled, long packMultiplierScaled, CancellationToken ct,
        string movementKind = "STOCK_IN", string variantId = "")
    {
        // The product of two ×1000 values is ×1,000,000, so dividing by 1000 restores the ×1000
        // scale. Example: 2.5 boxes (2500) × 12 per box (12000) = 30,000,000, which becomes 30000,
        // i.e. 30 base units. The checked multiplication throws OverflowException on overflow.
        var baseQuantityScaled = checked(inputQuantityScaled * packMultiplierScaled) / 1000;
        // Integer division truncates, so tiny inputs can collapse to zero. Example: 0.001 × 0.5
        // gives 500 / 1000 = 0, which is rejected here.
        if (baseQuantityScaled <= 0) throw new InvalidOperationException("Hesaplanan taban miktar sıfır.");
        var signedDelta = movementKind == "STOCK_OUT" ? -baseQuantityScaled : baseQuantityScaled;
        // Stock and warehouse name are read on separate connections before the insert, so the
        // card's current stock is a snapshot taken at preview time.
        var currentStock = await CurrentStockScaledAsync(scope, product.ProductId, ct);
        var warehouseName = await WarehouseNameAsync(scope, ct);
        var now = _clock.GetUtcNow();
        var expiresAt = now.AddMinutes(_options.PreviewTtlMinutes);
        // The time-ordered token becomes the preview id. At commit it is also passed to the
        // movement calls and stored as committed_document_id.
        var token = Ulid.NewUlid(now);

        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO ai_stock_previews
              (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, conversation_id, patron_user_id,
               input_quantity_scaled, input_unit, pack_multiplier_scaled, base_quantity_scaled, base_unit,
               unit_cost_minor, current_stock_scaled, status, expires_at, created_at, movement_kind)
            VALUES
              (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @ConversationId, @PatronUserId,
               @InputQty, @InputUnit, @Multiplier, @BaseQty, @BaseUnit,
               @UnitCost, @CurrentStock, 'PENDING', @ExpiresAt, @Now, @MovementKind)
            """,
            new
            {
                Id = token,
                scope.TenantId,
                scope.BranchId,
                scope.WarehouseId,
                ProductId = product.ProductId,
                VariantId = variantId,
                ConversationId = conversationId,
                PatronUserId = patronUserId,
                InputQty = inputQuantityScaled,
                InputUnit = inputUnit,
                Multiplier = packMultiplierScaled,
                BaseQty = baseQuantityScaled,
                BaseUnit = product.Unit,
                UnitCost = product.PurchasePriceMinor,
                CurrentStock = currentStock,
                ExpiresAt = expiresAt,
                Now = now,
                MovementKind = movementKind
            },
            cancellationToken: ct));

        // ResultingStock is calculated only for display and is not stored. For a large STOCK_OUT
        // it can be negative; whether that is allowed is decided only at commit.
        return new StockAiPreviewCard(
            PreviewToken: token,
            ProductId: product.ProductId,
            ProductName: product.Name,
            InputQuantity: Descale(inputQuantityScaled),
            InputUnit: inputUnit,
            ConversionMultiplier: Descale(packMultiplierScaled),
            BaseQuantity: Descale(baseQuantityScaled),
            BaseUnit: product.Unit,
            CurrentStock: Descale(currentStock),
            ResultingStock: Descale(currentStock + signedDelta),
            WarehouseName: warehouseName,
            ExpiresAt: expiresAt,
            MovementKind: movementKind);
    }

    /// <summary>
    /// Only PENDING rows are cancelled, so consumed or expired previews keep their status. If
    /// nothing matches, the update changes nothing.
    /// </summary>
    public async Task CancelForConversationAsync(string tenantId, string conversationId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE ai_stock_previews SET status='CANCELLED' WHERE tenant_id=@TenantId AND conversation_id=@ConversationId AND status='PENDING'",
            new { TenantId = tenantId, ConversationId = conversationId },
            cancellationToken: ct));
    }

    /// <summary>
    /// For failures, Fail sets BaseQuantity to 0 and leaves the document, product and unit fields
    /// null.
    /// </summary>
    public sealed record CommitResult(bool Ok, string? DocumentId, string? ProductName, decimal BaseQuantity, string? BaseUnit, string? ErrorCode, string? ErrorMessage);

    private sealed class PreviewRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string WarehouseId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string VariantId { get; set; } = "";
        public long BaseQuantityScaled { get; set; }
        public string BaseUnit { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// Kept as text because the query selects it through the dialect's timestamp-to-text
        /// helper; ParseTimestamp converts it back.
        /// </summary>
        public string ExpiresAt { get; set; } = "";
        public string MovementKind { get; set; } = "STOCK_IN";
    }

    /// <summary>
    /// Checks run in this order: existence, scope, status, expiry, and product still active. Only
    /// after all of them pass is the row claimed, so a rejected token is never marked consumed.
    /// </summary>
    public async Task<CommitResult> CommitAsync(AuthenticatedScope scope, string previewToken, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();

        var row = await conn.QuerySingleOrDefaultAsync<PreviewRow>(new CommandDefinition(
            $"""
            SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, warehouse_id AS WarehouseId,
                   product_id AS ProductId, variant_id AS VariantId, base_quantity_scaled AS BaseQuantityScaled, base_unit AS BaseUnit,
                   status AS Status, movement_kind AS MovementKind, {_dialect.TimestampAsText("expires_at")} AS ExpiresAt
              FROM ai_stock_previews
             WHERE id=@Id AND tenant_id=@TenantId
            """,
            new { Id = previewToken, scope.TenantId },
            cancellationToken: ct));

        if (row is null) return Fail("PREVIEW_NOT_FOUND", "Önizleme bulunamadı.");
        // A token is usable only in the branch and warehouse where the preview was created, even
        // within the same tenant.
        if (row.BranchId != scope.BranchId || row.WarehouseId != scope.WarehouseId) return Fail("PREVIEW_SCOPE_MISMATCH", "Önizleme farklı bir depo/şube bağlamında oluşturulmuş.");
        if (row.Status is "CONSUMED") return Fail("PREVIEW_ALREADY_USED", "Bu önizleme zaten onaylanmış.");
        if (row.Status is "CANCELLED" or "EXPIRED") return Fail("PREVIEW_INVALID", "Önizleme artık geçerli değil, lütfen yeniden oluşturun.");
        // An unparsable timestamp becomes DateTimeOffset.MinValue and is therefore treated as
        // expired.
        if (ParseTimestamp(row.ExpiresAt) < now)
        {
            // The status guard stops this update from overwriting a row that another request has
            // just claimed.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE ai_stock_previews SET status='EXPIRED' WHERE id=@Id AND status='PENDING'",
                new { Id = previewToken }, cancellationToken: ct));
            return Fail("PREVIEW_EXPIRED", "Önizlemenin süresi doldu, lütfen yeniden oluşturun.");
        }

        var product = await GetActiveProductAsync(scope.TenantId, row.ProductId, ct);
        if (product is null) return Fail("PRODUCT_UNAVAILABLE", "Ürün artık aktif değil.");

        // The conditional update is the claim. When two commits race, only one sees an affected
        // row count of 1, and the other gets 0 and is reported as already used.
        var claimed = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE ai_stock_previews SET status='CONSUMED', consumed_at=@Now WHERE id=@Id AND status='PENDING'",
            new { Id = previewToken, Now = now }, cancellationToken: ct));
        if (claimed == 0) return Fail("PREVIEW_ALREADY_USED", "Bu önizleme zaten onaylanmış.");

        try
        {
            if (row.MovementKind == "STOCK_OUT")
            {
                // Stock-out is posted as a WASTE movement with a negative scaled quantity.
                var waste = await CatalogEndpointRouteBuilderExtensions.ExecuteStockMovementCoreAsync(
                    scope, scope.WarehouseId, previewToken, row.ProductId, "WASTE", -row.BaseQuantityScaled,
                    "AI Hızlı Stok Çıkışı (fire/zayi)", _factory, _dialect, _clock, ct);
                if (waste.Success)
                {
                    await MarkCommittedAsync(conn, previewToken, ct);
                    return new CommitResult(true, previewToken, product.Name, Descale(row.BaseQuantityScaled), product.Unit, null, null);
                }

                await RevertClaimAsync(conn, previewToken, ct);
                // Any other error code and message are passed through, with defaults when they are
                // null.
                return waste.ErrorCode == "NEGATIVE_STOCK_NOT_ALLOWED"
                    ? Fail("INSUFFICIENT_STOCK", "Stok yetersiz — bu miktarda çıkış yapılamıyor.")
                    : Fail(waste.ErrorCode ?? "COMMIT_REJECTED", waste.ErrorMessage ?? "Stok çıkışı kaydedilemedi.");
            }
            else
            {
                // Stock-in is posted as a single-line PURCHASE document carrying the variant id
                // from the preview.
                var inventoryLines = new List<CreatePosInventoryDocumentLineRequest>
                {
                    new(row.ProductId, row.BaseQuantityScaled, null, null, row.VariantId)
                };
                var movementResult = await PosInventoryDocumentEndpointRouteBuilderExtensions.ExecuteDocumentCoreAsync(
                    scope, "PURCHASE", "NONE", null, null, null, null, previewToken, "AI Hızlı Stok Girişi",
                    inventoryLines, _factory, _dialect, _clock, _printQueue, _log, ct);
                // A result with no status code counts as 200, so only an explicit non-2xx code is
                // treated as a rejection.
                var statusCode = (movementResult as IStatusCodeHttpResult)?.StatusCode ?? 200;
                if (statusCode is >= 200 and < 300)
                {
                    await MarkCommittedAsync(conn, previewToken, ct);
                    return new CommitResult(true, previewToken, product.Name, Descale(row.BaseQuantityScaled), product.Unit, null, null);
                }

                await RevertClaimAsync(conn, previewToken, ct);
                return Fail("COMMIT_REJECTED", "Stok girişi kaydedilemedi.");
            }
        }
        catch (Exception ex)
        {
            // Any exception after the claim is logged and the claim is released, so the user can
            // retry with the same token.
            _log.LogError(ex, "AI stock commit failed for preview {Token}", previewToken);
            await RevertClaimAsync(conn, previewToken, ct);
            return Fail("COMMIT_FAILED", "Stok işlemi sırasında beklenmeyen bir hata oluştu.");
        }
    }

    /// <summary>
    /// Stores the preview token itself as the committed document id. From then on RevertClaimAsync
    /// will no longer reopen the row.
    /// </summary>
    private static async Task MarkCommittedAsync(IDbConnection conn, string previewToken, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE ai_stock_previews SET committed_document_id=@Doc WHERE id=@Id",
            new { Id = previewToken, Doc = previewToken }, cancellationToken: ct));

    /// <summary>
    /// Returns a claimed but uncommitted row to PENDING. The committed_document_id guard means a
    /// preview already marked committed stays CONSUMED.
    /// </summary>
    private static async Task RevertClaimAsync(IDbConnection conn, string previewToken, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE ai_stock_previews SET status='PENDING', consumed_at=NULL WHERE id=@Id AND status='CONSUMED' AND committed_document_id IS NULL",
            new { Id = previewToken }, cancellationToken: ct));

    private static CommitResult Fail(string code, string message) => new(false, null, null, 0, null, code, message);

    /// <summary>
    /// AssumeUniversal reads a text with no offset as UTC, and AdjustToUniversal normalises the
    /// result to UTC.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Example: 1234 becomes 1.234.
    /// </summary>
    public static decimal Descale(long scaled) => scaled / 1000m;

    /// <summary>
    /// Example: 1.2345 becomes 1234.5, which rounds away from zero to 1235; -1.2345 becomes -1235.
    /// </summary>
    public static long Scale(decimal value) => (long)Math.Round(value * 1000, MidpointRounding.AwayFromZero);

    /// <summary>
    /// PurchasePriceMinor is filled from the purchase_price column and written to the preview as
    /// unit_cost_minor.
    /// </summary>
    public sealed record ProductInfo(string ProductId, string Name, string Unit, long PurchasePriceMinor);
}
