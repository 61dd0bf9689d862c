using System.Data;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Ports;
using Npgsql;
using Dapper;
using Drabeno.Drivers.LabelPrinter.WindowsDriver;
using Drabeno.Drivers.PriceLabelScale.RongtaRls1000;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Warehouses;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Admin;
using Drabeno.LocalCore.Services;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions {
    /// <summary>
    /// User-facing copy shown when a bulk VAT change targets too many products at
    /// once. Kept in the 2.2.B.9 two-field voice (what happened + the concrete next
    /// step). Exposed internally so its contract is unit-testable without a route.
    /// </summary>
    internal static string BulkVatTooManyMessage(int count, int max)
        => $"Tek istekte en fazla {max} ürünün KDV oranı güncellenebilir ({count} ürün gönderildi). " +
            "Seçimi parçalar halinde gönderin.";

    /// <summary>
    /// The core of a single stock movement: idempotency, product/warehouse/cost
    /// validation, optional PURCHASE_RETURN cap, movement + snapshot write, negative-stock
    /// mode, and audit, all in its own serializable transaction.
    /// </summary>
    internal static async Task<StockMovementCoreResult> ExecuteStockMovementCoreAsync(
        AuthenticatedScope scope,
        string warehouseId,
        string movementId,
        string productId,
        string movementType,
        long quantity,
        string? note,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct,
        string? reasonCode = null) {
        // One timestamp is shared by the movement, the snapshot, the event and the audit.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable so that the idempotency lookup, the PURCHASE_RETURN net sum and the
        // post-write snapshot read all see one consistent state under concurrent movements.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try {
            var existingMovement = await conn.QuerySingleOrDefaultAsync<ExistingCatalogMovementRow>(new CommandDefinition("""
SELECT tenant_id AS "TenantId", branch_id AS "BranchId", warehouse_id AS "WarehouseId",
       product_id AS "ProductId", movement_type AS "MovementType"
  FROM stock_movements WHERE id=@Id
""", new { Id = movementId }, tx, cancellationToken: ct));

            // A replay matches only on tenant, branch, warehouse, product and movement type.
            // Quantity, note and reason are not compared.
            if (existingMovement is not null) {
                if (existingMovement.TenantId != scope.TenantId ||
                    existingMovement.BranchId != scope.BranchId ||
                    existingMovement.WarehouseId != warehouseId ||
                    existingMovement.ProductId != productId ||
                    existingMovement.MovementType != movementType) {
                    tx.Rollback();
                    return StockMovementCoreResult.Fail("INVALID_IDEMPOTENCY_KEY", "İşlem anahtarı başka bir bağlamda kullanılmış.");
                }

                // A replay writes nothing and returns the base-variant snapshot quantity as it is
                // now, which can differ from the value after the first call. The read-only
                // transaction is committed, not rolled back.
                var replayQty = await GetStockQuantityAsync(conn, tx, scope, warehouseId, productId, ct, "");
                tx.Commit();
                return new StockMovementCoreResult(true, replayQty, true, false, null, null);
            }

            // A reason code is optional unless the caller marks it required (a WASTE
            // movement does); when one is supplied it must be an active row in the
            // current tenant. Validated before any write so a bad code rejects cleanly.
            if (reasonCode is not null
                && !await StockWasteReasons.IsActiveAsync(conn, tx, scope.TenantId, reasonCode, ct)) {
                tx.Rollback();
                return StockMovementCoreResult.Fail("WASTE_REASON_INVALID", "Zayi nedeni geçersiz ya da pasif.");
            }

            // Only active, undeleted products of the caller's tenant can receive a movement.
            var product = await conn.QuerySingleOrDefaultAsync<CatalogStockProductRow>(new CommandDefinition("""
SELECT id AS "Id", name AS "Name", unit AS "Unit", purchase_price AS "PurchasePrice"
  FROM products
 WHERE id=@ProductId AND tenant_id=@TenantId AND is_active AND deleted_at IS NULL
""", new { ProductId = productId, TenantId = scope.TenantId }, tx, cancellationToken: ct));

            if (product is null) {
                tx.Rollback();
                return StockMovementCoreResult.Fail("PRODUCT_NOT_FOUND", "Ürün bulunamadı.");
            }

            var warehouseExists = await WarehouseExistsAsync(conn, tx, scope, warehouseId, ct);
            if (!warehouseExists) {
                tx.Rollback();
                return StockMovementCoreResult.Fail("WAREHOUSE_NOT_FOUND", "Depo bulunamadı.");
            }

            // Cost overflow is rejected before any write, so an out-of-range price times quantity
            // never reaches the movement insert.
            if (!TryCalculateTotalCost(product.PurchasePrice, quantity, out var totalCost)) {
                tx.Rollback();
                return StockMovementCoreResult.Fail("INVALID_STOCK_COST", "Stok hareketi maliyeti desteklenen aralığın dışında.");
            }

            // cap mirrors edge/branch.
            if (movementType == "PURCHASE_RETURN") {
                // PURCHASE rows are positive and PURCHASE_RETURN rows negative, so the sum is the
                // net purchased quantity across all variants. For example, 10 bought and 3
                // returned gives 7: a return of -7 passes, and -8 gives -1 and is rejected.
                var purchased = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
SELECT COALESCE(SUM(quantity), 0) FROM stock_movements
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId
   AND product_id=@ProductId AND movement_type IN ('PURCHASE','PURCHASE_RETURN')
""", new { scope.TenantId, scope.BranchId, WarehouseId = warehouseId, ProductId = productId }, tx, cancellationToken: ct));
                if (purchased + quantity < 0) {
                    tx.Rollback();
                    return StockMovementCoreResult.Fail("PURCHASE_RETURN_EXCEEDS_PURCHASED_QUANTITY", "İade miktarı, bu ürün için bugüne kadar net alınan miktarı aşıyor.");
                }
            }

            // The movement row is written before the snapshot update so that a failure after it
            // rolls both back together. The event is emitted with it.
            await InsertStockMovementAsync(conn, tx, dialect, scope, warehouseId, movementId, productId, product.Name, product.Unit, movementType, quantity, product.PurchasePrice, totalCost, note, now, ct, "", reasonCode);
            await UpsertStockSnapshotAsync(conn, tx, dialect, scope, warehouseId, productId, quantity, movementId, now, ct, "");
            // Read after the upsert so the value is the post-movement quantity used for the
            // negative-stock check and the audit.
            var newQuantity = await GetStockQuantityAsync(conn, tx, scope, warehouseId, productId, ct, "");

            // negative-stock policy.
            bool stockWarning = false;
            // Any movement that ends below zero is checked, including one that raises stock from
            // -5 to -2. BLOCK and MANAGER_PIN both reject here. Any other mode commits, and only
            // WARN sets the warning flag.
            if (newQuantity < 0) {
                var mode = await GetNegativeStockModeAsync(conn, tx, scope, ct);
                if (mode is "BLOCK" or "MANAGER_PIN") {
                    tx.Rollback();
                    return StockMovementCoreResult.Fail("NEGATIVE_STOCK_NOT_ALLOWED", "Şube ayarları negatif stoğa izin vermiyor.");
                }
                stockWarning = mode == "WARN";
            }

            // The audit is written last so it can record NewQuantity. A rejected movement leaves
            // no audit row.
            await InsertAuditAsync(conn, tx, dialect, scope, "stock.movement.create", "StockMovement", movementId, null, new { ProductId = productId, WarehouseId = warehouseId, MovementType = movementType, Quantity = quantity, Unit = product.Unit, UnitCost = product.PurchasePrice, TotalCost = totalCost, Note = note, ReasonCode = reasonCode, NewQuantity = newQuantity }, now, ct);
            tx.Commit();
            return new StockMovementCoreResult(true, newQuantity, false, stockWarning, null, null);
        } catch {
            tx.Rollback();
            throw;
        }
    }


    private static async Task<IResult> CreateStockCountAsync(
        CreateCatalogStockCountRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct) {
        // Trimming keeps null as null, and IsPersistedId then rejects it.
        var productId = request.ProductId?.Trim();
        var warehouseId = request.WarehouseId?.Trim();
        var note = NormalizeOptional(request.Note);

        if (!IsPersistedId(productId)) {
            return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
        }

        if (!IsPersistedId(warehouseId)) {
            return Invalid("Depo kimliği geçersiz.", "INVALID_WAREHOUSE_ID");
        }

        // catalog stock counts use a 100,000,000,000,000 display cap.
        if (
            request.ExpectedQuantity == long.MinValue ||
            Math.Abs(request.ExpectedQuantity) > 100_000_000_000_000L ||
            request.CountedQuantity < 0 ||
            request.CountedQuantity > 100_000_000_000_000L
        ) {
            // long.MinValue is ruled out before Math.Abs because Math.Abs(long.MinValue) throws
            // OverflowException. Counted quantity may not be negative, but the expected quantity
            // may.
            return Invalid("Sayım miktarları desteklenen aralığın dışında.", "INVALID_STOCK_COUNT_QUANTITY");
        }

        if (note?.Length > MaxListSize) {
            return Invalid("Sayım notu 500 karakteri geçemez.", "INVALID_NOTE");
        }

        long countedDelta;
        try {
            countedDelta = checked(request.CountedQuantity - request.ExpectedQuantity);
        } catch (OverflowException) {
            return Invalid("Sayım farkı desteklenen aralığın dışında.", "INVALID_STOCK_COUNT_QUANTITY");
        }

        // The difference has its own cap. For example, expected -60,000,000,000,000 and counted
        // 50,000,000,000,000 are each in range, but their delta of 110,000,000,000,000 is
        // rejected.
        if (countedDelta == long.MinValue || Math.Abs(countedDelta) > 100_000_000_000_000L) {
            return Invalid("Sayım farkı desteklenen aralığın dışında.", "INVALID_STOCK_COUNT_QUANTITY");
        }

        // hareket.urun_id is INT, so a variant id reaching the product_id parameter overflows inside
        // the transaction (57P01). Trust only the validated ids.
        var validatedProductId = productId;
        var validatedWarehouseId = warehouseId;

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The id is generated before the transaction but used only when the delta is non-zero.
        var movementId = Ulid.NewUlid(now);
        using var conn = factory.Create();
        conn.Open();
        // Default isolation only. Staleness is caught by the conditional UPDATE
        // (`quantity=@ExpectedQuantity`) and by the ON CONFLICT DO NOTHING insert, both of which
        // affect zero rows when another writer got there first.
        using var tx = conn.BeginTransaction();
        try {
            // Unlike the movement path, this lookup does not require is_active, so inactive but
            // undeleted products can still be counted.
            var product = await conn.QuerySingleOrDefaultAsync<CatalogStockProductRow>(new CommandDefinition("""
SELECT id AS "Id", name AS "Name", unit AS "Unit", purchase_price AS "PurchasePrice"
  FROM products
 WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL
""", new { ProductId = validatedProductId, scope.TenantId }, tx, cancellationToken: ct));

            if (product is null) {
                return Rollback(tx, TypedResults.NotFound(new { Message = "Ürün bulunamadı.", Code = "PRODUCT_NOT_FOUND" }));
            }

            var warehouseExists = await WarehouseExistsAsync(conn, tx, scope, validatedWarehouseId!, ct);
            if (!warehouseExists) {
                return Rollback(tx, TypedResults.NotFound(new { Message = "Depo bulunamadı.", Code = "WAREHOUSE_NOT_FOUND" }));
            }

            // An empty variant id addresses the base product's snapshot row.
            var countVariantId = request.VariantId ?? "";
            var snapshotExists = await StockSnapshotExistsAsync(conn, tx, scope, validatedWarehouseId!, validatedProductId!, ct, countVariantId);
            // A product never stocked in this warehouse and variant counts as 0, so the client
            // must send ExpectedQuantity 0 for it.
            var actualQuantity = snapshotExists
                ? await GetStockQuantityAsync(conn, tx, scope, validatedWarehouseId!, validatedProductId!, ct, countVariantId)
                : 0L;

            // Compare the client-expected value before any stock_count audit/outbox write.
            if (actualQuantity != request.ExpectedQuantity) {
                return Rollback(tx, Conflict("Stok siz sayım yaparken değişti. Güncel miktarı alıp yeniden deneyin.", "STALE_STOCK"));
            }

            // A zero delta writes only an audit row keyed to the product. No movement or snapshot
            // change is made, and the response is 200 with a null MovementId instead of 201.
            if (countedDelta == 0) {
                await InsertAuditAsync(conn, tx, dialect, scope, "stock.count", "Product", validatedProductId, new { ProductId = validatedProductId, WarehouseId = validatedWarehouseId, ExpectedQuantity = request.ExpectedQuantity }, new { ProductId = validatedProductId, WarehouseId = validatedWarehouseId, CountedQuantity = request.CountedQuantity, Delta = countedDelta, product.Unit, Note = note }, now, ct);
                tx.Commit();
                return TypedResults.Ok(new { MovementId = (string?)null, CountedDelta = countedDelta, CountedQuantity = request.CountedQuantity });
            }

            // Cost is computed on the delta, not on the counted quantity, and is validated before
            // any write.
            if (!TryCalculateTotalCost(product.PurchasePrice, countedDelta, out var totalCost)) {
                return Rollback(tx, Invalid("Sayım farkı maliyeti desteklenen aralığın dışında.", "INVALID_STOCK_COST"));
            }

            // The base-variant default is overridden with the count's variant so the movement and
            // the snapshot refer to the same row.
            await InsertStockMovementAsync(conn, tx, dialect, scope, validatedWarehouseId!, movementId, validatedProductId!, product.Name, product.Unit, "COUNT_ADJUST", countedDelta, product.PurchasePrice, totalCost, note, now, ct, countVariantId, null);

            int affected;
            if (snapshotExists) {
                // Sets the snapshot to the counted quantity rather than adding the delta. The
                // `quantity=@ExpectedQuantity` guard makes this a compare-and-set, so a movement
                // committed since the read leaves 0 rows affected.
                affected = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE stock_snapshots
   SET quantity=@CountedQuantity,
       last_movement_id=@MovementId,
       updated_at=@Now
 WHERE tenant_id=@TenantId
   AND branch_id=@BranchId
   AND warehouse_id=@WarehouseId
   AND product_id=@ProductId
   AND variant_id=@VariantId
   AND quantity=@ExpectedQuantity
""", new { scope.TenantId, scope.BranchId, WarehouseId = validatedWarehouseId, ProductId = validatedProductId, VariantId = countVariantId, ExpectedQuantity = request.ExpectedQuantity, CountedQuantity = request.CountedQuantity, MovementId = movementId, Now = now }, tx, cancellationToken: ct));
            } else {
                // A snapshot inserted concurrently for the same key makes DO NOTHING skip the row,
                // so affected is 0 and the count is reported as stale.
                affected = await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO stock_snapshots
 (tenant_id, branch_id, warehouse_id, product_id, variant_id, quantity, last_movement_id, updated_at)
VALUES
 (@TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @CountedQuantity, @MovementId, @Now)
ON CONFLICT (tenant_id, branch_id, warehouse_id, product_id, variant_id) DO NOTHING
""", new { scope.TenantId, scope.BranchId, WarehouseId = validatedWarehouseId, ProductId = validatedProductId, VariantId = countVariantId, CountedQuantity = request.CountedQuantity, MovementId = movementId, Now = now }, tx, cancellationToken: ct));
            }

            // Rolling back here also undoes the COUNT_ADJUST movement and its event inserted
            // above, so a stale count leaves no trace.
            if (affected != 1) {
                return Rollback(tx, Conflict("Stok siz sayım yaparken değişti. Güncel miktarı alıp yeniden deneyin.", "STALE_STOCK"));
            }

            await InsertAuditAsync(conn, tx, dialect, scope, "stock.count", "StockMovement", movementId, new { ProductId = validatedProductId, WarehouseId = validatedWarehouseId, ExpectedQuantity = request.ExpectedQuantity }, new { ProductId = validatedProductId, WarehouseId = validatedWarehouseId, CountedQuantity = request.CountedQuantity, Delta = countedDelta, product.Unit, Note = note }, now, ct);
            tx.Commit();

            return TypedResults.Created($"/backoffice/stock-movements/{movementId}", new { MovementId = movementId, CountedDelta = countedDelta, CountedQuantity = request.CountedQuantity });
        } catch {
            tx.Rollback();
            throw;
        }
    }


    private static async Task<bool> WarehouseExistsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        AuthenticatedScope scope,
        string warehouseId,
        CancellationToken ct) {
        // Scoped to the caller's tenant and branch, and soft-deleted warehouses count as missing.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
SELECT COUNT(*) FROM warehouses
 WHERE id=@WarehouseId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
""", new { WarehouseId = warehouseId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        return count != 0;
    }


    private static async Task<int> InsertStockMovementAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string warehouseId,
        string movementId,
        string productId,
        string productName,
        string unit,
        string movementType,
        long quantity,
        long unitCost,
        long totalCost,
        string? note,
        DateTimeOffset now,
        CancellationToken ct,
        string variantId = "",
        string? reasonCode = null) {
        var affected = await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO stock_movements
 (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
  unit_cost, total_cost, user_id, terminal_id, note, reason_code, occurred_at, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @MovementType, @Quantity, @Unit,
  @UnitCost, @TotalCost, @UserId, @TerminalId, @Note, @ReasonCode, @Now, @Now)
""", new { Id = movementId, scope.TenantId, scope.BranchId, WarehouseId = warehouseId, ProductId = productId, VariantId = variantId, MovementType = movementType, Quantity = quantity, Unit = unit, UnitCost = unitCost, TotalCost = totalCost, scope.UserId, scope.TerminalId, Note = note, ReasonCode = reasonCode, Now = now }, tx, cancellationToken: ct));
        // The event is written on the same transaction, so it commits or rolls back together with
        // the movement row.
        await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, new StockMovementEvents.Movement(movementId, warehouseId, productId, variantId, productName, movementType, quantity, unit, unitCost, totalCost, null, null, null, null, null, null, null, null, reasonCode, note, scope.UserId), now, ct);
        return affected;
    }


    private static Task<int> UpsertStockSnapshotAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string warehouseId,
        string productId,
        long delta,
        string movementId,
        DateTimeOffset now,
        CancellationToken ct,
        string variantId = "") {
        // The snapshot SQL comes from SqlDialect.UpsertStockSnapshot.
        return conn.ExecuteAsync(new CommandDefinition(
            dialect.UpsertStockSnapshot,
            new { scope.TenantId, scope.BranchId, WarehouseId = warehouseId, ProductId = productId, VariantId = variantId, Delta = delta, MovementId = movementId, Now = now },
            tx,
            cancellationToken: ct));
    }


    private static async Task<bool> StockSnapshotExistsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        AuthenticatedScope scope,
        string warehouseId,
        string productId,
        CancellationToken ct,
        string variantId = "") {
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
SELECT COUNT(*) FROM stock_snapshots
 WHERE tenant_id=@TenantId AND branch_id=@BranchId
   AND warehouse_id=@WarehouseId AND product_id=@ProductId AND variant_id=@VariantId
""", new { scope.TenantId, scope.BranchId, WarehouseId = warehouseId, ProductId = productId, VariantId = variantId }, tx, cancellationToken: ct));
        return count != 0;
    }


    private static async Task<long> GetStockQuantityAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        AuthenticatedScope scope,
        string warehouseId,
        string productId,
        CancellationToken ct,
        string variantId = "") {
        // When no snapshot row exists, Dapper yields default(long), so the result is 0. Callers
        // that must tell "absent" from "zero" check existence first.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
SELECT quantity FROM stock_snapshots
 WHERE tenant_id=@TenantId AND branch_id=@BranchId
   AND warehouse_id=@WarehouseId AND product_id=@ProductId AND variant_id=@VariantId
""", new { scope.TenantId, scope.BranchId, WarehouseId = warehouseId, ProductId = productId, VariantId = variantId }, tx, cancellationToken: ct));
    }


    private static async Task<string> GetNegativeStockModeAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, AuthenticatedScope scope, CancellationToken ct) {
        // A missing or soft-deleted branch, or a null column, falls back to BLOCK, the strictest
        // mode.
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition("""
SELECT negative_stock_mode
  FROM branches
 WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL
""", new { scope.BranchId, scope.TenantId }, tx, cancellationToken: ct)) ?? "BLOCK";
    }


    /// <summary>
    /// Enforces the sign per type: purchases add, while returns, waste and loss remove. MANUAL
    /// takes either sign but not zero. COUNT_ADJUST and unknown types are false.
    /// </summary>
    private static bool HasValidMovementDirection(string movementType, long quantity) => movementType switch {
        "PURCHASE" => quantity > 0,
        "PURCHASE_RETURN" or "WASTE" or "LOSS" => quantity < 0,
        "MANUAL" => quantity != 0,
        _ => false
    };


    private static bool TryCalculateTotalCost(long unitCost, long quantity, out long totalCost) {
        // Divides unitCost × quantity by 1000 in decimal and rounds half away from zero. For
        // example, 1250 × 2500 / 1000 = 3125, and 3 × -500 / 1000 = -1.5, which becomes -2.
        var value = decimal.Round((decimal)unitCost * quantity / 1000m, 0, MidpointRounding.AwayFromZero);
        // A result outside the long range returns false with totalCost 0, so callers reject the
        // request before writing.
        if (value is < long.MinValue or > long.MaxValue) {
            totalCost = 0;
            return false;
        }

        totalCost = decimal.ToInt64(value);
        return true;
    }


    private static async Task<IResult> PreflightBulkVatAsync(
        BulkProductVatRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalCoordinator fiscal,
        CancellationToken ct) {
        var invalid = ValidateBulkVatRequest(request, out var productIds, out var vatRateBp);
        if (invalid is not null) {
            return invalid;
        }

        var scope = AuthenticatedScope.From(user);
        List<BulkVatProductRow> changing;
        int unchangedCount;
        List<BulkProductVatDocument> openDocs;
        using (var conn = factory.Create()) {
            conn.Open();
            var rows = await ReadBulkVatProductsAsync(conn, tx: null, dialect, scope.TenantId, productIds, ct);

            // A non-null result is an early response, returned before any open-document or device
            // check.
            var planned = PlanBulkVat(rows, productIds.Length, vatRateBp, out changing, out unchangedCount);
            if (planned is not null) {
                return planned;
            }

            // When nothing would change, the open-document and device checks are skipped.
            if (changing.Count == 0) {
                return TypedResults.Ok(new BulkProductVatPreflightResponse(0, unchangedCount, [], []));
            }

            // Only products whose rate would change are matched against open documents.
            openDocs = await FindOpenDocumentsForProductsAsync(conn, tx: null, scope.TenantId, NamesById(changing), ct);
        }

        // Open documents are blocked first, then device-capacity issues.
        var blockers = new List<BulkProductVatBlocker>();
        var warnings = new List<BulkProductVatWarning>();

        if (openDocs.Count > 0) {
            blockers.Add(OpenDocumentsBlocker(openDocs));
        }

        // Runs after the connection is closed, so device checks hold no database connection.
        var (deviceBlockers, deviceWarnings) = await CheckBulkVatDevicesAsync(fiscal, scope, vatRateBp, apply: false, ct);
        blockers.AddRange(deviceBlockers);
        warnings.AddRange(deviceWarnings);

        // The match is case-insensitive and counts only changing products.
        var exclusiveCount = changing.Count(p => string.Equals(p.TaxMode, "exclusive", StringComparison.OrdinalIgnoreCase));
        if (exclusiveCount > 0) {
            warnings.Add(new BulkProductVatWarning(BulkVatExclusivePriceCode,
                $"Seçimde fiyatı KDV hariç girilmiş {exclusiveCount} ürün var; bu ürünlerde KDV dahil satış tutarı değişir."));
        }

        return TypedResults.Ok(new BulkProductVatPreflightResponse(changing.Count, unchangedCount, blockers, warnings));
    }
}
