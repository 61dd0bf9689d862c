/*
 * Turns a supplier invoice file into stock through the invoice_import_headers and
 * invoice_import_lines tables. UploadAsync extracts the invoice, writes a PENDING header with an
 * expiry plus one line per invoice item with an automatic product match, and returns a review.
 * UpdateLineAsync corrects one line's quantity, cost, pack multiplier or product while the header
 * is PENDING. CommitAsync claims the header by moving it to CONSUMED, posts the matched lines as
 * one PURCHASE document, and puts the header back to PENDING if that fails. Quantities and
 * multipliers are stored scaled by 1000, and money in minor units (hundredths).
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Patron.StockAi;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Printing;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// Tedarikçi faturasından stok girişi: taslak oluşturma, satır eşleme ve kesinleştirme.
/// Kesinleştirmede eşleşmiş tüm satırlar tek bir alış belgesi olarak kaydedilir.
/// </summary>
public sealed class InvoiceImportService
{
    /// <summary>
    /// Each method asks the factory for its own connection and opens it itself, so no connection or
    /// transaction is shared between calls.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    /// <summary>
    /// StagingTtlMinutes from these options sets how long an uploaded draft stays committable
    /// before CommitAsync treats it as expired.
    /// </summary>
    private readonly InvoiceImportOptions _options;
    private readonly InvoiceExtractionRouter _router;
    private readonly StockProductMatcher _matcher;
    private readonly PrintQueueService _printQueue;
    private readonly ILogger<InvoiceImportService> _log;

    public InvoiceImportService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        InvoiceImportOptions options,
        InvoiceExtractionRouter router,
        StockProductMatcher matcher,
        PrintQueueService printQueue,
        ILogger<InvoiceImportService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _options = options;
        _router = router;
        _matcher = matcher;
        _printQueue = printQueue;
        _log = log;
    }

    /// <summary>
    /// Each result pairs a value with an error code and message, and the methods here fill exactly
    /// one of the two.
    /// </summary>
    public sealed record UploadResult(InvoiceImportReview? Review, InvoiceImportError? Error);
    public sealed record LineResult(InvoiceImportLineView? Line, InvoiceImportError? Error);
    public sealed record CommitOutcome(InvoiceImportCommitResult? Result, InvoiceImportError? Error);
    public sealed record ProductInfo(string ProductId, string Name, string Unit, long PurchasePriceMinor);

    /// <summary>
    /// Faturayı ayrıştırıp taslak olarak kaydeder. Metin içermeyen bir PDF (<c>PDF_NO_TEXT</c>)
    /// tanımlıysa fotoğraf ayrıştırıcısıyla yeniden denenir.
    /// </summary>
    public async Task<UploadResult> UploadAsync(
        AuthenticatedScope scope,
        string patronUserId,
        InvoiceSource source,
        CancellationToken ct)
    {
        // The router picks an extraction provider and a source kind (such as XML, PDF or PHOTO)
        // for the file; a null route means the file type is not handled.
        var routed = _router.Resolve(source);
        if (routed is null)
            return new UploadResult(null, new InvoiceImportError("UNSUPPORTED_FILE",
                "Desteklenmeyen dosya türü. e-Fatura XML, PDF veya fotoğraf yükleyin."));

        var extraction = await routed.Provider.ExtractAsync(source, ct);
        var sourceKind = routed.SourceKind;
        // The photo retry runs only when all of these hold: the PDF extraction returned no result,
        // its error code is PDF_NO_TEXT, and a photo fallback is configured. The draft is then
        // recorded as PHOTO, which also decides the review notice below.
        if (extraction.Result is null
            && routed.SourceKind == "PDF"
            && extraction.ErrorCode == "PDF_NO_TEXT"
            && _router.PhotoFallback is { } photoFallback)
        {
            extraction = await photoFallback.ExtractAsync(source, ct);
            sourceKind = "PHOTO";
        }

        // Any provider error code and message are passed through, and generic ones are used when
        // the provider gives none.
        if (extraction.Result is not { } data)
            return new UploadResult(null,
                new InvoiceImportError(extraction.ErrorCode ?? "EXTRACTION_FAILED",
                    extraction.ErrorMessage ?? "Fatura ayrıştırılamadı."));
        // One timestamp is used for the expiry, the header ULID, every line ULID and created_at,
        // so all rows of one upload carry the same time.
        var now = _clock.GetUtcNow();
        var expiresAt = now.AddMinutes(_options.StagingTtlMinutes);
        var headerId = Ulid.NewUlid(now).ToString();
        // The warehouse name is read on its own connection before the insert connection is opened;
        // it only feeds the returned review.
        var warehouseName = await WarehouseNameAsync(scope, ct);

        var lineViews = new List<InvoiceImportLineView>();
        using (var conn = _factory.Create())
        {
            conn.Open();
            // Text fields are cut to fixed maximum lengths by Trunc, and the invoice date is
            // stored in normalized ISO form, or null when it cannot be parsed.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO invoice_import_headers
                  (id, tenant_id, branch_id, warehouse_id, patron_user_id, source_kind, original_filename, content_type,
                   supplier_name, supplier_tax_id, invoice_number, invoice_date, currency_code, total_kdv_minor,
                   status, expires_at, created_at)
                VALUES
                  (@Id, @TenantId, @BranchId, @WarehouseId, @PatronUserId, @SourceKind, @FileName, @ContentType,
                   @SupplierName, @SupplierTaxId, @InvoiceNumber, @InvoiceDate, @CurrencyCode, @TotalKdv,
                   'PENDING', @ExpiresAt, @Now)
                """, new
                {
                    Id = headerId, scope.TenantId, scope.BranchId, scope.WarehouseId,
                    PatronUserId = patronUserId, SourceKind = sourceKind,
                    FileName = Trunc(source.FileName, 260), ContentType = Trunc(source.ContentType, 100),
                    SupplierName = Trunc(data.SupplierName, 260), SupplierTaxId = Trunc(data.SupplierTaxId, 40),
                    InvoiceNumber = Trunc(data.InvoiceNumber, 60), InvoiceDate = NormalizeDate(data.InvoiceDate),
                    CurrencyCode = Trunc(data.CurrencyCode, 8), TotalKdv = data.TotalKdvMinor,
                    ExpiresAt = expiresAt, Now = now
                }, cancellationToken: ct));

            // Line numbers start at 1 and follow the extractor's order; UpdateLineAsync and
            // CommitAsync find lines by this number together with the header id.
            var lineNo = 0;
            foreach (var line in data.Lines)
            {
                lineNo++;
                var candidates = await _matcher.SearchAsync(scope.TenantId, line.RawName, ct);
                // AutoSelect may return no candidate, in which case the line is stored UNMATCHED
                // with a null product id; otherwise it is AUTO with the chosen product.
                var auto = StockProductMatcher.AutoSelect(candidates);
                // New lines start with a pack multiplier of 1000 (1.0), so the base quantity
                // equals the invoice quantity: 2500 (2.5 units) gives 2500 * 1000 / 1000 = 2500.
                var baseQty = BaseQuantity(line.QuantityScaled, 1000L);
                var matchStatus = auto is null ? "UNMATCHED" : "AUTO";
                var lineId = Ulid.NewUlid(now).ToString();

                // The variant id is stored empty and the pack multiplier as 1000, matching the
                // base quantity computed above.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO invoice_import_lines
                      (id, header_id, tenant_id, line_no, raw_name, unit_raw, quantity_scaled, unit_price_minor,
                       line_total_minor, kdv_rate, matched_product_id, matched_variant_id, pack_multiplier_scaled,
                       base_quantity_scaled, match_status, created_at)
                    VALUES
                      (@Id, @HeaderId, @TenantId, @LineNo, @RawName, @UnitRaw, @Qty, @UnitPrice,
                       @LineTotal, @Kdv, @ProductId, '', 1000, @BaseQty, @MatchStatus, @Now)
                    """, new
                    {
                        Id = lineId, HeaderId = headerId, scope.TenantId, LineNo = lineNo,
                        RawName = Trunc(line.RawName, 400), UnitRaw = Trunc(line.UnitRaw, 20),
                        Qty = line.QuantityScaled, UnitPrice = line.UnitPriceMinor, LineTotal = line.LineTotalMinor,
                        Kdv = line.KdvRate, ProductId = auto?.ProductId, BaseQty = baseQty,
                        MatchStatus = matchStatus, Now = now
                    }, cancellationToken: ct));

                // The view is built from the values just inserted, plus the full candidate list so
                // the user can pick another product.
                lineViews.Add(BuildLineView(lineNo, line.RawName, line.UnitRaw, line.QuantityScaled,
                    line.UnitPriceMinor, line.KdvRate, auto?.ProductId, auto?.Name, auto?.Unit, matchStatus,
                    baseQty, candidates));
            }
        }

        // Only XML e-invoices skip the warning; PDF and photo extractions are flagged for manual
        // checking of every line.
        var notice = sourceKind == "XML"
            ? null
            : "Kalemler otomatik çözümlendi (yapay zekâ) — kaydetmeden önce her satırı kontrol edin.";
        // The suggestion is a separate lookup after the inserts and does not affect what was
        // stored.
        var suggestion = await SuggestSupplierAsync(scope.TenantId, data.SupplierTaxId, ct);

        return new UploadResult(new InvoiceImportReview(
            headerId, sourceKind, data.SupplierName, data.SupplierTaxId, data.InvoiceNumber,
            NormalizeDate(data.InvoiceDate), data.CurrencyCode, warehouseName, lineViews,
            notice,
            SuggestedSupplierId: suggestion?.Id, SuggestedSupplierName: suggestion?.Unvan), null);
    }

    /// <summary>Faturadaki vergi numarasını aktif tedarikçi carilerinin vergi no / TCKN alanlarıyla eşleştirir.</summary>
    private async Task<SupplierSuggestion?> SuggestSupplierAsync(
        string tenantId, string? taxId, CancellationToken ct)
    {
        // Surrounding spaces are removed before matching, and a missing or blank tax id yields no
        // suggestion without querying.
        var key = taxId?.Trim();
        if (string.IsNullOrEmpty(key)) return null;

        using IDbConnection conn = _factory.Create();
        conn.Open();
        // A tax id may match either the tax number or the national id field of an active
        // customer/supplier account of supplier type; when several match, the first by name
        // alphabetically is returned.
        return await conn.QueryFirstOrDefaultAsync<SupplierSuggestion>(new CommandDefinition(
            """
            SELECT c.id AS Id, c.unvan AS Unvan
              FROM cari_hesap c
             WHERE c.tenant_id=@TenantId AND c.is_active AND c.tip IN ('tedarikci','her_ikisi')
               AND (c.vergi_no=@Key OR c.tckn=@Key)
             ORDER BY c.unvan
             LIMIT 1
            """, new { TenantId = tenantId, Key = key }, cancellationToken: ct));
    }

    public async Task<LineResult> UpdateLineAsync(
        AuthenticatedScope scope, InvoiceImportUpdateLineRequest req, CancellationToken ct)
    {
        using IDbConnection conn = _factory.Create();
        conn.Open();

        // Expiry is read as text through the dialect helper into HeaderRow; this method checks
        // only status and scope, while the expiry cut-off is applied in CommitAsync.
        var header = await conn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(
            $"SELECT id AS Id, branch_id AS BranchId, warehouse_id AS WarehouseId, status AS Status, {_dialect.TimestampAsText("expires_at")} AS ExpiresAt FROM invoice_import_headers WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = req.StagingId, scope.TenantId }, cancellationToken: ct));
        if (header is null) return new LineResult(null, new InvoiceImportError("STAGING_NOT_FOUND", "Fatura taslağı bulunamadı."));
        // The draft must be edited from the same branch and warehouse it was uploaded in, not only
        // the same tenant.
        if (header.BranchId != scope.BranchId || header.WarehouseId != scope.WarehouseId)
            return new LineResult(null, new InvoiceImportError("SCOPE_MISMATCH", "Taslak farklı bir depo/şube bağlamında."));
        if (header.Status != "PENDING")
            return new LineResult(null, new InvoiceImportError("STAGING_INVALID", "Taslak artık düzenlenemez."));

        var row = await conn.QuerySingleOrDefaultAsync<LineRow>(new CommandDefinition(
            "SELECT line_no AS LineNo, raw_name AS RawName, unit_raw AS UnitRaw, quantity_scaled AS QuantityScaled, unit_price_minor AS UnitPriceMinor, kdv_rate AS KdvRate, matched_product_id AS MatchedProductId, match_status AS MatchStatus, pack_multiplier_scaled AS PackMultiplierScaled FROM invoice_import_lines WHERE header_id=@Header AND line_no=@LineNo AND tenant_id=@TenantId",
            new { Header = req.StagingId, req.LineNo, scope.TenantId }, cancellationToken: ct));
        if (row is null) return new LineResult(null, new InvoiceImportError("LINE_NOT_FOUND", "Satır bulunamadı."));

        // Every request field is optional: a null field keeps the stored value, so a request that
        // only changes the price leaves quantity and pack multiplier as they were.
        var qtyScaled = req.Quantity is { } q
            ? StockProductMatcher_Scale(q)
            : row.QuantityScaled;
        if (qtyScaled <= 0)
            return new LineResult(null, new InvoiceImportError("INVALID_QUANTITY", "Miktar sıfırdan büyük olmalı."));

        // Cost arrives in major units and is rounded half away from zero to minor units, for
        // example 12.345 becomes 1234.5 and then 1235.
        var unitPrice = req.UnitCost is { } p
            ? (long)Math.Round(p * 100m, MidpointRounding.AwayFromZero)
            : row.UnitPriceMinor;
        if (unitPrice < 0)
            return new LineResult(null, new InvoiceImportError("INVALID_COST", "Fiyat negatif olamaz."));

        var packScaled = req.PackMultiplier is { } pack
            ? StockProductMatcher_Scale(pack)
            : row.PackMultiplierScaled;
        if (packScaled <= 0)
            return new LineResult(null, new InvoiceImportError("INVALID_PACK_MULTIPLIER", "Koli çarpanı sıfırdan büyük olmalı."));

        string? productId = row.MatchedProductId;
        string matchStatus = row.MatchStatus;
        ProductInfo? product = null;
        // The product field has three meanings: null keeps the current match, a blank string
        // clears it to UNMATCHED, and any other value must be an active product and becomes a
        // MANUAL match.
        if (req.ProductId is { } reqProd)
        {
            if (string.IsNullOrWhiteSpace(reqProd))
            {
                productId = null;
                matchStatus = "UNMATCHED";
            }
            else
            {
                product = await GetActiveProductAsync(scope.TenantId, reqProd, ct);
                if (product is null)
                    return new LineResult(null, new InvoiceImportError("PRODUCT_UNAVAILABLE", "Seçilen ürün aktif değil."));
                productId = reqProd;
                matchStatus = "MANUAL";
            }
        }
        else if (productId is not null)
            product = await GetActiveProductAsync(scope.TenantId, productId, ct);

        // Base quantity is always recomputed from the final quantity and multiplier, for example
        // 2500 (2.5 boxes) with 12000 (12 per box) gives 2500 * 12000 / 1000 = 30000, that is 30
        // base units.
        var baseQty = BaseQuantity(qtyScaled, packScaled);
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE invoice_import_lines SET quantity_scaled=@Qty, unit_price_minor=@UnitPrice,
                   matched_product_id=@ProductId, pack_multiplier_scaled=@Pack, base_quantity_scaled=@BaseQty, match_status=@MatchStatus
             WHERE header_id=@Header AND line_no=@LineNo AND tenant_id=@TenantId
            """, new { Qty = qtyScaled, UnitPrice = unitPrice, ProductId = productId,
                Pack = packScaled, BaseQty = baseQty, MatchStatus = matchStatus,
                Header = req.StagingId, req.LineNo, scope.TenantId }, cancellationToken: ct));

        // Candidates are searched again by the line's raw name so the returned view carries a
        // current list.
        var candidates = await _matcher.SearchAsync(scope.TenantId, row.RawName, ct);
        var view = BuildLineView(row.LineNo, row.RawName, row.UnitRaw, qtyScaled, unitPrice, row.KdvRate,
            productId, product?.Name, product?.Unit, matchStatus, baseQty, candidates, packScaled);
        return new LineResult(view, null);
    }

    public async Task<CommitOutcome> CommitAsync(
        AuthenticatedScope scope, InvoiceImportCommitRequest req, CancellationToken ct)
    {
        // Set inside the claimed section and captured by the price-update callback passed to the
        // document routine.
        List<(string ProductId, long LowestUnitCostMinor)>? costLines = null;
        var now = _clock.GetUtcNow();
        using (var conn = _factory.Create())
        {
            conn.Open();
            var header = await conn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(
                $"SELECT id AS Id, branch_id AS BranchId, warehouse_id AS WarehouseId, status AS Status, {_dialect.TimestampAsText("expires_at")} AS ExpiresAt FROM invoice_import_headers WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = req.StagingId, scope.TenantId }, cancellationToken: ct));

            // Checks run in this order: existence, scope, status, expiry, payment method and
            // supplier, then line selection; none of them changes data except the expiry check.
            if (header is null) return Fail("STAGING_NOT_FOUND", "Fatura taslağı bulunamadı.");
            if (header.BranchId != scope.BranchId || header.WarehouseId != scope.WarehouseId)
                return Fail("SCOPE_MISMATCH", "Taslak farklı bir depo/şube bağlamında oluşturulmuş.");
            if (header.Status == "CONSUMED") return Fail("STAGING_ALREADY_USED", "Bu fatura zaten kaydedilmiş.");
            if (header.Status is "CANCELLED" or "EXPIRED")
                return Fail("STAGING_INVALID", "Taslak artık geçerli değil, yeniden yükleyin.");
            // An unparseable expiry becomes DateTimeOffset.MinValue and so counts as expired. The
            // EXPIRED update applies only if the header is still PENDING.
            if (ParseTimestamp(header.ExpiresAt) < now)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE invoice_import_headers SET status='EXPIRED' WHERE id=@Id AND status='PENDING'",
                    new { Id = req.StagingId }, cancellationToken: ct));
                return Fail("STAGING_EXPIRED", "Taslağın süresi doldu, lütfen yeniden yükleyin.");
            }

            // Normalize returns null for anything outside the accepted methods named in the error
            // message.
            var paymentMethod = PatronPurchasePayment.Normalize(req.PaymentMethod);
            if (paymentMethod is null)
                return Fail("INVALID_PAYMENT_METHOD", "Ödeme yöntemi NONE, CASH, CARD veya CREDIT olmalıdır.");
            var supplierId = string.IsNullOrWhiteSpace(req.SupplierId) ? null : req.SupplierId.Trim();
            // A credit purchase must name a supplier, because the debt is recorded against that
            // supplier's account.
            if (paymentMethod == "CREDIT" && supplierId is null)
                return Fail("SUPPLIER_REQUIRED", "Veresiye alış için tedarikçi seçilmelidir.");

            var allLines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
                "SELECT line_no AS LineNo, matched_product_id AS MatchedProductId, matched_variant_id AS MatchedVariantId, base_quantity_scaled AS BaseQuantityScaled, unit_price_minor AS UnitPriceMinor, kdv_rate AS KdvRate, pack_multiplier_scaled AS PackMultiplierScaled FROM invoice_import_lines WHERE header_id=@Header AND tenant_id=@TenantId ORDER BY line_no",
                new { Header = req.StagingId, scope.TenantId }, cancellationToken: ct))).AsList();
            // A line is posted only if it has a product and a positive base quantity; unmatched
            // lines are counted as skipped in the result.
            var matched = allLines.Where(l => !string.IsNullOrEmpty(l.MatchedProductId) && l.BaseQuantityScaled > 0).ToList();
            if (matched.Count == 0) return Fail("NO_MATCHED_LINES", "Kaydedilecek eşleşmiş kalem yok. Lütfen en az bir satıra ürün eşleyin.");

            // The conditional update is the claim: only one caller can move the header from
            // PENDING to CONSUMED, and a zero row count means another commit or a cancel got there
            // first.
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE invoice_import_headers SET status='CONSUMED', consumed_at=@Now WHERE id=@Id AND status='PENDING'",
                new { Id = req.StagingId, Now = now }, cancellationToken: ct));
            if (n == 0) return Fail("STAGING_ALREADY_USED", "Bu fatura zaten kaydedilmiş.");

            // From here the header is CONSUMED, so every failure path must call RevertClaimAsync
            // to make the draft usable again.
            try
            {
                // Purchase price updates use the cost per base unit including VAT, for example
                // 12000 per box of 12 at 20 percent gives 1000 net and 1200 gross. Lines with no
                // price, or whose gross rounds to zero, are left out.
                costLines = matched
                    .Where(l => l.UnitPriceMinor > 0)
                    .Select(l => (l.MatchedProductId!, GrossUnitPriceMinor(
                        BaseUnitPriceMinor(l.UnitPriceMinor, l.PackMultiplierScaled), l.KdvRate)))
                    .Where(l => l.Item2 > 0)
                    .ToList();
                // Each matched line becomes a document line in base quantity; a missing variant id
                // is sent as an empty string.
                var docLines = matched.Select(l => new CreatePosInventoryDocumentLineRequest(
                    l.MatchedProductId!, l.BaseQuantityScaled,
                    null,
                    null,
                    l.MatchedVariantId ?? "")).ToList();
                var description = string.IsNullOrWhiteSpace(req.Description) ? "Faturadan Stok Girişi" : req.Description!.Trim();
                // The staging id is passed as the document reference, and the price updates go in
                // as a callback that receives the document routine's own connection and
                // transaction; with no cost lines, no callback is passed.
                var result = await PosInventoryDocumentEndpointRouteBuilderExtensions.ExecuteDocumentCoreAsync(
                    scope, "PURCHASE", paymentMethod, supplierId, null, null, null,
                    req.StagingId, description, docLines, _factory, _dialect, _clock, _printQueue, _log, ct,
                    null, null,
                    costLines.Count == 0
                        ? null
                        : (txConn, tx, token) => CatalogEndpointRouteBuilderExtensions.UpdatePurchasePricesInTransactionAsync(
                            txConn, tx, _dialect, scope, costLines, now, token));

                // A result that carries no status code is taken as success (200); only 2xx codes
                // finish the commit.
                var statusCode = (result as IStatusCodeHttpResult)?.StatusCode ?? 200;
                if (statusCode >= 200 && statusCode < 300)
                {
                    // Recording the staging id in committed_document_id also means
                    // RevertClaimAsync will no longer touch this header.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE invoice_import_headers SET committed_document_id=@Doc WHERE id=@Id",
                        new { Doc = req.StagingId, Id = req.StagingId }, cancellationToken: ct));

                    // Consumed quantity is the sum of scaled base quantities converted back, for
                    // example 30000 plus 2500 gives 32.5.
                    var consumedQty = matched.Sum(l => l.BaseQuantityScaled);
                    return new CommitOutcome(new InvoiceImportCommitResult(
                        req.StagingId, matched.Count, allLines.Count - matched.Count,
                        (decimal)consumedQty / 1000m), null);
                }

                // For a rejected document the header is reopened and the routine's own code and
                // message are returned when its result carries them.
                await RevertClaimAsync(conn, req.StagingId, ct);
                var (code, message) = DocumentFailure(result);
                return Fail(code ?? "COMMIT_REJECTED", message ?? "Stok girişi kaydedilemedi.");
            }
            catch (Exception ex)
            {
                // Any exception from the document step or the follow-up update is logged, the
                // claim is reverted and a generic error is returned instead of throwing.
                _log.LogError(ex, "InvoiceImport commit failed for staging {Staging}", req.StagingId);
                await RevertClaimAsync(conn, req.StagingId, ct);
                return Fail("COMMIT_FAILED", "Stok işlemi sırasında beklenmeyen bir hata oluştu.");
            }
        }
    }

    /// <summary>
    /// Only a PENDING draft of this tenant is cancelled; for a missing, consumed or expired draft
    /// the update matches no row and the call still completes quietly.
    /// </summary>
    public async Task CancelAsync(AuthenticatedScope scope, string stagingId, CancellationToken ct)
    {
        using IDbConnection conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE invoice_import_headers SET status='CANCELLED' WHERE id=@Id AND tenant_id=@TenantId AND status='PENDING'",
            new { Id = stagingId, scope.TenantId }, cancellationToken: ct));
    }

    private async Task<ProductInfo?> GetActiveProductAsync(string tenantId, string productId, CancellationToken ct)
    {
        using IDbConnection conn = _factory.Create();
        conn.Open();
        // A product counts as available only if it is active and not soft-deleted in this tenant.
        var row = await conn.QuerySingleOrDefaultAsync<ProductRow>(new CommandDefinition(
            "SELECT id AS ProductId, name AS Name, unit AS Unit, purchase_price AS PurchasePrice FROM products WHERE tenant_id=@TenantId AND id=@ProductId AND is_active AND deleted_at IS NULL",
            new { TenantId = tenantId, ProductId = productId }, cancellationToken: ct));
        return row is null ? null : new ProductInfo(row.ProductId, row.Name, row.Unit, row.PurchasePrice);
    }

    private async Task<string> WarehouseNameAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using IDbConnection conn = _factory.Create();
        conn.Open();
        var name = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT name FROM warehouses WHERE id=@WarehouseId AND tenant_id=@TenantId",
            new { WarehouseId = scope.WarehouseId, TenantId = scope.TenantId }, cancellationToken: ct));
        // When no warehouse row matches, the review shows the default name.
        return name ?? "Ana Depo";
    }

    /// <summary>
    /// The pack multiplier defaults to 1000 (1.0) for fresh uploads; every scaled value is divided
    /// back for display, quantities by 1000 and prices by 100.
    /// </summary>
    private static InvoiceImportLineView BuildLineView(
        int lineNo, string rawName, string unitRaw, long qtyScaled, long unitPriceMinor, int kdvRate,
        string? productId, string? productName, string? productUnit, string matchStatus,
        long baseQtyScaled, IReadOnlyList<StockProductMatcher.Candidate> candidates,
        long packMultiplierScaled = 1000)
    {
        var candidateViews = candidates.Select(c =>
            new InvoiceImportCandidate(c.ProductId, c.Name, c.Unit, c.Score)).ToList();
        return new InvoiceImportLineView(
            lineNo, rawName, unitRaw,
            (decimal)qtyScaled / 1000m, (decimal)unitPriceMinor / 100m, kdvRate,
            (decimal)packMultiplierScaled / 1000m,
            productId, productName, matchStatus, (decimal)baseQtyScaled / 1000m,
            // Eşleşmiş ürün varsa ürünün birimi, yoksa faturadaki birim gösterilir.
            productId is null ? unitRaw : productUnit,
            candidateViews);
    }

    /// <summary>
    /// The product is computed in checked arithmetic, so an overflowing quantity times multiplier
    /// throws OverflowException instead of wrapping; the division truncates toward zero.
    /// </summary>
    private static long BaseQuantity(long inputQtyScaled, long packMultiplierScaled)
        => checked(inputQtyScaled * packMultiplierScaled) / 1000;

    /// <summary>
    /// Satır birimi (ör. koli) fiyatını temel birim başına fiyata çevirir.
    /// Çarpan pozitif ve 1'den farklıysa fiyat çarpana bölünür; aksi hâlde aynen döner.
    /// </summary>
    internal static long BaseUnitPriceMinor(long unitPriceMinor, long packMultiplierScaled)
        => packMultiplierScaled is > 0 and not 1000
            ? (long)Math.Round(unitPriceMinor * 1000m / packMultiplierScaled, 0, MidpointRounding.AwayFromZero)
            : unitPriceMinor;

    /// <summary>KDV hariç birim fiyata KDV oranını ekler; oran sıfırsa fiyat aynen döner.</summary>
    internal static long GrossUnitPriceMinor(long netUnitPriceMinor, int kdvRate)
        => kdvRate > 0
            ? (long)Math.Round(netUnitPriceMinor * (100m + kdvRate) / 100m, 0, MidpointRounding.AwayFromZero)
            : netUnitPriceMinor;

    /// <summary>
    /// Turns a decimal quantity or multiplier into thousandths, for example 1.2345 becomes 1234.5
    /// and rounds to 1235.
    /// </summary>
    private static long StockProductMatcher_Scale(decimal value)
        => (long)Math.Round(value * 1000m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keeps the first max characters; null stays null, and shorter strings are returned unchanged.
    /// </summary>
    private static string? Trunc(string? value, int max)
        => value is null ? null : (value.Length <= max ? value : value[..max]);

    /// <summary>
    /// Fatura tarihini ISO 8601 biçimine (yyyy-MM-ddTHH:mm:ssZ) getirir; yalnızca tarih verilmişse
    /// gece yarısı UTC kullanılır. Ayrıştırılamayan değerler için null döner.
    /// </summary>
    private static string? NormalizeDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var v = raw.Trim();
        // A plain date is tried first so that it is not shifted by time zone; only then is a full
        // date-time parsed, with a missing offset taken as UTC.
        if (DateOnly.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd") + "T00:00:00Z";
        if (DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            return dt.ToString("yyyy-MM-ddTHH:mm:ssZ");
        return null;
    }

    /// <summary>
    /// Belge kaydedilemediğinde taslağı yeniden PENDING durumuna alır.
    /// </summary>
    private static async Task RevertClaimAsync(IDbConnection conn, string stagingId, CancellationToken ct)
    {
        // Yalnızca henüz bir belgeye bağlanmamış tüketilmiş taslaklar geri alınır.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE invoice_import_headers SET status='PENDING', consumed_at=NULL WHERE id=@Id AND status='CONSUMED' AND committed_document_id IS NULL",
            new { Id = stagingId }, cancellationToken: ct));
    }

    private static CommitOutcome Fail(string code, string message)
        => new(null, new InvoiceImportError(code, message));

    /// <summary>
    /// Reads the failure body of a document result by serializing its value and taking the code and
    /// message properties if present.
    /// </summary>
    private static (string? Code, string? Message) DocumentFailure(IResult result)
    {
        var value = (result as IValueHttpResult)?.Value;
        // Results without a value give no code or message, so the caller falls back to its generic
        // error.
        if (value is null) return (null, null);
        try
        {
            var json = System.Text.Json.JsonSerializer.SerializeToElement(value);
            var code = json.TryGetProperty("code", out var c) ? c.GetString() : null;
            var message = json.TryGetProperty("message", out var m) ? m.GetString() : null;
            return (code, message);
        }
        catch (NotSupportedException) { return (null, null); }
    }

    /// <summary>
    /// Veritabanından metin olarak okunan zaman damgasını UTC olarak ayrıştırır;
    /// ayrıştırılamazsa <see cref="DateTimeOffset.MinValue"/> döner.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var ts)
            ? ts : DateTimeOffset.MinValue;

    /// <summary>
    /// Expiry is kept as text because the dialect helper returns it that way; ParseTimestamp turns
    /// it back into a moment.
    /// </summary>
    private sealed class HeaderRow
    {
        public string Id { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string WarehouseId { get; set; } = "";
        public string Status { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
    }

    /// <summary>
    /// Shared by the UpdateLineAsync and CommitAsync queries, which select different columns;
    /// columns not selected keep these defaults, such as UNMATCHED and a multiplier of 1000.
    /// </summary>
    private sealed class LineRow
    {
        public int LineNo { get; set; }
        public string RawName { get; set; } = "";
        public string? UnitRaw { get; set; }
        public long QuantityScaled { get; set; }
        public long UnitPriceMinor { get; set; }
        public int KdvRate { get; set; }
        public string? MatchedProductId { get; set; }
        public string? MatchedVariantId { get; set; }
        public long BaseQuantityScaled { get; set; }
        public string MatchStatus { get; set; } = "UNMATCHED";
        public long PackMultiplierScaled { get; set; } = 1000;
    }

    /// <summary>
    /// Filled by GetActiveProductAsync from aliased columns and copied into ProductInfo.
    /// </summary>
    private sealed class ProductRow
    {
        public string ProductId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "";
        public long PurchasePrice { get; set; }
    }

    /// <summary>
    /// Filled by SuggestSupplierAsync from the Id and Unvan column aliases.
    /// </summary>
    private sealed class SupplierSuggestion
    {
        public string Id { get; set; } = "";
        public string Unvan { get; set; } = "";
    }
}
