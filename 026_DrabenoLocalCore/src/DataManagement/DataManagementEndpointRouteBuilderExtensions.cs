/*
 * Maps six back-office HTTP endpoints that let a tenant administrator list, export, back up and
 * irreversibly wipe data. Each handler needs the "tenant.manage" policy at routing time and,
 * checked again in code, a session whose amr claim is daily_admin and that carries a SUPER_ADMIN
 * role. Read handlers run Dapper queries scoped to the caller's tenant and return JSON, an .xlsx
 * workbook built through the shared header, finish and save helpers, or a backup file from the
 * backup service. The three destructive handlers each run in one transaction, write an audit row
 * before committing and roll back and rethrow on any exception. Cascade deletes reuse a
 * foreign-key edge set loaded per transaction and the static table lists kept at the bottom of the
 * class.
 */
namespace Drabeno.LocalCore.DataManagement
{
    using Dapper;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using Drabeno.LocalCore.Auth;
    using Drabeno.LocalCore.CloudSync;
    using Drabeno.LocalCore.Catalog;
    using Drabeno.LocalCore.Data;
    using Drabeno.LocalCore.Domain;
    using Drabeno.LocalCore.Infrastructure;
    using System.Security.Claims;
    using System.Text.Json;

    /// <summary>
    /// Static holder for the route registration, the handlers it binds, the spreadsheet and audit
    /// helpers, the Dapper row shapes and the fixed table lists that the purge and reset handlers
    /// use.
    /// </summary>
    public static class DataManagementEndpointRouteBuilderExtensions
    {
        /// <summary>
        /// The standard MIME type for Office Open XML workbooks, sent with the sales export so
        /// clients treat the bytes as an .xlsx file.
        /// </summary>
        const string XlsxMimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

        /// <summary>
        /// Registers every data-management route on the given builder and returns the same builder
        /// so the call can be chained. Each route's policy is only the outer gate, because each
        /// handler also refuses callers that are not in a daily super-admin session.
        /// </summary>
        public static IEndpointRouteBuilder MapDataManagementEndpoints(this IEndpointRouteBuilder app)
        {
            // Read-only listing of products that still have sale lines, which are the products a
            // products purge would keep.
            app.MapGet("/backoffice/data-management/products/with-sales-history", GetProductsWithSalesHistoryAsync)
                .RequireAuthorization("tenant.manage");
            app.MapGet("/backoffice/data-management/sales/export", ExportSalesDataAsync)
                .RequireAuthorization("tenant.manage");
            // Full backup download, which returns a file produced by the backup service instead of
            // a tenant-scoped query.
            app.MapGet("/backoffice/data-management/backup", DownloadFullBackupAsync)
                .RequireAuthorization("tenant.manage");
            // The purge and reset routes are POST because they delete data; each runs in its own
            // transaction.
            app.MapPost("/backoffice/data-management/sales/purge", PurgeSalesDataAsync)
                .RequireAuthorization("tenant.manage");
            app.MapPost("/backoffice/data-management/products/purge", PurgeProductsAsync)
                .RequireAuthorization("tenant.manage");
            app.MapPost("/backoffice/data-management/factory-reset", FactoryResetAsync)
                .RequireAuthorization("tenant.manage");
            // Returning the builder lets the host chain further mappings after this call.
            return app;
        }

        // Products with at least one sale line: their primary barcode and the number of sale lines.
        static async Task<IResult> GetProductsWithSalesHistoryAsync(
            ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
        {
            // Returns the 403 JSON body from DailySuperAdminRequired before any database work when
            // the session is not a daily super-admin one, even if the policy already passed.
            if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
            // The tenant id comes from the caller's claims, never from the request, so every query
            // below is limited to that tenant.
            var scope = AuthenticatedScope.From(user);
            using var db = factory.Create();
            db.Open();
            // Two correlated subqueries pick each product's barcode and count its sale lines, and
            // the EXISTS clause drops products with no sale lines. The barcode subquery sorts
            // primary barcodes first and then the oldest, skips soft-deleted ones and yields null
            // when none is left. Sale lines reach the tenant through their sale, so the count uses
            // the sale's tenant_id.
            var products = await db.QueryListSafeAsync<ProductWithSalesHistoryRow>(new CommandDefinition(
                """
                SELECT p.id AS Id, p.name AS Name,
                  (SELECT barcode FROM product_barcodes b WHERE b.tenant_id=p.tenant_id AND b.product_id=p.id AND b.deleted_at IS NULL
                     ORDER BY b.is_primary DESC, b.created_at LIMIT 1) AS Barcode,
                  (SELECT COUNT(*) FROM sale_lines sl JOIN sales s ON s.id=sl.sale_id WHERE s.tenant_id=@TenantId AND sl.product_id=p.id) AS SaleLineCount
                FROM products p
                WHERE p.tenant_id=@TenantId
                  AND EXISTS (SELECT 1 FROM sale_lines sl JOIN sales s ON s.id=sl.sale_id WHERE s.tenant_id=@TenantId AND sl.product_id=p.id)
                ORDER BY p.name
                """, new { scope.TenantId }, flags: CommandFlags.Buffered, cancellationToken: ct));
            // Maps the Dapper rows to the public record one to one, keeping the name order set by
            // the query.
            return Results.Ok(products.Select(r => new ProductWithSalesHistory(r.Id, r.Name, r.Barcode, r.SaleLineCount)));
        }

        // Sales ledger (sales + lines + returns) as a formatted .xlsx workbook.
        static async Task<IResult> ExportSalesDataAsync(
            ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        {
            // Same daily super-admin gate as the other handlers. The workbook holds the full sales
            // ledger, so it is refused before any query runs.
            if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
            var scope = AuthenticatedScope.From(user);
            using var db = factory.Create();
            db.Open();

            // The {{ts}} placeholder is swapped for the dialect's timestamp-to-text expression
            // before the SQL runs, so OccurredAt reaches C# as a string on every database. That
            // value is the completion time, or the creation time when the sale was never
            // completed. The LEFT JOIN keeps sales whose user row is missing, with a null
            // UserName, and rows are sorted by that text timestamp.
            var sales = await db.QueryListSafeAsync<SaleExportRow>(new CommandDefinition(
                """
                SELECT s.id AS Id, s.document_no AS DocumentNo, s.status AS Status, s.grand_total AS GrandTotal,
                  {{ts}} AS OccurredAt, u.full_name AS UserName
                FROM sales s LEFT JOIN users u ON u.id = s.user_id AND u.tenant_id = s.tenant_id
                WHERE s.tenant_id=@TenantId
                ORDER BY OccurredAt
                """.Replace("{{ts}}", dialect.TimestampAsText("COALESCE(s.completed_at, s.created_at)")),
                new { scope.TenantId }, flags: CommandFlags.Buffered, cancellationToken: ct));

            // Builds one payment summary string per sale. Each amount is the tendered amount minus
            // change, in minor units, divided by 100 and joined with commas. For example, 5000
            // cash with 1000 change plus a card payment of 2550 gives "CASH 40.00, CARD 25.50".
            // Sales without payments get no key.
            var paymentsBySale = (await db.QueryAsync<SalePaymentExportRow>(new CommandDefinition(
                """
                SELECT sp.sale_id AS SaleId, sp.method AS Method, sp.amount - sp.change_given AS Amount
                FROM sale_payments sp JOIN sales s ON s.id = sp.sale_id
                WHERE s.tenant_id=@TenantId
                """, new { scope.TenantId }, flags: CommandFlags.Buffered, cancellationToken: ct)))
                .AsList()
                .GroupBy(p => p.SaleId)
                .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(p => $"{p.Method} {p.Amount / 100m:0.00}")));

            // Sale lines are read flat and carry their sale's document number instead of the sale
            // id. They are ordered by the sale's creation time and then line_no, so lines of one
            // receipt stay together in order.
            var lines = (await db.QueryAsync<SaleLineExportRow>(new CommandDefinition(
                """
                SELECT s.document_no AS DocumentNo, sl.product_name AS ProductName, sl.source_barcode AS Barcode,
                  sl.quantity AS Quantity, sl.unit AS Unit, sl.unit_price AS UnitPrice, sl.line_total AS LineTotal
                FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
                WHERE s.tenant_id=@TenantId
                ORDER BY s.created_at, sl.line_no
                """, new { scope.TenantId }, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();

            // Returns use the same placeholder swap on r.created_at and join their original sale
            // to show its document number. The join is inner, so a return whose original sale row
            // is missing is left out.
            var returns = (await db.QueryAsync<ReturnExportRow>(new CommandDefinition(
                """
                SELECT {{ts}} AS CreatedAt, s.document_no AS OriginalDocumentNo, r.total_amount AS TotalAmount, r.reason AS Reason
                FROM returns r JOIN sales s ON s.id = r.original_sale_id
                WHERE r.tenant_id=@TenantId
                ORDER BY r.created_at
                """.Replace("{{ts}}", dialect.TimestampAsText("r.created_at")),
                new { scope.TenantId }, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();

            // The workbook is disposed when the handler exits. Its bytes are copied out by
            // SaveWorkbook before that happens.
            using var book = new ClosedXML.Excel.XLWorkbook();
            // The first worksheet lists one row per sale. The headers written below match the six
            // cells filled in the loop.
            var salesSheet = book.Worksheets.Add("Satışlar");
            WriteHeader(salesSheet, "Tarih", "Fiş No", "Durum", "Toplam", "Ödeme", "Kullanıcı");
            // Row 1 holds the headers, so data rows start at 2. After each loop, r - 1 is the last
            // row written.
            var r = 2;
            foreach (var sale in sales)
            {
                // OccurredAt is already text from the dialect expression, so the cell gets a
                // string and not an Excel date.
                salesSheet.Cell(r, 1).Value = sale.OccurredAt;
                // Every free-text value goes through SafeText, which turns nulls into empty
                // strings and passes the text through the formula guard.
                salesSheet.Cell(r, 2).Value = SafeText(sale.DocumentNo);
                salesSheet.Cell(r, 3).Value = SafeText(sale.Status);
                // Money is stored as integer minor units. Dividing by 100m gives the decimal
                // amount, so 12345 is written as 123.45.
                salesSheet.Cell(r, 4).Value = sale.GrandTotal / 100m;
                // Sales with no payment rows get an empty string instead of a missing-key error.
                salesSheet.Cell(r, 5).Value = SafeText(paymentsBySale.GetValueOrDefault(sale.Id, ""));
                salesSheet.Cell(r, 6).Value = SafeText(sale.UserName);
                r++;
            }
            // Column count 6 must match the six headers. With no sales, r stays 2 and lastRow is
            // 1, so the auto-filter covers only the header row.
            FinishSheet(salesSheet, r - 1, 6);

            // The second sheet holds one row per sale line across all sales.
            var lineSheet = book.Worksheets.Add("Satış Satırları");
            WriteHeader(lineSheet, "Fiş No", "Ürün Adı", "Barkod", "Miktar", "Birim", "Birim Fiyat", "Tutar");
            r = 2;
            foreach (var l in lines)
            {
                lineSheet.Cell(r, 1).Value = SafeText(l.DocumentNo);
                lineSheet.Cell(r, 2).Value = SafeText(l.ProductName);
                lineSheet.Cell(r, 3).Value = SafeText(l.Barcode);
                // Quantities are stored in thousandths, so 1500 is written as 1.5. This fits
                // weighed goods as well as unit counts.
                lineSheet.Cell(r, 4).Value = l.Quantity / 1000m;
                lineSheet.Cell(r, 5).Value = SafeText(l.Unit);
                // Unit price and line total are minor units like the other amounts and are divided
                // by 100.
                lineSheet.Cell(r, 6).Value = l.UnitPrice / 100m;
                lineSheet.Cell(r, 7).Value = l.LineTotal / 100m;
                r++;
            }
            // Seven columns match the seven headers of the line sheet.
            FinishSheet(lineSheet, r - 1, 7);

            // The third sheet lists returns, with the original receipt number and the reason text.
            var returnSheet = book.Worksheets.Add("İadeler");
            WriteHeader(returnSheet, "Tarih", "Orijinal Fiş No", "Tutar", "Sebep");
            r = 2;
            foreach (var ret in returns)
            {
                returnSheet.Cell(r, 1).Value = ret.CreatedAt;
                returnSheet.Cell(r, 2).Value = SafeText(ret.OriginalDocumentNo);
                // The return total is also stored in minor units.
                returnSheet.Cell(r, 3).Value = ret.TotalAmount / 100m;
                returnSheet.Cell(r, 4).Value = SafeText(ret.Reason);
                r++;
            }
            // Four columns match the four return headers.
            FinishSheet(returnSheet, r - 1, 4);

            // Makes the sales sheet the tab that is selected when the file is opened, since it was
            // created first.
            salesSheet.SetTabActive();
            // Serialising to a byte array lets the result be returned after the workbook is
            // disposed.
            var file = SaveWorkbook(book);
            // The download name carries the UTC time from the injected TimeProvider in
            // yyyyMMdd-HHmm form, so tests can fix the timestamp.
            return Results.File(file, XlsxMimeType, $"drabeno-satislar-{clock.GetUtcNow():yyyyMMdd-HHmm}.xlsx");
        }

        // Hard-deletes the transactional sales ledger for the active tenant together with its
        // descendant rows. Kasa ledger rows and stock movements produced by sales/returns are
        // removed, and the affected product stock snapshots are recalculated from the remaining
        // stock movements.
        static async Task<IResult> PurgeSalesDataAsync(
            ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        {
            // Gate first: nothing is opened or locked for callers outside a daily super-admin
            // session.
            if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
            var scope = AuthenticatedScope.From(user);
            // One timestamp is taken up front and used for snapshot updated_at, the audit row id
            // and its created_at, so the whole purge shares a single time.
            var now = clock.GetUtcNow();
            using var db = factory.Create();
            db.Open();
            // Every statement below passes this transaction, so the purge commits as a whole or
            // rolls back as a whole.
            using var tx = db.BeginTransaction();
            try
            {
                // Sales and returns are counted before anything is deleted. These counts go into
                // the audit entry and the response, because after the cascade the tables would be
                // empty.
                var saleCount = await db.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM sales WHERE tenant_id=@TenantId", new { scope.TenantId },
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                var returnCount = await db.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM returns WHERE tenant_id=@TenantId", new { scope.TenantId },
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // Kasa ledger rows that mirror a sale/return are removed entirely; their self-referencing
                // TersKayitHedefId pointers are detached first so the FK stays satisfied.
                await db.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE kasa_hareket SET ters_kayit_hedef_id = NULL
                     WHERE tenant_id=@TenantId AND ters_kayit_hedef_id IN (
                        SELECT id FROM kasa_hareket WHERE tenant_id=@TenantId AND hareket_tipi IN ('SATIS','IADE'))
                    """, new { scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Runs only after the pointer detach above. Otherwise a kasa row pointing at a
                // SATIS or IADE row would block this delete through its self-referencing foreign
                // key.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM kasa_hareket WHERE tenant_id=@TenantId AND hareket_tipi IN ('SATIS','IADE')",
                    new { scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // Remember which stock cells the sale ledger moved, so their snapshots can be rebuilt.
                var affectedKeys = (await db.QueryAsync<StockKey>(new CommandDefinition(
                    """
                    SELECT DISTINCT branch_id AS BranchId, warehouse_id AS WarehouseId, product_id AS ProductId, variant_id AS VariantId
                    FROM stock_movements WHERE tenant_id=@TenantId AND movement_type IN ('SALE','SALE_RETURN')
                    """, new { scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
                // The affected keys were read first because this delete removes the very rows that
                // named them. After it runs, the stock_movements rows left for each key are the
                // non-sale movements.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM stock_movements WHERE tenant_id=@TenantId AND movement_type IN ('SALE','SALE_RETURN')",
                    new { scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // Each affected stock cell is rebuilt from what is left. For example, with
                // movements +10 (purchase), -3 and -2 (sales), the sales go, the sum becomes 10,
                // and the snapshot is set to 10 with the purchase as its last movement.
                foreach (var key in affectedKeys)
                {
                    // SUM over no rows returns SQL NULL, which is why the result is read as a
                    // nullable long.
                    var remainingSum = await db.ExecuteScalarAsync<long?>(new CommandDefinition(
                        """
                        SELECT SUM(quantity) FROM stock_movements
                         WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId AND product_id=@ProductId
                           AND variant_id=@VariantId
                        """, new { scope.TenantId, key.BranchId, key.WarehouseId, key.ProductId, key.VariantId },
                        transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                    // The newest remaining movement, by occurred_at and then created_at, becomes
                    // the snapshot's last_movement_id.
                    var latestMovementId = await db.ExecuteScalarAsync<string?>(new CommandDefinition(
                        """
                        SELECT id FROM stock_movements
                         WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId AND product_id=@ProductId
                           AND variant_id=@VariantId
                         ORDER BY occurred_at DESC, created_at DESC LIMIT 1
                        """, new { scope.TenantId, key.BranchId, key.WarehouseId, key.ProductId, key.VariantId },
                        transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                    // If no movement is left for the cell, the snapshot row is deleted instead of
                    // being kept at zero. Otherwise it is overwritten with the remaining sum.
                    if (latestMovementId is null)
                        await db.ExecuteAsync(new CommandDefinition(
                            """
                            DELETE FROM stock_snapshots
                             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId AND product_id=@ProductId
                               AND variant_id=@VariantId
                            """, new { scope.TenantId, key.BranchId, key.WarehouseId, key.ProductId, key.VariantId },
                            transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                    else
                        await db.ExecuteAsync(new CommandDefinition(
                            """
                            UPDATE stock_snapshots SET quantity=@Quantity, last_movement_id=@LastMovementId, updated_at=@Now
                             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId AND product_id=@ProductId
                               AND variant_id=@VariantId
                            """, new { Quantity = remainingSum ?? 0L, LastMovementId = latestMovementId, Now = now, scope.TenantId, key.BranchId, key.WarehouseId, key.ProductId, key.VariantId },
                            transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                }

                // Hard-delete the same-tenant descendant closure of the ledger roots. Check merge/
                // supplement pointers are detached first, then rows pointing at checks are deleted.
                var edges = await ForeignKeyCascade.LoadEdgesAsync(db, tx, dialect, ct);
                // One parameter object is shared by all later tenant-scoped statements and cascade
                // calls.
                var tenantParam = new { scope.TenantId };
                // Clears merge and supplement links between checks first, so the check cascade
                // never has to delete linked checks in a set order to satisfy these
                // self-references.
                await db.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE restaurant_checks SET merged_into_check_id=NULL, supplement_of_check_id=NULL
                     WHERE tenant_id=@TenantId AND (merged_into_check_id IS NOT NULL OR supplement_of_check_id IS NOT NULL)
                    """, tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Deletes, with their descendants, only the rows in each pointer table that
                // reference a check (check_id not null). This runs before the root cascades remove
                // the checks themselves. Identifiers in the filter are double-quoted because the
                // text is handed to the cascade helper as a raw WHERE clause.
                foreach (var pointerTable in CheckPointerTables)
                    await ForeignKeyCascade.CascadeDeleteAsync(db, tx, edges, pointerTable,
                        "\"tenant_id\"=@TenantId AND \"check_id\" IS NOT NULL", tenantParam, NoNullOutTables, ct);
                // Cascades from each ledger root over the tenant's rows. Roots come in array
                // order, so sales and returns go before the restaurant, order and kitchen roots,
                // and shifts go last. The empty null-out set means no pointers are nulled out.
                foreach (var root in SalesPurgeRoots)
                    await ForeignKeyCascade.CascadeDeleteAsync(db, tx, edges, root,
                        "\"tenant_id\"=@TenantId", tenantParam, NoNullOutTables, ct);

                // Per-line cost rows and orphaned pending-outbox rows are deleted explicitly.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sale_line_costs WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Takes no parameters and matches by sale id alone. It removes pending-outbox rows
                // whose sale no longer exists after the cascades above.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sale_pending_outbox WHERE sale_id NOT IN (SELECT id FROM sales)",
                    null, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // Records the pre-delete counts under the data.purge_sales action. It runs in the
                // same transaction, so the audit row exists only if the purge commits.
                await InsertAuditAsync(db, tx, dialect, scope, "data.purge_sales", "Tenant", scope.TenantId, null,
                    new { deletedSales = saleCount, deletedReturns = returnCount }, now, ct);
                // Commit comes after the audit insert. Any exception before this point reaches the
                // catch block below.
                tx.Commit();
                // The response repeats the counts taken before the deletes, not the number of rows
                // the cascade actually removed.
                return Results.Ok(new SalesPurgeResult(saleCount, returnCount));
            }
            catch
            {
                // Undoes every delete and snapshot update made so far, then rethrows so the host's
                // error handling produces the response.
                tx.Rollback();
                throw;
            }
        }

        // Deletes the product catalogue while keeping the sales ledger. Products currently
        // referenced by any sale line are skipped and reported back instead, so sales keep their history.
        static async Task<IResult> PurgeProductsAsync(
            ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
        {
            // Same daily super-admin gate as the other destructive routes.
            if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
            var scope = AuthenticatedScope.From(user);
            var now = clock.GetUtcNow();
            using var db = factory.Create();
            db.Open();
            using var tx = db.BeginTransaction();
            try
            {
                // Product ids that appear on any sale line of the tenant. A HashSet makes the
                // partition below a constant-time lookup per product.
                var soldProductIds = (await db.QueryAsync<string>(new CommandDefinition(
                    """
                    SELECT DISTINCT sl.product_id FROM sale_lines sl
                    JOIN sales s ON s.id = sl.sale_id
                    WHERE s.tenant_id=@TenantId
                    """, new { scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
                    .ToHashSet();

                // Misc and online-placeholder products are left out here and in the cascade
                // filter. They are never deleted or reported as skipped.
                var products = (await db.QueryAsync<ProductRow>(new CommandDefinition(
                    "SELECT id AS Id, name AS Name FROM products WHERE tenant_id=@TenantId AND is_misc_product=0 AND is_online_placeholder=0",
                    new { scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
                // Products split into two disjoint lists, those with no sale lines and those with
                // at least one. Only the count of the first list is used after the delete.
                var deletableIds = products.Where(p => !soldProductIds.Contains(p.Id)).Select(p => p.Id).ToList();
                // Sold products are kept and reported, so their sale lines keep pointing at an
                // existing product.
                var skippedProducts = products.Where(p => soldProductIds.Contains(p.Id)).ToList();

                // Report each skipped product with its primary barcode (null when it has none).
                var skippedResult = new List<SkippedProduct>(skippedProducts.Count);
                // One barcode query per skipped product, using the same ordering as the history
                // listing: primary first, then oldest, soft-deleted excluded.
                foreach (var product in skippedProducts)
                {
                    var barcodeValue = await db.ExecuteScalarAsync<string?>(new CommandDefinition(
                        """
                        SELECT barcode FROM product_barcodes WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
                         ORDER BY is_primary DESC, created_at LIMIT 1
                        """, new { scope.TenantId, ProductId = product.Id }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                    // A null barcode is passed through as is in the report.
                    skippedResult.Add(new SkippedProduct(product.Id, product.Name, barcodeValue));
                }

                // Hard-delete the unsold products and their same-tenant descendant closure.
                if (deletableIds.Count > 0)
                {
                    // Edges are loaded only when there is something to delete, so a catalogue that
                    // is all sold skips the cascade entirely.
                    var edges = await ForeignKeyCascade.LoadEdgesAsync(db, tx, dialect, ct);
                    // The cascade filter rebuilds the deletable set in SQL with the same tenant,
                    // misc, placeholder and sold-product conditions, so it matches deletableIds
                    // within this transaction. branch_restaurant_settings is the only table in the
                    // null-out set passed here.
                    await ForeignKeyCascade.CascadeDeleteAsync(db, tx, edges, "products",
                        """
                        "tenant_id"=@TenantId AND "is_misc_product"=0 AND "is_online_placeholder"=0 AND "id" NOT IN (
                            SELECT sl."product_id" FROM "sale_lines" sl
                            JOIN "sales" s ON s."id"=sl."sale_id" WHERE s."tenant_id"=@TenantId)
                        """, new { scope.TenantId }, ProductPointerNullOutTables, ct);
                    // Orphan stock snapshots for the deleted products.
                    await db.ExecuteAsync(new CommandDefinition(
                        """
                        DELETE FROM stock_snapshots
                         WHERE tenant_id=@TenantId
                           AND product_id NOT IN (SELECT id FROM products WHERE tenant_id=@TenantId)
                        """, new { scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                }

                // Starter-pack items are deleted and open starter-pack applications are marked removed.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM starter_pack_items WHERE tenant_id=@TenantId", new { scope.TenantId },
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Open starter-pack applications are marked removed instead of deleted. removed_at
                // and updated_at get the shared timestamp and row_version is increased by one.
                // Applications already removed are left alone.
                await db.ExecuteAsync(new CommandDefinition(
                    "UPDATE starter_pack_applications SET removed_at=@Now, updated_at=@Now, row_version=row_version + 1 WHERE tenant_id=@TenantId AND removed_at IS NULL",
                    new { scope.TenantId, Now = now }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // The audit entry stores how many products were deleted and which product ids were
                // skipped.
                await InsertAuditAsync(db, tx, dialect, scope, "data.purge_products", "Tenant", scope.TenantId, null,
                    new { deletedCount = deletableIds.Count, skippedProductIds = skippedProducts.Select(p => p.Id) }, now, ct);
                // The commit covers the cascade, the snapshot cleanup, the starter-pack changes
                // and the audit row together.
                tx.Commit();
                // Returns the deleted count and the skipped products with their names and
                // barcodes, so the caller can show what was kept.
                return Results.Ok(new ProductsPurgeResult(deletableIds.Count, skippedResult));
            }
            catch
            {
                // Restores the catalogue and the starter-pack state on failure, then rethrows.
                tx.Rollback();
                throw;
            }
        }

        // Fabrika Ayarları: wipes the current tenant's sales, shifts, products, stock,
        // stakeholders, budget, payment methods, settings, templates and devices, clears the
        // cloud-sync transport state, then re-seeds the system payment methods, label templates
        // and misc product. Everything runs inside ONE transaction.
        static async Task<IResult> FactoryResetAsync(
            ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
            ICloudSyncRuntime cloudSync, HttpContext http, CancellationToken ct)
        {
            // Gate before the pending-cloud check. An unauthorised caller learns nothing about
            // sync state.
            if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
            var scope = AuthenticatedScope.From(user);
            // The shared timestamp is used for the sequence floor, re-seeded rows, the bootstrap
            // reset and the audit row.
            var now = clock.GetUtcNow();
            using var db = factory.Create();
            db.Open();

            // Refuse while cloud events are still Pending/Failed and cloud sync is operational:
            // the reset would lose them. `?force=true` overrides this; the override is audited below.
            var force = string.Equals(http.Request.Query["force"], "true", StringComparison.OrdinalIgnoreCase);
            // Counted outside the transaction, before any delete. Only this tenant's Pending and
            // Failed outbox events count.
            var pendingCloud = await db.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM outbox_events WHERE tenant_id=@TenantId AND status IN ('Pending','Failed')",
                new { scope.TenantId }, flags: CommandFlags.Buffered, cancellationToken: ct));
            // Blocks the reset only when all three hold: pending events exist, sync is operational
            // right now, and force was not given. If sync is not operational, the reset goes ahead
            // even with pending events.
            if (pendingCloud > 0 && cloudSync.Current().IsOperational && !force)
            {
                // Returns 409 with a machine code and the pending count, so a client can offer to
                // retry later or to resend with force=true.
                return Results.Json(new
                {
                    error = "CLOUD_SYNC_PENDING",
                    message = $"Buluta aktarılmamış {pendingCloud} kayıt bulunduğu için fabrika sıfırlama yapılamıyor. " +
                              "Senkronizasyonun tamamlanmasını bekleyin ya da bulut senkron durumunu kontrol edin.",
                    pendingCount = pendingCloud
                }, statusCode: StatusCodes.Status409Conflict);
            }

            // The transaction starts only after the cloud check passes. Everything from here to
            // the audit row is one atomic unit.
            using var tx = db.BeginTransaction();
            try
            {
                var tenantParam = new { scope.TenantId };
                // Loaded once inside the transaction and reused by the three root cascades below.
                var edges = await ForeignKeyCascade.LoadEdgesAsync(db, tx, dialect, ct);

                // ── 1) Operational data ─────────────────────────────────────────────────
                // Hard-delete the same-tenant descendant closure of the sales, shifts and product roots.
                await ForeignKeyCascade.CascadeDeleteAsync(db, tx, edges, "sales",
                    "\"tenant_id\"=@TenantId", tenantParam, NoNullOutTables, ct);
                // Shifts are cascaded after sales, so sale rows that depend on a shift are already
                // gone.
                await ForeignKeyCascade.CascadeDeleteAsync(db, tx, edges, "shifts",
                    "\"tenant_id\"=@TenantId", tenantParam, NoNullOutTables, ct);
                // Products go last among the roots, with the same null-out set as the products
                // purge.
                await ForeignKeyCascade.CascadeDeleteAsync(db, tx, edges, "products",
                    "\"tenant_id\"=@TenantId", tenantParam, ProductPointerNullOutTables, ct);

                // Printer logs are reached through their printer profile, so they are deleted
                // before the profiles themselves.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM printer_logs WHERE printer_id IN (SELECT id FROM printer_profiles WHERE tenant_id=@TenantId)",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Print jobs are tenant-scoped and are cleared before the printer profiles.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM print_jobs WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Printer assignments + user printer profiles + document print settings.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM printer_profile_roles WHERE printer_profile_id IN (SELECT id FROM printer_profiles WHERE tenant_id=@TenantId)",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Profiles are deleted only after their logs and role assignments, so no child row
                // still points at them.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM printer_profiles WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM document_print_settings WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Label job items are removed before their jobs, and jobs before the label printer
                // profiles and templates.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM label_print_job_items WHERE job_id IN (SELECT id FROM label_print_jobs WHERE tenant_id=@TenantId)",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM label_print_jobs WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM label_printer_profiles WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM label_templates WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Shelf label status is cleared along with the rest of the label data.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM shelf_label_status WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // Remaining tenant-scoped tables: POS quick-pick layout and pins, shortcuts,
                // product satellites, WhatsApp tables and the ledger tables.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM pos_quick_pick_layout WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // The quick-pick deletes clear the layout, category order and pins, then the
                // shortcuts.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM pos_quick_pick_category_order WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM pos_quick_product_pins WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM pos_shortcuts WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Product satellite tables are cleared here. Products themselves were already
                // cascaded, so these deletes catch any rows the cascade did not reach.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM product_bottle_profiles WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM product_aliases WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM whatsapp_messages WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // WhatsApp messages and drafts are deleted before conversations, and settings
                // last.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM whatsapp_order_drafts WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM whatsapp_conversations WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM whatsapp_settings WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Return payments and lines are removed through their return ids before the
                // returns rows.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM return_payments WHERE return_id IN (SELECT id FROM returns WHERE tenant_id=@TenantId)",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM return_lines WHERE return_id IN (SELECT id FROM returns WHERE tenant_id=@TenantId)",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Returns are deleted after both of their child tables are empty.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM returns WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Allocations hang off sale payments, which hang off sales, so the nested subquery
                // reaches them before either parent is deleted.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sale_payment_allocations WHERE sale_payment_id IN (SELECT id FROM sale_payments WHERE sale_id IN (SELECT id FROM sales WHERE tenant_id=@TenantId))",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Fiscal transactions are cleared before the sale payments and sales.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM fiscal_transactions WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Sale payments are removed before sales, and sale line costs before sale lines.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sale_payments WHERE sale_id IN (SELECT id FROM sales WHERE tenant_id=@TenantId)",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sale_line_costs WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sale_lines WHERE sale_id IN (SELECT id FROM sales WHERE tenant_id=@TenantId)",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Deleted only after every sale child table above.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sales WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Cash movements are found through their shift, so they go before the shifts.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM cash_movements WHERE shift_id IN (SELECT id FROM shifts WHERE tenant_id=@TenantId)",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM shifts WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // ── Kasa, gider ve cari hesap kayıtları ──
                await db.ExecuteAsync(new CommandDefinition(
                    "UPDATE kasa_hareket SET ters_kayit_hedef_id = NULL WHERE tenant_id=@TenantId AND ters_kayit_hedef_id IS NOT NULL",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Kasa rows are deleted only after every self-pointer has been nulled by the
                // statement above, which covers every kasa row of the tenant and not only sale
                // rows.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM kasa_hareket WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Transfers, payment-method mappings and then kasa accounts follow the kasa
                // movements.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM kasa_transfer WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM kasa_odeme_yontemi_eslesme WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Accounts are deleted after the movements, transfers and mappings tied to them.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM kasa_hesap WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Expenses are deleted before their categories.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM gider WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM gider_kategori WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Current-account movements go before the current accounts, and addresses before
                // customers.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM cari_hareket WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM office_documents WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM customer_addresses WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Current accounts are deleted before customers.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM cari_hesap WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM customers WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Stock movements and snapshots of every product cell for the tenant are cleared.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM stock_movements WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM stock_snapshots WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Variants, branch prices, barcodes and weighted barcode profiles are deleted
                // before products.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM product_variants WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM branch_prices WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM product_barcodes WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM weighted_barcode_profiles WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Catches any tenant product rows the earlier product cascade left behind.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM products WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Kategoriler: parent_id self-ref FK — önce düzleştir, sonra tüm tenant silinir.
                await db.ExecuteAsync(new CommandDefinition(
                    "UPDATE categories SET parent_id = NULL WHERE tenant_id=@TenantId AND parent_id IS NOT NULL",
                    tenantParam, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Runs after parent_id has been flattened, so no category still points at another
                // one that is being deleted.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM categories WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // All payment methods, including system ones, are deleted here and the system set
                // is inserted again in step 5.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM odeme_yontemleri WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Image blobs and QR-menu branding and category images are deleted.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM tenant_image_blobs WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM qr_menu_branding WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM qr_menu_category_images WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Display media blobs are deleted before media, and media before the display
                // settings.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM customer_display_media_blobs WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM customer_display_media WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM customer_display_settings WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // ── 2) Configuration: fiscal devices, receipt/A4 templates, starter packs ──
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM fiscal_device_profiles WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Receipt templates and A4 layout profiles are tenant configuration that the reset
                // clears.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM receipt_templates WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM a4_layout_profiles WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // The reset deletes both items and applications, whereas the products purge only
                // marks applications removed.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM starter_pack_items WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Starter-pack applications are deleted outright here.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM starter_pack_applications WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // ── 3) Device registry ──
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM devices WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // ── 4) Cloud-sync transport state: raise the sequence floor, drop the tenant's
                // outbox, clear the sync cursors, inbox and tombstones, and reset the bootstrap state. ──
                await OutboxSyncRepository.RaiseSeqFloorAsync(db, tx, now, ct);
                // Runs after the sequence-floor call above. The tenant's outbox is emptied,
                // including the Pending and Failed events that force allowed past the check.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM outbox_events WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // These statements have no tenant filter, so they empty the cursor, inbox and
                // tombstone tables as a whole.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sync_cursors",
                    null, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM inbox_events",
                    null, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Every bootstrap row is reset to not done, with updated_at set to the reset time.
                await db.ExecuteAsync(new CommandDefinition(
                    "UPDATE cloud_bootstrap_state SET cursor_value='', done=0, updated_at=@Now",
                    new { Now = now }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Like the cursor and inbox deletes, this one has no tenant filter and empties the
                // table.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM tombstones",
                    null, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // This tenant's audit history goes too.
                await db.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM audit_logs WHERE tenant_id=@TenantId", tenantParam,
                    transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // ── 5) Re-seed system payment methods, system label templates and the misc product ──
                foreach (var pm in SystemPaymentMethods)
                {
                    // Inserts one row per system method with a new ULID based on the shared time.
                    // kod is also used as the behaviour class, and each row is system-defined,
                    // active and visible to POS and returns. Expense and current-account
                    // visibility come from the tuple, so CREDIT is inserted with gider_visible 0
                    // and cari_visible 1.
                    await db.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO odeme_yontemleri
                         (id, tenant_id, kod, ad, sistem_tanimli, davranis_sinifi, aktif, sira,
                          pos_visible, iade_visible, gider_visible, cari_visible, created_at, updated_at)
                        VALUES
                         (@Id, @TenantId, @Kod, @Ad, 1, @Kod, 1, @Sira, 1, 1, @GiderVisible, @CariVisible, @Now, @Now)
                        """,
                        new { Id = Ulid.NewUlid(now), scope.TenantId, Kod = pm.Kod, Ad = pm.Ad, Sira = pm.Sira,
                              GiderVisible = pm.GiderVisible, CariVisible = pm.CariVisible,
                              Now = now },
                        transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                }
                // Inside the same transaction, this re-creates the system label templates that the
                // label_templates delete removed.
                await Labels.SystemLabelTemplateCatalog.EnsureForTenantAsync(db, tx, scope.TenantId, now, ct);
                // Re-creates the misc product, the one kind of product that the products purge
                // always leaves in place.
                await MiscProductSeed.EnsureForTenantAsync(db, tx, scope.TenantId, now, ct);

                // Written after the audit_logs delete, so the reset's own entry is the first audit
                // row the tenant has afterwards. It records whether force was used and how many
                // pending events were dropped, which is 0 when force is not set.
                await InsertAuditAsync(db, tx, dialect, scope, "data.factory_reset", "Tenant", scope.TenantId, null,
                    new { resetAt = now, force, skippedPendingCloudEvents = force ? pendingCloud : 0 }, now, ct);
                // One commit for the whole reset. A failure anywhere above leaves the tenant's
                // data unchanged.
                tx.Commit();
                // Success carries only a true flag and no per-table counts.
                return Results.Ok(new FactoryResetResult(true));
            }
            catch
            {
                // Rolls back every delete and re-seed, then rethrows to the host pipeline.
                tx.Rollback();
                throw;
            }
        }

        // Tam yedek: yedek servisinden alınan veritabanı dosyasını .db olarak indirir.
        // Operasyon rolü değil, günlük yönetici şifresiyle açılmış oturum gerekir — yedek bütün
        // tenant verisini içerir.
        static async Task<IResult> DownloadFullBackupAsync(
            ClaimsPrincipal user, IBackupService backupService, CancellationToken ct)
        {
            // Same daily super-admin gate. No tenant scope is resolved, because the service is
            // asked for a complete backup.
            if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
            // Passes a fixed reason label. A null path is how the service reports that it cannot
            // make a backup in this environment.
            var backupPath = await backupService.CreateBackupAsync("manual-export", ct);
            // Returns 400 with a stable FULL_BACKUP_UNSUPPORTED code instead of an empty or failed
            // download.
            if (backupPath is null)
                return Results.BadRequest(new { error = "Bu ortamda tam yedek desteklenmiyor.", code = "FULL_BACKUP_UNSUPPORTED" });
            // The whole file is read into memory before it is returned.
            var content = await File.ReadAllBytesAsync(backupPath, ct);
            // The timestamp is in UTC and uses the same yyyyMMdd-HHmm format as the sales export
            // file name.
            var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmm");
            // Sent as generic binary with a .db name.
            return Results.File(content, "application/octet-stream", $"drabeno-tam-yedek-{stamp}.db");
        }

        // ───────────────────────── Excel formatting (house style) ─────────────────────────

        static void WriteHeader(ClosedXML.Excel.IXLWorksheet sheet, params string[] headers)
        {
            // Header texts go into row 1 in argument order, so column c+1 gets headers[c].
            for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
            // The style is applied only to the header cells that were written, not to the whole
            // first row.
            var row = sheet.Range(1, 1, 1, headers.Length);
            row.Style.Font.Bold = true;
            row.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#0F2942");
            row.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#DCEEFF");
            // A taller header row, frozen so it stays visible while scrolling through long sheets.
            sheet.Row(1).Height = 24;
            sheet.SheetView.FreezeRows(1);
        }

        /// <summary>
        /// Called once per sheet after its data rows are written. lastRow is the last used row and
        /// columnCount must match the header count.
        /// </summary>
        static void FinishSheet(ClosedXML.Excel.IXLWorksheet sheet, int lastRow, int columnCount)
        {
            // Column widths are fitted to the written values, so this has to run after the data
            // loop.
            sheet.Columns(1, columnCount).AdjustToContents();
            // Math.Max keeps the range at least one row tall. With only headers, the filter sits
            // on row 1 alone.
            sheet.Range(1, 1, Math.Max(1, lastRow), columnCount).SetAutoFilter();
        }

        static byte[] SaveWorkbook(ClosedXML.Excel.XLWorkbook book)
        {
            // The memory stream collects the workbook in xlsx format, and ToArray copies it out
            // before the stream is disposed.
            using var stream = new MemoryStream();
            book.SaveAs(stream);
            return stream.ToArray();
        }

        // Defuses spreadsheet formula injection in user-controlled text (product names, notes, …).
        static string SafeText(string? value) => Drabeno.Reporting.Export.ExcelFormulaGuard.SanitizeText(value) ?? "";

        /// <summary>
        /// Both conditions must hold: the authentication-method claim equals daily_admin, and at
        /// least one role claim equals SUPER_ADMIN. Either claim alone gives false.
        /// </summary>
        static bool IsDailySuperAdmin(ClaimsPrincipal user) =>
            user.FindFirstValue("amr") == "daily_admin" && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

        /// <summary>
        /// 403 JSON body with a Turkish message for the user and a stable
        /// DAILY_SUPER_ADMIN_REQUIRED code for clients.
        /// </summary>
        static IResult DailySuperAdminRequired() => Results.Json(new
        {
            error = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
            code = "DAILY_SUPER_ADMIN_REQUIRED"
        }, statusCode: StatusCodes.Status403Forbidden);

        /// <summary>
        /// Writes one audit_logs row on the caller's connection and transaction, so the entry
        /// commits or rolls back with the operation it records. Branch, terminal and user come from
        /// the scope, and the entity fields come from the caller.
        /// </summary>
        static Task InsertAuditAsync(
            System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
            AuthenticatedScope scope, string action, string entityType, string entityId, object? oldValue,
            object? newValue, DateTimeOffset now, CancellationToken ct)
        {
            // Values are serialised as System.Text.Json JSON. A null value stays SQL NULL instead
            // of the JSON text null.
            var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
            var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
            // On Postgres the text parameter is cast to jsonb in SQL. Other dialects bind the JSON
            // string directly.
            var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
            var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
            // The interpolated SQL inserts only the two fixed cast fragments chosen above. All
            // data still goes in as bound parameters.
            return conn.ExecuteAsync(new CommandDefinition(
                $"""
                INSERT INTO audit_logs
                 (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
                  old_value, new_value, created_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
                  {oldParam}, {newParam}, @Now)
                """,
                new { Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                    Action = action, EntityType = entityType, EntityId = entityId, OldValue = oldJson, NewValue = newJson, Now = now },
                transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        }

        /// <summary>
        /// Identifies one stock cell by branch, warehouse, product and variant. It is filled from
        /// the aliased DISTINCT query and bound back as parameters for the rebuild.
        /// </summary>
        sealed class StockKey { public string BranchId { get; set; } = ""; public string WarehouseId { get; set; } = ""; public string ProductId { get; set; } = ""; public string VariantId { get; set; } = ""; }
        sealed class ProductRow { public string Id { get; set; } = ""; public string Name { get; set; } = ""; }
        /// <summary>
        /// Barcode is nullable because the subquery finds none when a product has no live barcode.
        /// </summary>
        sealed class ProductWithSalesHistoryRow { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string? Barcode { get; set; } public long SaleLineCount { get; set; } }
        /// <summary>
        /// GrandTotal is in minor units and OccurredAt is the dialect's text form of the timestamp.
        /// </summary>
        sealed class SaleExportRow { public string Id { get; set; } = ""; public string DocumentNo { get; set; } = ""; public string Status { get; set; } = ""; public long GrandTotal { get; set; } public string OccurredAt { get; set; } = ""; public string? UserName { get; set; } }
        /// <summary>
        /// Amount is already net of change, computed in SQL.
        /// </summary>
        sealed class SalePaymentExportRow { public string SaleId { get; set; } = ""; public string Method { get; set; } = ""; public long Amount { get; set; } }
        /// <summary>
        /// Quantity is in thousandths, and the prices are in minor units.
        /// </summary>
        sealed class SaleLineExportRow { public string DocumentNo { get; set; } = ""; public string ProductName { get; set; } = ""; public string? Barcode { get; set; } public long Quantity { get; set; } public string Unit { get; set; } = ""; public long UnitPrice { get; set; } public long LineTotal { get; set; } }
        /// <summary>
        /// CreatedAt is text from the dialect expression, and Reason may be null.
        /// </summary>
        sealed class ReturnExportRow { public string CreatedAt { get; set; } = ""; public string OriginalDocumentNo { get; set; } = ""; public long TotalAmount { get; set; } public string? Reason { get; set; } }

        // System payment methods re-seeded by factory reset.
        static readonly (string Kod, string Ad, int Sira, bool GiderVisible, bool CariVisible)[] SystemPaymentMethods =
        [
            ("CASH", "Nakit", 1, true, true),
            ("CARD", "Kredi Kartı", 2, true, true),
            ("CREDIT", "Veresiye", 3, false, true),
            ("GIFT", "Hediye Çeki", 4, false, false),
            ("MEAL_CARD", "Yemek Kartı", 5, false, false),
            ("IKRAM", "Ödenmez", 6, false, false)
        ];

        // Cascade deletes that null out no pointers.
        static readonly ISet<string> NoNullOutTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Root tables of the sales ledger; their descendants are removed through the cascade.
        static readonly string[] SalesPurgeRoots =
        [
            "sales", "returns", "restaurant_checks", "restaurant_table_sessions", "restaurant_table_events",
            "restaurant_check_merge_log", "parked_sales", "restaurant_qr_sessions", "retail_package_orders",
            "online_marketplace_orders", "aggregator_orders", "kitchen_tickets", "field_sales_orders", "shifts"
        ];

        // Tables whose rows point at restaurant checks; those rows are deleted before the ledger roots.
        static readonly string[] CheckPointerTables =
        [
            "restaurant_qr_order_requests", "loyalty_platform_orders", "loyalty_redemptions",
            "preparation_label_jobs", "delivery_payment_corrections", "restaurant_check_reopens"
        ];

        /// <summary>
        /// Null-out set for the product cascades, used by the products purge and the factory reset.
        /// It is compared case-insensitively, like the empty set above.
        /// </summary>
        static readonly ISet<string> ProductPointerNullOutTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "branch_restaurant_settings"
        };
    }
}
