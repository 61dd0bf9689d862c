/*
 * Imports a validated sector template into one tenant: categories, products with scale PLUs and
 * barcodes, POS shortcuts and their images. All of these are written inside a single database
 * transaction, with one starter_pack_items mapping row per created entity, so a later run of the
 * same template recognizes and skips what an earlier import made. ImportAsync first checks the
 * request modes and the template, stages images into a temporary directory, then walks categories
 * and then products in order, placing images into the app data directories as it goes. On success
 * it marks the application row COMPLETED, writes an audit entry and commits. A conflict rolls back
 * and deletes placed files; an exception does the same and then records a FAILED application row
 * through a separate connection.
 */
using System.Data;
using Dapper;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CentralCatalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Onaylı bir template'i mağazaya yazar. Tek transaction + rollback; mevcut verilerin üzerine otomatik
/// overwrite YOK. Template ürünleri & kısayolları normal products / pos_shortcuts tablolarına yazılır.
/// </summary>
public sealed class SectorTemplateImportService
{
    /// <summary>
    /// Supplies the template entry, the parsed template and its raw bytes, which validation and
    /// image staging both read.
    /// </summary>
    private readonly SectorTemplateCatalog _catalog;
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IAppDataPaths _appDataPaths;
    private readonly ProductTemplateAssetService _assets;
    private readonly TimeProvider _clock;
    private readonly ILogger<SectorTemplateImportService> _logger;
    /// <summary>
    /// Check is called at named checkpoints during the import; anything it throws lands in the same
    /// catch block as a real failure, so the rollback and file cleanup paths run.
    /// </summary>
    private readonly IImportFaultInjector _faultInjector;
    /// <summary>
    /// Optional; when it is null, a successful import simply makes no enrichment request.
    /// </summary>
    private readonly CatalogEnrichmentTrigger? _enrichmentTrigger;

    public SectorTemplateImportService(
        SectorTemplateCatalog catalog,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        ProductTemplateAssetService assets,
        TimeProvider clock,
        ILogger<SectorTemplateImportService> logger,
        IImportFaultInjector faultInjector,
        CatalogEnrichmentTrigger? enrichmentTrigger = null)
    {
        _catalog = catalog;
        _factory = factory;
        _dialect = dialect;
        _appDataPaths = appDataPaths;
        _assets = assets;
        _clock = clock;
        _logger = logger;
        _faultInjector = faultInjector;
        _enrichmentTrigger = enrichmentTrigger;
    }

    /// <summary>
    /// Returns an outcome that pairs a success flag with the HTTP result; only the path that
    /// commits returns true. The mode and template checks run before any file or database work, so
    /// a rejected request leaves nothing behind.
    /// </summary>
    public async Task<SectorTemplateImportOutcome> ImportAsync(string templateId,
        SectorTemplateImportRequest request, AuthenticatedScope scope, CancellationToken ct)
    {
        // Both modes are checked against their allowed sets up front, so the loop below can
        // compare them with plain string literals.
        if (!SectorTemplateDuplicateMode.IsValid(request.DuplicateMode))
            return new SectorTemplateImportOutcome(false, Invalid("Geçersiz duplicateMode.", "INVALID_DUPLICATE_MODE"));
        if (!SectorTemplateMissingImageMode.IsValid(request.MissingImageMode))
            return new SectorTemplateImportOutcome(false, Invalid("Geçersiz missingImageMode.", "INVALID_MISSING_IMAGE_MODE"));

        // A null from the catalog means there is no template with this id, and the import answers
        // 404.
        var resolved = await _catalog.GetTemplateAsync(templateId, ct);
        if (resolved is null)
            return new SectorTemplateImportOutcome(false, Results.NotFound(new { error = "Şablon bulunamadı.", code = "TEMPLATE_NOT_FOUND" }));
        var (entry, template, rawBytes) = resolved;

        // Validation sees the parsed template, its raw bytes and the entry's kind. Any error
        // aborts with every error and warning listed; warnings alone let the import continue.
        var validation = SectorTemplateValidator.Validate(template, rawBytes, entry.Kind);
        if (!validation.IsValid)
        {
            return new SectorTemplateImportOutcome(false, Results.BadRequest(new
            {
                error = "Şablon doğrulaması başarısız.",
                code = "VALIDATION_FAILED",
                errors = validation.Errors.Select(e => new { code = e.Code, message = e.Message, itemType = e.ItemType, itemKey = e.ItemKey }),
                warnings = validation.Warnings.Select(w => new { code = w.Code, message = w.Message, itemType = w.ItemType, itemKey = w.ItemKey }),
            }));
        }

        // These are keys of images the template references but does not carry. Under STOP any such
        // key aborts the import; in any other mode the import proceeds and each missing key counts
        // as one warning.
        var missingImageKeys = validation.Warnings
            .Where(w => w.Code == "MISSING_IMAGE_FILE").Select(w => w.ItemKey).ToHashSet();
        if (missingImageKeys.Count > 0 && request.MissingImageMode == "STOP")
        {
            return new SectorTemplateImportOutcome(false, Results.BadRequest(new
            {
                error = "Eksik görsel dosyaları nedeniyle import durduruldu.",
                code = "MISSING_IMAGES",
                missingImages = missingImageKeys,
            }));
        }

        // A null or empty selection means every product in the template is imported. A non-empty
        // selection limits products to those exact, case-sensitive keys.
        var selectedKeys = request.SelectedProductKeys is { Count: > 0 }
            ? request.SelectedProductKeys.ToHashSet(StringComparer.Ordinal)
            : null;
        // One timestamp is taken and reused for every id, row and audit entry of this import, so
        // all created rows share the same created_at.
        var now = _clock.GetUtcNow();
        var applicationId = Ulid.NewUlid(now);

        // Staging happens before the transaction. The staging directory is removed after commit,
        // on a conflict rollback and in the catch block.
        var stagingDir = _assets.CreateStagingDirectory();
        // Holds the full paths of image files this import newly created, so they can be deleted if
        // the transaction is rolled back.
        var placedFiles = new List<string>();
        var counters = new ImportCounters { WarningsCount = missingImageKeys.Count };

        // When CopyImages is false this map stays empty. Shortcuts then get no image either,
        // because CreateShortcutAsync looks images up in this same map.
        var staged = request.CopyImages
            ? _assets.StageImages(template, rawBytes, stagingDir).ToDictionary(s => s.ImageKey, s => s)
            : new Dictionary<string, StagedTemplateImage>(StringComparer.Ordinal);

        using var conn = _factory.Create();
        conn.Open();
        // The shortcut layout scope is resolved before the transaction opens. Its terminal id is
        // what shortcut lookups, rows and mappings use, not necessarily the caller's terminal.
        var shortcutScope = await PosShortcutLayoutScope.ResolveAsync(conn, scope, ct);
        using var tx = conn.BeginTransaction();
        // Used for the early conflict returns inside the try. It rolls back, deletes only newly
        // placed files and removes the staging directory. It writes no FAILED application row, so
        // the IMPORTING insert simply disappears with the rollback.
        IResult RollbackAndDiscard(IResult result)
        {
            Rollback(tx, result);
            foreach (var file in placedFiles)
            {
                try { if (File.Exists(file)) File.Delete(file); } catch { }
            }
            _assets.CleanupStagingDirectory(stagingDir);
            return result;
        }
        try
        {
            // Application kaydı (IMPORTING) — transaction'un parçası; başarısız olursa tüm transaction
            // geri alınır, FAILED kaydı ayrı bir işlemle yazılır (bkz. TryWriteFailedApplicationAsync).
            await conn.ExecuteAsync(new CommandDefinition("INSERT INTO starter_pack_applications\r\n (id, tenant_id, pack_key, pack_version, applied_by_user_id, applied_at, created_at,\r\n  status, branch_id, terminal_id, started_at, updated_at, row_version, pack_kind)\r\nVALUES\r\n (@Id, @TenantId, @PackKey, @PackVersion, @UserId, @Now, @Now,\r\n  'IMPORTING', @BranchId, @TerminalId, @Now, @Now, 1, @PackKind)", new { Id = applicationId, scope.TenantId, PackKey = templateId, PackVersion = entry.TemplateVersion, PackKind = entry.ResolvedKind, UserId = scope.UserId, BranchId = scope.BranchId, TerminalId = scope.TerminalId, Now = now }, tx, cancellationToken: ct));

            // --- Kategoriler ---
            var categoryIdByKey = new Dictionary<string, string>(StringComparer.Ordinal);
            if (request.CreateCategories)
            {
                foreach (var category in template.Categories)
                {
                    // A mapping from an earlier import of this template wins: that category is
                    // reused, counted as skipped, and gets no new mapping row.
                    var mapped = await GetMappedEntityIdAsync(conn, tx, scope, templateId, "CATEGORY", category.Key, null, null, ct);
                    if (mapped is not null)
                    {
                        categoryIdByKey[category.Key] = mapped;
                        counters.CategoriesSkipped++;
                        continue;
                    }

                    // An existing live category with the same normalized name is reused rather
                    // than duplicated. It still receives a mapping here and counts as created.
                    var categoryId = await FindOrCreateCategoryAsync(conn, tx, _dialect, scope, category.Name, now, ct);
                    categoryIdByKey[category.Key] = categoryId;
                    await InsertMappingAsync(conn, tx, scope, applicationId, templateId, entry.TemplateVersion,
                        "CATEGORY", category.Key, null, null, categoryId, null, now, ct);
                    counters.CategoriesCreated++;
                }
            }
            else
            {
                // Kategorileri kendimiz OLUŞTURMUYORSAK (kullanıcı "Kategorileri oluştur"u işaretlemedi),
                // ürün/kısayol eşleştirmesi YİNE de şablondaki kategori key'i olmadan çalışamaz — önceden
                // oluşturulmuş kategorilerden key -> entity_id eşleşmesini (varsa) geri yükle.
                foreach (var category in template.Categories)
                {
                    var existing = await GetMappedEntityIdAsync(conn, tx, scope, templateId, "CATEGORY", category.Key, null, null, ct);
                    // The fallback uses the same trim-and-uppercase normalization as
                    // FindOrCreateCategoryAsync. Keys that resolve neither way stay out of
                    // categoryIdByKey. Their products are then skipped with a warning, or abort
                    // under FAIL_ON_CONFLICT, and their shortcuts are skipped with a warning.
                    existing ??= await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT id FROM categories WHERE tenant_id=@TenantId AND name_normalized=@Normalized AND deleted_at IS NULL", new { scope.TenantId, Normalized = category.Name.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
                    if (existing is not null) categoryIdByKey[category.Key] = existing;
                }
            }

            // Reached once, after every category has been resolved or created.
            _faultInjector.Check(ImportFaultCheckpoint.AfterCategoriesCreated);

            // --- Ürünler ve kısayollar ---
            var productIdByKey = new Dictionary<string, string>(StringComparer.Ordinal);
            // Holds products that received an allocated PLU in this run; their shortcut
            // eligibility is judged from template fields instead of database rows.
            var autoPluProductIds = new HashSet<string>(StringComparer.Ordinal);
            // The allocator and the tenant's weighted barcode prefix are loaded lazily, once, when
            // the first weighted product is reached. Imports without weighted products never touch
            // the PLU sequence.
            ScalePluAllocator? pluAllocator = null;
            string? weightedPrefix = null;
            // Kısayol sıralaması: kategori başına ilk boş pozisyon bir kez okunur (SELECT MAX), sonraki
            // kısayollar için değer bellekte +10 ilerletilir — kısayol başına ayrı SELECT yapılmaz.
            var shortcutSortOrderCache = new Dictionary<string, long>(StringComparer.Ordinal);
            if (request.CreateProducts)
            {
                foreach (var product in template.Products)
                {
                    // An unselected product is skipped entirely, including its shortcut, and is
                    // not counted anywhere.
                    if (selectedKeys is not null && !selectedKeys.Contains(product.Key)) continue;

                    // A product already mapped from an earlier import keeps its id in
                    // productIdByKey. Its shortcut can therefore still be created below, even
                    // though the product itself is skipped.
                    var mapped = await GetMappedEntityIdAsync(conn, tx, scope, templateId, "PRODUCT", product.Key, null, null, ct);
                    if (mapped is not null)
                    {
                        productIdByKey[product.Key] = mapped;
                        counters.ProductsSkipped++;
                    }
                    else if (!categoryIdByKey.TryGetValue(product.CategoryKey, out var categoryId))
                    {
                        // FAIL_ON_CONFLICT turns the unresolved category into a 409 and undoes
                        // everything written so far. Any other valid mode skips the product and
                        // counts a warning.
                        if (request.DuplicateMode == "FAIL_ON_CONFLICT")
                            return new SectorTemplateImportOutcome(false, RollbackAndDiscard(Results.Conflict(new { error = $"'{product.Key}' ürünü için kategori çözülemedi.", code = "CATEGORY_UNRESOLVED", key = product.Key })));
                        counters.ProductsSkipped++;
                        counters.WarningsCount++;
                    }
                    else
                    {
                        // Template mapping'i olmayan aynı isimde bir ürün varsa (farklı bir kaynaktan oluşmuş
                        // olsa bile) skip/fail kararı uygulanır — "zaten var olan ürünü sessizce default
                        // değerlerle güncelleme" YOK.
                        var nameCollision = await conn.ExecuteScalarAsync<long>(
                            new CommandDefinition("SELECT COUNT(*) FROM products WHERE tenant_id=@TenantId AND LOWER(name)=LOWER(@Name) AND deleted_at IS NULL",
                                new { scope.TenantId, product.Name }, tx, cancellationToken: ct));
                        // The name check is case-insensitive through LOWER on both sides and
                        // ignores soft-deleted products. A product skipped here gets no entry in
                        // productIdByKey, so no shortcut is made for it.
                        if (nameCollision > 0)
                        {
                            if (request.DuplicateMode == "FAIL_ON_CONFLICT")
                                return new SectorTemplateImportOutcome(false, RollbackAndDiscard(Results.Conflict(new { error = $"'{product.Name}' isimli ürün zaten mevcut (template mapping'i yok).", code = "PRODUCT_NAME_CONFLICT", key = product.Key })));
                            counters.ProductsSkipped++;
                            counters.WarningsCount++;
                        }
                        else
                        {
                            string? autoPlu = null;
                            var isWeighted = SectorTemplateValidator.ResolveIsWeighted(product);
                            if (isWeighted)
                            {
                                if (pluAllocator is null)
                                {
                                    // LockAsync runs inside the import transaction, and its
                                    // baseline is handed to the allocator. AdvanceAsync below is
                                    // then called once per weighted product with the PLU that
                                    // product ends up with.
                                    var baseline = await ScalePluSequence.LockAsync(
                                        conn, tx, scope.TenantId, now, ct);
                                    pluAllocator = await ScalePluAllocator.LoadAsync(
                                        conn, tx, scope.TenantId,
                                        5, ct,
                                        baseline);
                                    weightedPrefix = await WeightedProductBarcodeSettingsEndpoints
                                        .GetDefaultPrefixAsync(conn, tx, scope.TenantId, ct);
                                }
                                // pluCode bir öneridir: bu mağaza için kullanım dışıysa yeni PLU üretilir
                                // (PLU çakışması ürünü reddetmez — uyarı + yeni PLU olarak çözülür).
                                var preferred = string.IsNullOrWhiteSpace(product.PluCode) ? null : product.PluCode.Trim();
                                // When Reserve returns false, the template's PLU is not taken for
                                // this product. One warning is counted and an allocated PLU is
                                // used instead. For example, a template PLU that is already in use
                                // makes preferred null, and autoPlu then takes Next().
                                if (preferred is not null && !pluAllocator.Reserve(preferred))
                                {
                                    counters.WarningsCount++;
                                    preferred = null;
                                }
                                if (preferred is null)
                                    autoPlu = pluAllocator.Next();
                                await ScalePluSequence.AdvanceAsync(
                                    conn, tx, scope.TenantId, autoPlu ?? preferred, now, ct);
                            }
                            // Only autoPlu is passed explicitly; a successfully reserved template
                            // PLU reaches the product row through product.PluCode inside
                            // CreateProductAsync.
                            var productId = await CreateProductAsync(conn, tx, scope, product, categoryId, staged, autoPlu, weightedPrefix, now, ct);
                            if (autoPlu is not null) autoPluProductIds.Add(productId);
                            productIdByKey[product.Key] = productId;
                            await InsertMappingAsync(conn, tx, scope, applicationId, templateId, entry.TemplateVersion,
                                "PRODUCT", product.Key, null, null, productId, null, now, ct);
                            counters.ProductsCreated++;

                            // Fires after each created product, so an exception here rolls back
                            // every product and mapping created so far.
                            _faultInjector.Check(ImportFaultCheckpoint.AfterProductsCreated);

                            // --- Ürün görseli ---
                            if (request.CopyImages && !string.IsNullOrWhiteSpace(product.ImageKey) && staged.TryGetValue(product.ImageKey, out var productImage))
                            {
                                // Each call gets a fresh ULID name. When WasNewlyCreated is false
                                // the file was already present; it is not added to placedFiles, so
                                // a rollback leaves it in place.
                                var placed = _assets.PlaceImage(productImage.StagedFilePath, _appDataPaths.ProductImagesDirectory, Ulid.NewUlid(now), productImage.Extension);
                                if (placed.WasNewlyCreated)
                                {
                                    placedFiles.Add(Path.Combine(_appDataPaths.ProductImagesDirectory, placed.FileName));
                                    _faultInjector.Check(ImportFaultCheckpoint.AfterFirstImageMoved);
                                }
                                // image_path stores only the file name; the directory comes from
                                // the app data paths.
                                await conn.ExecuteAsync(new CommandDefinition("UPDATE products SET image_path=@ImagePath, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId", new { ImagePath = placed.FileName, Now = now, Id = productId, scope.TenantId }, tx, cancellationToken: ct));
                                await StoreSharedImageAsync(conn, tx, "product", scope.TenantId, _appDataPaths.ProductImagesDirectory, placed.FileName, now, ct);
                                // ImagesCopied counts product images only; shortcut images placed
                                // in CreateShortcutAsync are not counted.
                                counters.ImagesCopied++;
                            }
                        }
                    }

                    // --- Kısayol ---
                    if (!request.CreateShortcuts || !product.CreateShortcut) continue;
                    // Products skipped for a name collision or an unresolved category have no id
                    // here and get no shortcut.
                    if (!productIdByKey.TryGetValue(product.Key, out var shortcutProductId)) continue;

                    // Shortcut mappings are keyed by branch and layout terminal. The same template
                    // can therefore add shortcuts on another terminal even when its products are
                    // already mapped.
                    var mappedShortcut = await GetMappedEntityIdAsync(conn, tx, scope, templateId, "SHORTCUT", product.Key, scope.BranchId, shortcutScope.TerminalId, ct);
                    if (mappedShortcut is not null)
                    {
                        counters.ShortcutsSkipped++;
                        continue;
                    }

                    // Otomatik PLU atanan ürünlerde şablondaki barkod/PLU üzerinden; aksi halde
                    // mevcut ürün kaydı üzerinden otomatik kısayol uygunluk kuralı uygulanır.
                    var eligible = autoPluProductIds.Contains(shortcutProductId)
                        ? ShortcutEligibilityPolicy.IsEligible(product.Barcode, product.PluCode)
                        : await IsEligibleForAutomaticShortcutAsync(conn, tx, scope, shortcutProductId, ct);
                    if (!eligible)
                    {
                        counters.ShortcutsSkipped++;
                        continue;
                    }

                    // A shortcut may sit in a different category than its product. If that
                    // category key did not resolve, the shortcut is skipped with a warning.
                    var shortcutCategoryKey = product.ShortcutCategoryKey ?? product.CategoryKey;
                    if (!categoryIdByKey.TryGetValue(shortcutCategoryKey, out var shortcutCategoryId))
                    {
                        counters.ShortcutsSkipped++;
                        counters.WarningsCount++;
                        continue;
                    }

                    // Counts active shortcuts on this layout for the same product and category,
                    // treating two NULL categories as equal. When one exists it is left untouched
                    // and this one counts as skipped, so no duplicate is made.
                    var shortcutAlreadyOnLayout = await conn.ExecuteScalarAsync<long>(
                        new CommandDefinition(
                            "SELECT COUNT(*) FROM pos_shortcuts\r\n WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n   AND product_id=@ProductId AND is_active\r\n   AND ((category_id=@CategoryId) OR (category_id IS NULL AND @CategoryId IS NULL))",
                            new { scope.TenantId, scope.BranchId, shortcutScope.TerminalId, ProductId = shortcutProductId, CategoryId = shortcutCategoryId },
                            tx, cancellationToken: ct));
                    if (shortcutAlreadyOnLayout > 0)
                    {
                        counters.ShortcutsSkipped++;
                        continue;
                    }

                    // The sort-order cache and placedFiles are shared with CreateShortcutAsync.
                    // Positions keep advancing across products, and newly placed shortcut images
                    // are removed on rollback.
                    var shortcutId = await CreateShortcutAsync(conn, tx, shortcutScope, shortcutProductId, shortcutCategoryId, product, staged, shortcutSortOrderCache, placedFiles, now, ct);
                    await InsertMappingAsync(conn, tx, scope, applicationId, templateId, entry.TemplateVersion,
                        "SHORTCUT", product.Key, scope.BranchId, shortcutScope.TerminalId, shortcutId, null, now, ct);
                    counters.ShortcutsCreated++;

                    // Fires after each created shortcut.
                    _faultInjector.Check(ImportFaultCheckpoint.AfterShortcutsCreated);
                }
            }

            // --- Application COMPLETED ---
            await conn.ExecuteAsync(new CommandDefinition("UPDATE starter_pack_applications SET\r\n status='COMPLETED', completed_at=@Now, updated_at=@Now, row_version=row_version+1,\r\n categories_created=@CategoriesCreated, categories_skipped=@CategoriesSkipped,\r\n products_created=@ProductsCreated, products_skipped=@ProductsSkipped,\r\n shortcuts_created=@ShortcutsCreated, shortcuts_skipped=@ShortcutsSkipped,\r\n images_copied=@ImagesCopied, warnings_count=@WarningsCount, errors_count=0\r\nWHERE id=@Id AND tenant_id=@TenantId", new
            {
                Now = now, counters.CategoriesCreated, counters.CategoriesSkipped,
                counters.ProductsCreated, counters.ProductsSkipped, counters.ShortcutsCreated,
                counters.ShortcutsSkipped, counters.ImagesCopied, counters.WarningsCount,
                Id = applicationId, scope.TenantId,
            }, tx, cancellationToken: ct));

            // The audit entry carries the final counters serialized as JSON. It is written in the
            // same transaction, so it commits or rolls back together with the imported data.
            await InsertAuditAsync(conn, tx, _dialect, scope, "sector_template.import", "StarterPackApplication", applicationId, null, new { applicationId, templateId, version = entry.TemplateVersion, counters }, now, ct);

            // This last checkpoint comes after every write but before Commit, so a failure here
            // still leaves nothing persisted.
            _faultInjector.Check(ImportFaultCheckpoint.BeforeCommit);
            tx.Commit();

            // Staging cleanup and the enrichment request happen only after the commit has
            // succeeded.
            _assets.CleanupStagingDirectory(stagingDir);
            _enrichmentTrigger?.Request();
            return new SectorTemplateImportOutcome(true, Results.Ok(new SectorTemplateImportResponse(applicationId, "COMPLETED", counters.CategoriesCreated, counters.CategoriesSkipped, counters.ProductsCreated, counters.ProductsSkipped, counters.ShortcutsCreated, counters.ShortcutsSkipped, counters.ImagesCopied, counters.WarningsCount, 0)));
        }
        catch (Exception ex)
        {
            // Rollback is wrapped because the transaction may already be unusable; the original
            // exception is the one that gets logged.
            try { tx.Rollback(); } catch { /* rollback de başarısız olduysa, asıl hatayı gizlemeyelim */ }
            foreach (var file in placedFiles)
            {
                try { if (File.Exists(file)) File.Delete(file); } catch { }
            }
            _assets.CleanupStagingDirectory(stagingDir);
            _logger.LogError(ex, "Sektör şablonu import başarısız: {TemplateId}", templateId);
            // Runs after the rollback. The FAILED row, carrying the counters reached before the
            // failure, is written on its own connection under the application id the rolled-back
            // IMPORTING insert used.
            await TryWriteFailedApplicationAsync(applicationId, scope, templateId, entry.TemplateVersion, entry.ResolvedKind, now, counters, ex, ct);
            // The response carries only fixed text; exception details go to the log and, as a type
            // name, to the FAILED row.
            return new SectorTemplateImportOutcome(false, Results.Problem("İçe aktarma sırasında bir hata oluştu; hiçbir değişiklik kalıcı olmadı.", statusCode: 500, title: "Şablon import işlemi başarısız oldu."));
        }
    }

    /// <summary>
    /// Import başarısız olunca, asıl transaction rollback olduktan SONRA ayrı bir transaction ile FAILED
    /// application kaydı yazılır (kaçak veri kalmaz + hata denetimde görünür).
    /// </summary>
    private async Task TryWriteFailedApplicationAsync(string applicationId, AuthenticatedScope scope, string templateId, string templateVersion, string packKind, DateTimeOffset now, ImportCounters counters, Exception ex, CancellationToken ct)
    {
        // Any exception is logged and swallowed, so failing to record the FAILED row never
        // replaces the import's 500 result.
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction();
            // errors_count is fixed at 1, and error_message holds only the exception's type name
            // followed by fixed text.
            await conn.ExecuteAsync(new CommandDefinition("INSERT INTO starter_pack_applications\r\n (id, tenant_id, pack_key, pack_version, applied_by_user_id, applied_at, created_at,\r\n  status, branch_id, terminal_id, started_at, completed_at, updated_at, row_version,\r\n  categories_created, categories_skipped, products_created, products_skipped,\r\n  shortcuts_created, shortcuts_skipped, images_copied, warnings_count, errors_count, error_message, pack_kind)\r\nVALUES\r\n (@Id, @TenantId, @PackKey, @PackVersion, @UserId, @Now, @Now,\r\n  'FAILED', @BranchId, @TerminalId, @Now, @Now, @Now, 1,\r\n  @CategoriesCreated, @CategoriesSkipped, @ProductsCreated, @ProductsSkipped,\r\n  @ShortcutsCreated, @ShortcutsSkipped, @ImagesCopied, @WarningsCount, 1, @ErrorMessage, @PackKind)", new
            {
                Id = applicationId,
                scope.TenantId,
                PackKey = templateId,
                PackVersion = templateVersion,
                PackKind = packKind,
                UserId = scope.UserId,
                scope.BranchId,
                scope.TerminalId,
                Now = now,
                counters.CategoriesCreated,
                counters.CategoriesSkipped,
                counters.ProductsCreated,
                counters.ProductsSkipped,
                counters.ShortcutsCreated,
                counters.ShortcutsSkipped,
                counters.ImagesCopied,
                counters.WarningsCount,
                ErrorMessage = ex.GetType().Name + ": içe aktarma sırasında beklenmeyen hata (bkz. sunucu günlükleri).",
            }, tx, cancellationToken: ct));
            tx.Commit();
        }
        catch (Exception fail)
        {
            _logger.LogError(fail, "FAILED starter_pack_applications kaydı yazılamadı.");
        }
    }

    /// <summary>
    /// Branch and terminal are compared null-safely: a null argument matches only NULL columns, and
    /// a value matches only that value. Categories and products pass null for both, which makes
    /// their mappings tenant-wide; shortcuts pass a branch and terminal. The result is the first
    /// entity_id returned, or null.
    /// </summary>
    private static async Task<string?> GetMappedEntityIdAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string templateId, string itemType, string itemKey, string? branchId, string? terminalId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT entity_id FROM starter_pack_items\r\n WHERE tenant_id=@TenantId AND template_id=@TemplateId AND item_type=@ItemType AND item_key=@ItemKey\r\n   AND ((branch_id IS NULL AND @BranchId IS NULL) OR branch_id=@BranchId)\r\n   AND ((terminal_id IS NULL AND @TerminalId IS NULL) OR terminal_id=@TerminalId)",
            new { scope.TenantId, TemplateId = templateId, ItemType = itemType, ItemKey = itemKey, BranchId = branchId, TerminalId = terminalId },
            tx, cancellationToken: ct));

    /// <summary>
    /// Records which entity a template item key produced. Every call in this class passes a null
    /// contentHash, and each row gets its own ULID built from the shared timestamp.
    /// </summary>
    private static async Task InsertMappingAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string applicationId, string templateId, string templateVersion, string itemType, string itemKey, string? branchId, string? terminalId, string entityId, string? contentHash, DateTimeOffset now, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition("INSERT INTO starter_pack_items\r\n (id, tenant_id, application_id, template_id, template_version, item_type, item_key,\r\n  branch_id, terminal_id, entity_id, content_hash, created_at, updated_at)\r\nVALUES\r\n (@Id, @TenantId, @ApplicationId, @TemplateId, @TemplateVersion, @ItemType, @ItemKey,\r\n  @BranchId, @TerminalId, @EntityId, @ContentHash, @Now, @Now)", new { Id = Ulid.NewUlid(now), scope.TenantId, ApplicationId = applicationId, TemplateId = templateId, TemplateVersion = templateVersion, ItemType = itemType, ItemKey = itemKey, BranchId = branchId, TerminalId = terminalId, EntityId = entityId, ContentHash = contentHash, Now = now }, tx, cancellationToken: ct));

    /// <summary>
    /// Returns the id of a live category whose trimmed, uppercased name matches, and otherwise
    /// inserts one. For example, " Fruit " and "FRUIT" both normalize to "FRUIT" and resolve to the
    /// same row.
    /// </summary>
    private static async Task<string> FindOrCreateCategoryAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string name, DateTimeOffset now, CancellationToken ct)
    {
        var normalized = name.Trim().ToUpperInvariant();
        var existingId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT id FROM categories WHERE tenant_id=@TenantId AND name_normalized=@Normalized AND deleted_at IS NULL", new { scope.TenantId, Normalized = normalized }, tx, cancellationToken: ct));
        if (existingId is not null) return existingId;

        var categoryId = Ulid.NewUlid(now);
        // ON CONFLICT ... DO NOTHING makes a concurrent insert of the same normalized name report
        // 0 affected rows instead of throwing.
        var inserted = await conn.ExecuteAsync(new CommandDefinition("INSERT INTO categories (id, tenant_id, parent_id, name, name_normalized, created_at, updated_at)\r\nVALUES (@Id, @TenantId, NULL, @Name, @Normalized, @Now, @Now)\r\nON CONFLICT (tenant_id, name_normalized) WHERE deleted_at IS NULL AND name_normalized IS NOT NULL\r\nDO NOTHING", new { Id = categoryId, scope.TenantId, Name = name.Trim(), Normalized = normalized, Now = now }, tx, cancellationToken: ct));

        if (inserted == 0) // Bir eşzamanlı transaction araya girip aynı isimle kategoriyi oluşturmuş olabilir.
            return (await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT id FROM categories WHERE tenant_id=@TenantId AND name_normalized=@Normalized AND deleted_at IS NULL", new { scope.TenantId, Normalized = normalized }, tx, cancellationToken: ct)))!;

        // The upsert event is emitted only for a row this call inserted, not for one found by the
        // lookups above.
        await CatalogEndpointRouteBuilderExtensions.EmitCategoryUpsertedAsync(conn, tx, dialect, scope, categoryId, now, ct);
        return categoryId;
    }

    private async Task<string> CreateProductAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, SectorTemplateProduct product, string categoryId, IReadOnlyDictionary<string, StagedTemplateImage> staged, string? autoPlu, string? weightedPrefix, DateTimeOffset now, CancellationToken ct)
    {
        var productId = Ulid.NewUlid(now);
        // The unit is stored trimmed and uppercased.
        var unit = product.Unit.Trim().ToUpperInvariant();
        var isWeighted = SectorTemplateValidator.ResolveIsWeighted(product);
        // An allocated PLU takes priority; otherwise the template PLU is used as given, and a
        // blank value becomes null.
        var scalePlu = autoPlu ?? (string.IsNullOrWhiteSpace(product.PluCode) ? null : product.PluCode);

        // Şablon barkodu varsa o kullanılır; yoksa ağırlıklı ürün ve mağaza öneki varken barkod
        // PLU'dan üretilir. Üretilen barkod çakışıyorsa ürün barkodsuz oluşturulur.
        var barcode = string.IsNullOrWhiteSpace(product.Barcode) ? null : product.Barcode;
        // The origin column records whether the stored barcode came from the template or was
        // derived from the prefix and PLU.
        var barcodeOrigin = "TEMPLATE";
        // Generation is tried only when the template gave no barcode, the product is weighted, a
        // prefix exists and TryGenerate succeeds.
        if (barcode is null && isWeighted && weightedPrefix is not null
            && WeightedProductBarcode.TryGenerate(weightedPrefix, scalePlu, out var derived, out _, out _))
        {
            // Only the tenant's live barcode rows count as collisions.
            var collides = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL",
                new { scope.TenantId, derived.Barcode }, tx, cancellationToken: ct));
            if (collides == 0)
            {
                barcode = derived.Barcode;
                barcodeOrigin = "GENERATED";
            }
        }

        // Purchase price and critical stock start at 0, the tax mode is inclusive, a missing sale
        // price becomes 0, and the product is active.
        await conn.ExecuteAsync(new CommandDefinition("INSERT INTO products\r\n (id, tenant_id, name, category_id, unit, is_weighted, scale_plu,\r\n  purchase_price, sale_price, vat_rate_bp, tax_mode, critical_stock,\r\n  is_active, created_at, updated_at)\r\nVALUES\r\n (@Id, @TenantId, @Name, @CategoryId, @Unit, @IsWeighted, @ScalePlu,\r\n  0, @SalePrice, @VatRateBp, 'inclusive', 0,\r\n  @IsActive, @Now, @Now)", new { Id = productId, scope.TenantId, Name = product.Name, CategoryId = categoryId, Unit = unit, IsWeighted = isWeighted, ScalePlu = scalePlu, SalePrice = product.SalePriceMinor ?? 0L, VatRateBp = product.VatRate, IsActive = true, Now = now }, tx, cancellationToken: ct));
        // At most one barcode row is written per product, marked primary with a pack size of 1000.
        if (barcode is not null)
            await conn.ExecuteAsync(new CommandDefinition("INSERT INTO product_barcodes (id, tenant_id, product_id, barcode, is_primary, pack_size, origin, created_at)\r\nVALUES (@Id, @TenantId, @ProductId, @Barcode, @IsPrimary, 1000, @Origin, @Now)", new { Id = Ulid.NewUlid(now), scope.TenantId, ProductId = productId, Barcode = barcode, IsPrimary = true, Origin = barcodeOrigin, Now = now }, tx, cancellationToken: ct));

        // The product audit entry and the ProductCreated event are written inside the import
        // transaction, so they vanish on rollback.
        await InsertAuditAsync(conn, tx, _dialect, scope, "product.create", "Product", productId, null, new { productId, product.Name, categoryId, unit, isWeighted, scalePlu, autoPluAssigned = autoPlu is not null, source = "sector_template.import" }, now, ct);
        await CatalogEndpointRouteBuilderExtensions.EmitProductEventAsync(conn, tx, _dialect, scope, productId, "ProductCreated", now, ct);
        return productId;
    }

    private static async Task<bool> IsEligibleForAutomaticShortcutAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string productId, CancellationToken ct)
    {
        // Serves products not given an allocated PLU in this run, including ones reused from an
        // earlier import. The policy receives a non-null barcode argument whenever any barcode row
        // exists for the product, so only the presence of a barcode matters, not its text.
        var scalePlu = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT scale_plu FROM products WHERE id=@ProductId AND tenant_id=@TenantId", new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
        var barcodeCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM product_barcodes WHERE product_id=@ProductId AND tenant_id=@TenantId", new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
        return ShortcutEligibilityPolicy.IsEligible(barcodeCount > 0 ? "x" : null, scalePlu);
    }

    private async Task<string> CreateShortcutAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string productId, string categoryId, SectorTemplateProduct product, IReadOnlyDictionary<string, StagedTemplateImage> staged, Dictionary<string, long> sortOrderCache, List<string> placedFiles, DateTimeOffset now, CancellationToken ct)
    {
        // Example: the first shortcut in category C with MAX(sort_order) of 30 gets 40, and the
        // next one in C during the same import gets 50. With no active shortcuts in C, MAX is null
        // and the first one gets 10.
        if (!sortOrderCache.TryGetValue(categoryId, out var sortOrder))
        {
            // Kategorideki ilk boş pozisyon — aynı import içinde bu kategoriye başka kısayol eklenmedi.
            var maxSortOrder = await conn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT MAX(sort_order) FROM pos_shortcuts\r\n WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n   AND is_active AND category_id=@CategoryId", new { scope.TenantId, scope.BranchId, scope.TerminalId, CategoryId = categoryId }, tx, cancellationToken: ct));
            sortOrder = (maxSortOrder ?? 0L) + 10;
        }
        else
            sortOrder += 10;
        // Written back so the next shortcut in this category continues from this value.
        sortOrderCache[categoryId] = sortOrder;

        string? imagePath = null;
        // Each shortcut gets its own copy under a new ULID name in the shortcut images directory,
        // and its image_path is that file name.
        if (!string.IsNullOrWhiteSpace(product.ImageKey) && staged.TryGetValue(product.ImageKey, out var shortcutImage))
        {
            var placed = _assets.PlaceImage(shortcutImage.StagedFilePath, _appDataPaths.ShortcutImagesDirectory, Ulid.NewUlid(now), shortcutImage.Extension);
            imagePath = placed.FileName;
            if (placed.WasNewlyCreated) placedFiles.Add(Path.Combine(_appDataPaths.ShortcutImagesDirectory, placed.FileName));
            await StoreSharedImageAsync(conn, tx, "shortcut", scope.TenantId, _appDataPaths.ShortcutImagesDirectory, placed.FileName, now, ct);
        }

        var shortcutId = Ulid.NewUlid(now);
        await conn.ExecuteAsync(new CommandDefinition("INSERT INTO pos_shortcuts\r\n (id, tenant_id, branch_id, terminal_id, product_id, category_id, sort_order, color, image_path, is_active, created_at, updated_at)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @ProductId, @CategoryId, @SortOrder, @Color, @ImagePath, @IsActive, @Now, @Now)", new { Id = shortcutId, scope.TenantId, scope.BranchId, scope.TerminalId, ProductId = productId, CategoryId = categoryId, SortOrder = sortOrder, Color = product.ShortcutColor, ImagePath = imagePath, IsActive = true, Now = now }, tx, cancellationToken: ct));
        await InsertAuditAsync(conn, tx, _dialect, scope, "pos.shortcut.create", "PosShortcut", shortcutId, null, new { shortcutId, productId, categoryId, source = "sector_template.import" }, now, ct);
        return shortcutId;
    }

    private static Task InsertAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect d, AuthenticatedScope scope, string action, string entityType, string entityId, object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        // A null old or new value is stored as NULL, not as the JSON text "null".
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // On Postgres the JSON text is cast to jsonb; other dialects receive the plain string.
        var oldCast = d == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newCast = d == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        return conn.ExecuteAsync(new CommandDefinition(
            $"INSERT INTO audit_logs\r\n (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,\r\n  old_value, new_value, created_at)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,\r\n  {oldCast}, {newCast}, @Now)",
            new { Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, UserId = scope.UserId, Action = action, EntityType = entityType, EntityId = entityId, OldValue = oldJson, NewValue = newJson, Now = now }, tx, cancellationToken: ct));
    }

    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        // Rolls back and returns the given result unchanged, so a caller can roll back and return
        // in one expression.
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Shared 400 shape holding an error message and a machine-readable code.
    /// </summary>
    private static IResult Invalid(string message, string code) => Results.BadRequest(new { error = message, code });

    /// <summary>Görsel, paylaşılan havuza da kaydedilir (idempotent; aynı dosya tekrar yazılmaz).</summary>
    private static async Task StoreSharedImageAsync(
        IDbConnection conn, IDbTransaction tx, string kind, string tenantId, string directory, string fileName,
        DateTimeOffset now, CancellationToken ct)
    {
        // Returns without writing when the file name has no known content type, the file is
        // missing, a row with the same kind and file name already exists, or the file is empty.
        var contentType = SharedImageStore.ContentTypeFor(fileName);
        if (contentType is null) return;
        var filePath = Path.Combine(directory, fileName);
        if (!File.Exists(filePath)) return;
        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM tenant_image_blobs WHERE kind=@Kind AND file_name=@FileName",
            new { Kind = kind, FileName = fileName }, tx, cancellationToken: ct));
        if (exists > 0) return;
        // The whole image is read into memory before it is saved into the shared store.
        var bytes = await File.ReadAllBytesAsync(filePath, ct);
        if (bytes.Length == 0) return;
        await SharedImageStore.SaveAsync(conn, tx, kind, tenantId, fileName, contentType, bytes, now, ct);
    }

    /// <summary>
    /// Updated as the loop runs and written to the COMPLETED row or, after a failure, to the FAILED
    /// row, so the stored counts show how far the import got.
    /// </summary>
    private sealed class ImportCounters
    {
        public int CategoriesCreated { get; set; }
        public int CategoriesSkipped { get; set; }
        public int ProductsCreated { get; set; }
        public int ProductsSkipped { get; set; }
        public int ShortcutsCreated { get; set; }
        public int ShortcutsSkipped { get; set; }
        public int ImagesCopied { get; set; }
        /// <summary>
        /// Starts at the number of missing image keys and rises by one for each unresolved
        /// category, name collision, unusable template PLU or unresolved shortcut category.
        /// </summary>
        public int WarningsCount { get; set; }
    }
}
