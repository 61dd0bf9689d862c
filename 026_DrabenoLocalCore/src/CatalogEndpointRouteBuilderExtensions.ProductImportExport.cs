/*
 * Serves the product spreadsheet endpoints: a downloadable blank import template, an export of the
 * tenant's products, and an import that turns a base64 workbook into products. The template and
 * the export both start from NewProductWorkbook and write product data to its "Ürünler" sheet.
 * Import decodes and validates every row first. It then opens one connection and one transaction
 * and, row by row, inserts products, barcodes, missing categories, opening stock, audit entries,
 * events and POS shortcuts. Any conflict rolls back the whole import.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.CentralCatalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Pos;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using Drabeno.LocalCore.V.Catalog.Models;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Despite its name this runs synchronously. It returns the workbook from NewProductWorkbook
    /// plus a Turkish instructions sheet covering units, yes/no flags, tax mode, two-level "Parent
    /// &gt; Child" categories and semicolon-separated barcodes.
    /// </summary>
    private static IResult DownloadProductImportTemplateAsync()
    {
        const string xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        using var wb = NewProductWorkbook(); var notes = wb.Worksheets.Add("Açıklamalar"); notes.Cell(1,1).Value = "Drabeno Retail Ürün içe aktarma şablonu"; notes.Cell(1,1).Style.Font.Bold = true;
        notes.Cell(3,1).Value = "Ürünleri Ürünler sayfasına ikinci satırdan başlayarak ekleyin."; notes.Cell(4,1).Value = "Birim: ADET, KG, LT, MT veya KOLI. Tartılı: Evet/Hayır. Vergi: Dahil/Hariç."; notes.Cell(5,1).Value = "Fiyatlar TL, stoklar ürün birimi cinsindendir."; notes.Cell(6,1).Value = "Sistemde olmayan kategoriler otomatik oluşturulur. Kategori: 'Ana > Alt' yazarak alt kategori verebilirsiniz (ör. İçecek > Gazlı); en fazla iki seviye.";
        notes.Cell(8,1).Value = "Bir ürünün birden çok barkodu varsa Barkod hücresine noktalı virgülle ayırarak yazın (ör. 8690000000001;8690000000018). İlk barkod ürünün asıl barkodu olur.";
        // The row limit in the notes comes from MaxProductImportRows, so the text follows the
        // constant. The products sheet is made the active tab, so the file opens on it rather than
        // on the notes.
        notes.Cell(7,1).Value = $"Tek dosyada en fazla {MaxProductImportRows} ürün içe aktarılır."; notes.Column(1).Width = 100; wb.Worksheet("Ürünler").SetTabActive();
        return Results.File(Save(wb), xlsx, "drabeno-urun-ekleme-sablonu.xlsx");
    }

    /// <summary>
    /// Only callers passing IsDailySuperAdmin may export. Everyone else gets the
    /// DailySuperAdminRequired result before any connection is opened.
    /// </summary>
    private static async Task<IResult> ExportProductsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
        var scope = AuthenticatedScope.From(user); using var conn = factory.Create(); conn.Open();
        // Returns one row per non-deleted, non-placeholder product of the tenant, sorted by name.
        // The category reads "Parent > Child" when a live parent exists. A branch price for the
        // caller's branch replaces the base sale price. Stock is the sum of snapshots for the
        // caller's branch and warehouse, or 0 when there are none. PrimaryBarcode takes the
        // primary barcode first, then the oldest.
        var rows = await conn.QueryListSafeAsync<CatalogProductRow>(new CommandDefinition(
            @"SELECT p.id AS ""Id"",p.name AS ""Name"",CASE WHEN pc.id IS NULL THEN c.name ELSE pc.name || ' > ' || c.name END AS ""CategoryName"",p.unit AS ""Unit"",p.is_weighted AS ""IsWeighted"",p.scale_plu AS ""ScalePlu"",
  (SELECT barcode FROM product_barcodes b WHERE b.tenant_id=p.tenant_id AND b.product_id=p.id AND b.deleted_at IS NULL ORDER BY b.is_primary DESC,b.created_at LIMIT 1) AS ""PrimaryBarcode"",
  p.purchase_price AS ""PurchasePrice"",COALESCE(bp.sale_price,p.sale_price) AS ""SalePrice"",p.second_sale_price AS ""SecondSalePrice"",p.vat_rate_bp AS ""VatRateBp"",p.tax_mode AS ""TaxMode"",
  p.critical_stock AS ""CriticalStock"",
  COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss
             WHERE ss.product_id=p.id AND ss.tenant_id=p.tenant_id AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId), 0) AS ""StockQuantity"",
  CAST(p.expiry_date AS TEXT) AS ""ExpiryDate""
FROM products p LEFT JOIN categories c ON c.id=p.category_id AND c.tenant_id=p.tenant_id AND c.deleted_at IS NULL
LEFT JOIN categories pc ON pc.id=c.parent_id AND pc.tenant_id=c.tenant_id AND pc.deleted_at IS NULL
LEFT JOIN branch_prices bp ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_online_placeholder=0 ORDER BY p.name",
            new { scope.TenantId, scope.BranchId, scope.WarehouseId }, cancellationToken: ct));
        // Ürünün birden çok barkodu varsa hepsini tek hücrede ';' ile ayırarak yayınla.
        var allBarcodes = await conn.QueryListSafeAsync<ProductBarcodeExportRow>(new CommandDefinition(
            @"SELECT product_id AS ""ProductId"",barcode AS ""Barcode""
  FROM product_barcodes
 WHERE tenant_id=@TenantId AND deleted_at IS NULL AND (variant_id IS NULL OR variant_id='')
 ORDER BY product_id,is_primary DESC,created_at", new { scope.TenantId }, cancellationToken: ct));
        // Joins each product's barcodes into one cell in query order, so the primary comes first,
        // e.g. "A;B". Only variant-less barcodes are read here. A product absent from this map
        // falls back to PrimaryBarcode below.
        var barcodesByProduct = allBarcodes.GroupBy(x => x.ProductId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => string.Join(';', g.Select(x => x.Barcode)), StringComparer.Ordinal);
        // Data starts at row 2, under the header row of the workbook.
        using var wb = NewProductWorkbook(); var ws = wb.Worksheet("Ürünler"); var r = 2;
        foreach (var p in rows)
        {
            // Fourteen values in sheet column order. Indexes 5 to 13 are filled below, and text
            // values pass through Safe.
            object?[] values = [Safe(p.Name), Safe(p.CategoryName), p.Unit, p.IsWeighted ? "Evet" : "Hayır", Safe(p.ScalePlu), null, null, null, null, null, null, null, null, null];
            // Money is stored in hundredths, so 1250 is written as 12.50. A missing purchase price
            // leaves the cell blank.
            var purchase = p.PurchasePrice; values[5] = purchase is null ? null : purchase.Value / 100m;
            // VAT is stored in basis points, so 2000 becomes 20. Any tax mode other than
            // "inclusive" is shown as "Hariç".
            values[6] = p.SalePrice / 100m; values[7] = p.SecondSalePrice is null ? null : p.SecondSalePrice.Value / 100m; values[8] = p.VatRateBp / 100m; values[9] = p.TaxMode == "inclusive" ? "Dahil" : "Hariç";
            values[10] = Safe(barcodesByProduct.TryGetValue(p.Id, out var bc) ? bc : p.PrimaryBarcode);
            // Quantities are stored in thousandths of the unit, so a critical stock of 2500 on a
            // KG product exports as 2.5.
            values[11] = (decimal)p.CriticalStock / 1000m;
            values[12] = (decimal)p.StockQuantity / 1000m;
            values[13] = p.ExpiryDate;
            // Null values are skipped, so those cells stay blank instead of holding a value.
            for (var i = 0; i < values.Length; i++) if (values[i] is not null) ws.Cell(r, i + 1).Value = XLCellValue.FromObject(values[i]);
            r++;
        }
        // With no products r stays 2, and Math.Max keeps the last row given to FormatSheet at 2
        // rather than 1.
        FormatSheet(ws, Math.Max(2, r - 1));
        // The file name carries the export time in UTC as year-month-day and hour-minute.
        return Results.File(Save(wb), XlsxMime, $"drabeno-urunler-{clock.GetUtcNow():yyyyMMdd-HHmm}.xlsx");
    }

    /// <summary>
    /// Every row is parsed and validated before the database is touched, and all writes share one
    /// transaction. Either every product in the file is created, or none is.
    /// </summary>
    private static async Task<IResult> ImportProductsAsync(ImportCatalogProductsRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct, CatalogEnrichmentTrigger? enrichmentTrigger = null)
    {
        byte[] bytes;
        // A null Base64 becomes an empty string, which decodes to zero bytes and is then rejected
        // by the size check.
        try { bytes = Convert.FromBase64String(request.Base64 ?? ""); }
        catch (FormatException) { return Invalid("Excel dosyas? okunamad?.", "PRODUCT_IMPORT_FILE_INVALID"); }
        // Rejects empty payloads and anything over MaxProductImportBytes before the workbook is
        // parsed.
        if (bytes.Length == 0 || bytes.Length > MaxProductImportBytes) return Invalid("Excel dosyas? bo? veya 8 MB s?n?r?n? a??yor.", "PRODUCT_IMPORT_FILE_INVALID");
        IReadOnlyList<ImportRow> rows;
        // ImportValidationException carries per-row errors back in a 400. Invalid or unsupported
        // packages map to a file-invalid response, and any other exception propagates.
        try { rows = ReadRows(bytes); }
        catch (ImportValidationException ex) { return TypedResults.BadRequest(new { message = "Excel dosyas?ndaki hatalar? d?zeltin.", code = "PRODUCT_IMPORT_INVALID", errors = ex.Errors }); }
        catch (Exception ex) when (ex is InvalidDataException || ex is NotSupportedException) { return Invalid("Dosya ge?erli bir XLSX ?al??ma kitab? de?il.", "PRODUCT_IMPORT_FILE_INVALID"); }
        var scope = AuthenticatedScope.From(user); var now = clock.GetUtcNow(); using var conn = factory.Create(); conn.Open();
        // The shortcut scope is resolved before the transaction begins, so its queries run outside
        // tx. Its TerminalId is used for every shortcut inserted below.
        var shortcutScope = await PosShortcutLayoutScope.ResolveAsync(conn, scope, ct); using var tx = conn.BeginTransaction();
        try
        {
            // The warehouse is checked only when some row brings opening stock. Otherwise a
            // missing warehouse does not block the import.
            if (rows.Any(x=>x.OpeningStock>0) && !await WarehouseExistsAsync(conn, tx, scope, scope.WarehouseId, ct)) return Rollback(tx, TypedResults.NotFound());
            // Categories are keyed by normalized name alone, whatever their parent, with
            // NormalizeCategoryName as the fallback when the stored normalized name is null. A
            // child is therefore found by its own name whichever parent it sits under.
            var categories = (await conn.QueryAsync<CategoryLookup>(new CommandDefinition("SELECT c.id AS \"Id\",c.name AS \"Name\",c.name_normalized AS \"NameNormalized\",p.id AS \"ParentId\",p.name AS \"ParentName\"\r\n  FROM categories c\r\n  LEFT JOIN categories p ON p.id=c.parent_id AND p.tenant_id=c.tenant_id AND p.deleted_at IS NULL\r\n WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL", new { scope.TenantId }, tx, cancellationToken: ct))).ToDictionary(x => x.NameNormalized ?? NormalizeCategoryName(x.Name), x => x, StringComparer.Ordinal);
            var newCategories = 0;
            var warnings = new List<object>();
            var shortcutSortOrders = new Dictionary<string, long>(StringComparer.Ordinal);
            int createdShortcuts = 0;
            // Categories named in the file but missing are created in this transaction and added to the lookup.
            async Task<(CategoryLookup Lookup, CatalogCoreOutcome? Error)> CreateCategoryAsync(string name, CategoryLookup? parent)
            {
                // On failure the helper returns the outcome with no lookup. On success it
                // registers the new category in the dictionary, so later rows naming it reuse it,
                // and it counts it for the response.
                var categoryId = Ulid.NewUlid(now);
                var outcome = await CreateCategoryCoreAsync(conn, tx, dialect, scope, categoryId, name, parent?.Id, null, null, now, ct);
                if (!outcome.Success) return (null!, outcome);
                var created = new CategoryLookup { Id = categoryId, Name = name, NameNormalized = NormalizeCategoryName(name), ParentId = parent?.Id, ParentName = parent?.Name };
                categories[created.NameNormalized] = created;
                newCategories++;
                return (created, null);
            }
            // Shortcuts go after the highest sort order of their category in the shortcut layout, 10 apart.
            async Task<long> NextShortcutSortOrderAsync(string? categoryId)
            {
                // Uncategorized shortcuts share the empty-string key in the cache.
                var key = categoryId ?? "";
                // The first call for a category reads the highest sort order among active
                // shortcuts on this terminal, and later calls continue from the cache. For
                // example, with a max of 30 the shortcuts get 40, then 50; with none they get 10,
                // then 20.
                if (!shortcutSortOrders.TryGetValue(key, out var last))
                    last = await conn.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT MAX(sort_order) FROM pos_shortcuts\r\n WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n   AND is_active AND ((category_id=@CategoryId) OR (category_id IS NULL AND @CategoryId IS NULL))", new { scope.TenantId, scope.BranchId, shortcutScope.TerminalId, CategoryId = categoryId }, tx, cancellationToken: ct)) ?? 0;
                shortcutSortOrders[key] = last + 10;
                return last + 10;
            }
            var pluLocked = false; string? weightedPrefix = null;
            // When any row has a PLU, the tenant's PLU sequence is locked once for the transaction
            // and the default weighted-barcode prefix is loaded. pluLocked then gates AdvanceAsync
            // for each row.
            if (rows.Any(x => x.ScalePlu is not null)) { await ScalePluSequence.LockAsync(conn, tx, scope.TenantId, now, ct); pluLocked = true; weightedPrefix = await WeightedProductBarcodeSettingsEndpoints.GetDefaultPrefixAsync(conn, tx, scope.TenantId, ct); }
            foreach (var row in rows)
            {
                var id = Ulid.NewUlid(now);
                // Earlier rows' barcodes are already inserted inside tx, so this check also
                // catches duplicates within the file. The first clash rolls back everything and
                // reports the row number.
                foreach (var barcode in row.Barcodes) if (await Exists(conn, tx, "product_barcodes", "barcode=@Value AND deleted_at IS NULL", scope.TenantId, barcode, ct)) return Rollback(tx, ImportConflict(row.Row, "Barkod zaten kullanılıyor.", "PRODUCT_IMPORT_CONFLICT"));
                // The PLU is compared with leading zeros stripped on both sides, so "0042" clashes
                // with an existing "42".
                if (row.ScalePlu is not null && await Exists(conn, tx, "products", "ltrim(scale_plu, '0')=@Value AND deleted_at IS NULL", scope.TenantId, NormalizePluForCompare(row.ScalePlu), ct)) return Rollback(tx, ImportConflict(row.Row, "Terazi PLU zaten kullanılıyor.", "PRODUCT_IMPORT_CONFLICT"));
                string? derivedBarcode = null;
                // A weighted row without barcodes gets a barcode built from the prefix and PLU,
                // but only if TryGenerate succeeds and the result is not already taken. Otherwise
                // the product is saved with no barcode.
                if (row.IsWeighted && row.Barcodes.Count == 0 && weightedPrefix is not null && Drabeno.LocalCore.Catalog.WeightedProductBarcode.TryGenerate(weightedPrefix, row.ScalePlu, out var derived, out _, out _)
                    && !await Exists(conn, tx, "product_barcodes", "barcode=@Value AND deleted_at IS NULL", scope.TenantId, derived.Barcode, ct))
                    derivedBarcode = derived.Barcode;
                string? categoryId = null;
                if (row.Category is not null)
                {
                    // A single-level category is reused by its normalized name, or created as a
                    // top-level category.
                    if (row.ParentCategory is null) { if (!categories.TryGetValue(NormalizeCategoryName(row.Category), out var found)) (found, _) = await CreateCategoryAsync(row.Category, null); categoryId = found.Id; }
                    else if (categories.TryGetValue(NormalizeCategoryName(row.CategoryText!), out var exact)) categoryId = exact.Id;
                    else
                    {
                        // Reached when the full "Parent > Child" text is not itself a known name,
                        // so parent and child are looked up separately.
                        categories.TryGetValue(NormalizeCategoryName(row.ParentCategory), out var existingParent); var parent = existingParent;
                        if (categories.TryGetValue(NormalizeCategoryName(row.Category), out var existingChild))
                        {
                            // An existing child under another parent, or at top level, is used
                            // where it is and never moved. A CATEGORY_NOT_MOVED warning tells the
                            // caller.
                            if (existingParent is not null && string.Equals(existingChild.ParentId, existingParent.Id, StringComparison.Ordinal))
                                categoryId = existingChild.Id;
                            else { categoryId = existingChild.Id; warnings.Add(new { row = row.Row, code = "CATEGORY_NOT_MOVED", message = existingChild.ParentId is null ? $"{row.Row}. satır: '{existingChild.Name}' kategorisi zaten ana kategori, taşınmadı." : $"{row.Row}. satır: '{existingChild.Name}' kategorisi zaten '{existingChild.ParentName}' altında, taşınmadı." }); }
                        }
                        else
                        {
                            // A missing parent is created at top level first, and the child is
                            // then created under it.
                            parent ??= (await CreateCategoryAsync(row.ParentCategory, null)).Lookup;
                            var (child, childError) = await CreateCategoryAsync(row.Category, parent); if (childError is not null) return Rollback(tx, ImportConflict(row.Row, "'" + row.CategoryText + "': " + childError.Message, childError.Code)); categoryId = child.Id;
                        }
                    }
                }
                // The product is inserted active, with created and updated set to the same
                // instant. Prices and quantities are in the stored units described for the export.
                await conn.ExecuteAsync(new CommandDefinition("INSERT INTO products (id,tenant_id,name,category_id,unit,is_weighted,scale_plu,purchase_price,sale_price,second_sale_price,vat_rate_bp,tax_mode,critical_stock,expiry_date,is_active,created_at,updated_at)\r\nVALUES (@Id,@TenantId,@Name,@CategoryId,@Unit,@IsWeighted,@ScalePlu,@PurchasePrice,@SalePrice,@SecondSalePrice,@VatRateBp,@TaxMode,@CriticalStock,@ExpiryDate,@Active,@Now,@Now)", new { Id = id, scope.TenantId, row.Name, CategoryId = categoryId, row.Unit, row.IsWeighted, row.ScalePlu, row.PurchasePrice, row.SalePrice, row.SecondSalePrice, row.VatRateBp, row.TaxMode, row.CriticalStock, row.ExpiryDate, Active = true, Now = now }, tx, cancellationToken: ct));
                // The first barcode in the cell becomes primary. pack_size is fixed at 1000 and
                // origin is PriceSourceImport.
                for (var b = 0; b < row.Barcodes.Count; b++) await conn.ExecuteAsync(new CommandDefinition("INSERT INTO product_barcodes (id,tenant_id,product_id,barcode,is_primary,pack_size,origin,created_at) VALUES (@Id,@TenantId,@ProductId,@Barcode,@Primary,1000,@Origin,@Now)", new { Id = Ulid.NewUlid(now), scope.TenantId, ProductId = id, Barcode = row.Barcodes[b], Primary = b == 0, Origin = PriceSourceImport, Now = now }, tx, cancellationToken: ct));
                // A derived barcode exists only when the row had no barcodes of its own, so it is
                // marked primary with no rival.
                if (derivedBarcode is not null) await conn.ExecuteAsync(new CommandDefinition("INSERT INTO product_barcodes (id,tenant_id,product_id,barcode,is_primary,pack_size,origin,created_at) VALUES (@Id,@TenantId,@ProductId,@Barcode,@Primary,1000,@Origin,@Now)", new { Id = Ulid.NewUlid(now), scope.TenantId, ProductId = id, Barcode = derivedBarcode, Primary = true, Origin = "GENERATED", Now = now }, tx, cancellationToken: ct));
                // The sequence advances per row while the lock is held. Rows without a PLU pass
                // null.
                if (pluLocked) await ScalePluSequence.AdvanceAsync(conn, tx, scope.TenantId, row.ScalePlu, now, ct);
                // Opening stock writes an OPENING movement for the caller's warehouse and upserts
                // its snapshot with the same movement id. The cost comes from purchase price and
                // quantity.
                if (row.OpeningStock > 0) { TryCalculateTotalCost(row.PurchasePrice,row.OpeningStock,out var cost); var movementId=Ulid.NewUlid(now); await InsertStockMovementAsync(conn,tx,dialect,scope,scope.WarehouseId,movementId,id,row.Name,row.Unit,"OPENING",row.OpeningStock,row.PurchasePrice,cost,"Excel toplu ürün ekleme",now,ct); await UpsertStockSnapshotAsync(conn,tx,dialect,scope,scope.WarehouseId,id,row.OpeningStock,movementId,now,ct); }
                // The audit entry and the ProductCreated event share tx, so a later rollback
                // removes them along with the product.
                await InsertAuditAsync(conn, tx, dialect, scope, "product.create", "Product", id, null, new { Id = id, row.Name, CategoryId = categoryId, Source="product.import" }, now, ct);
                await EmitProductEventAsync(conn, tx, dialect, scope, id, "ProductCreated", now, ct);
                // A weighted product with neither a barcode nor a PLU gets a POS shortcut on the
                // resolved terminal, placed after its category's existing shortcuts, and gets its
                // own audit entry.
                if (row.IsWeighted && row.Barcodes.Count == 0 && row.ScalePlu is null) { var movementId = Ulid.NewUlid(now); var sortOrder = await NextShortcutSortOrderAsync(categoryId); await conn.ExecuteAsync(new CommandDefinition("INSERT INTO pos_shortcuts\r\n (id, tenant_id, branch_id, terminal_id, product_id, category_id, sort_order, is_active, created_at, updated_at)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @ProductId, @CategoryId, @SortOrder, @IsActive, @Now, @Now)", new { Id = movementId, scope.TenantId, scope.BranchId, shortcutScope.TerminalId, ProductId = id, CategoryId = categoryId, SortOrder = sortOrder, IsActive = true, Now = now }, tx, cancellationToken: ct)); createdShortcuts++; await InsertAuditAsync(conn, tx, dialect, scope, "pos.shortcut.create", "PosShortcut", movementId, null, new { Id = movementId, ProductId = id, CategoryId = categoryId, Source="product.import" }, now, ct); }
            }
            tx.Commit();
            // Enrichment is requested only after commit, so an import that rolls back never
            // triggers it.
            enrichmentTrigger?.Request();
            // imported is the full row count, since reaching this point means every row was
            // written.
            return TypedResults.Ok(new { imported = rows.Count, createdCategories = newCategories, createdShortcuts, warnings });
        }
        catch
        {
            // Unexpected exceptions roll back and rethrow. Conflicts found above are returned
            // through Rollback instead.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The table and predicate are placed into the SQL text, and only the tenant and value are
    /// bound as parameters. The result is true when at least one tenant row matches.
    /// </summary>
    private static async Task<bool> Exists(IDbConnection conn, IDbTransaction tx, string table, string predicate, string tenantId, string value, CancellationToken ct) => await conn.ExecuteScalarAsync<long>(new CommandDefinition($"SELECT COUNT(*) FROM {table} WHERE tenant_id=@TenantId AND {predicate}", new { TenantId = tenantId, Value = value }, tx, cancellationToken: ct))>0;
}
