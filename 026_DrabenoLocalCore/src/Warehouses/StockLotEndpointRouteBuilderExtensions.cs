// Stok partileri: lot no + seri no + SKT ile giriş (RECEIVE) ve zayi/sayım çıkışı (CONSUME),
// lot kırılımı, kapsama dışı stok, SKT yaklaşan / geçmiş liste ve lot izleme okuma uçları.
// Lot girişi her şeyden önce bir stok hareketidir (stock_movements.lot_no dolu); stock_lots
// (lot, ürün, depo, varyant) başına SKT/seri/maliyet meta verisini tutar.
using System.Data;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using System.Globalization;
using System.Text.Json;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Stok partisi (lot) uçları: giriş (RECEIVE), tüketim/zayi (CONSUME), lot kırılımı, kapsama
/// dışı stok, SKT yaklaşan/geçmiş ve lot izleme.
/// </summary>
public static class StockLotEndpointRouteBuilderExtensions
{
    // Giriş/çıkış miktarının (ölçekli) üst sınırı.
    private const long MaxQuantityScaled = 100_000_000_000_000L;

    /// <summary>
    /// Registers six endpoints on the given builder and returns it for chaining. The three reads
    /// require the stock.lot.view policy. Each of the three writes requires stock.lot.manage and
    /// also passes through a LicenseGuardFilter. Product settings are gated by ModifyProducts,
    /// while lot receive and consume are gated by ModifyStock.
    /// </summary>
    public static IEndpointRouteBuilder MapStockLotEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/lots", ListAsync).RequireAuthorization("stock.lot.view");
        app.MapGet("/backoffice/lots/expiring", ExpiringAsync).RequireAuthorization("stock.lot.view");
        app.MapGet("/backoffice/lots/trace", TraceAsync).RequireAuthorization("stock.lot.view");

        // The product id comes from the route and is only shape-checked inside the handler, not by
        // a route constraint.
        app.MapPut("/backoffice/lots/product-settings/{productId}", SetProductSettingsAsync)
            .RequireAuthorization("stock.lot.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/lots/receive", ReceiveAsync)
            .RequireAuthorization("stock.lot.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));

        app.MapPost("/backoffice/lots/consume", ConsumeAsync)
            .RequireAuthorization("stock.lot.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));

        return app;
    }

    // -- Okuma uçları --------------------------------------------------------------------

    /// <summary>Depo için lot kırılımı + kapsama dışı stok (snapshot miktarı − lotlu hareketler).</summary>
    private static async Task<IResult> ListAsync(
        [FromQuery] string? warehouseId,
        [FromQuery] string? productId,
        [FromQuery] bool? includeEmpty,
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // Tenant and branch always come from the caller's claims. The warehouse query value only
        // overrides the scope's default warehouse, and a blank or whitespace-only value falls back
        // to the scope because Normalize turns it into null.
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        string effectiveWarehouse = Normalize(warehouseId) ?? scope.WarehouseId;
        string? filterProduct = Normalize(productId);

        using IDbConnection conn = factory.Create();
        conn.Open();

        // A lot's balance is not stored; it is summed live from stock_movements sharing the same
        // tenant, branch, warehouse, product, variant and lot number, and COALESCE turns a lot
        // with no movements into 0. The ORDER BY puts lots without expiry last, then the earliest
        // expiry, then the oldest receipt. For example, lots expiring on day 9 and day 5, plus one
        // with no expiry, come out as day 5, day 9, then the undated lot.
        IReadOnlyList<LotBalanceRow> rows = await conn.QueryListSafeAsync<LotBalanceRow>(new CommandDefinition(
            """
            SELECT l.id AS "Id", l.lot_no AS "LotNo", l.serial_no AS "SerialNo",
                   CAST(l.expiry_date AS TEXT) AS "ExpiryDate",
                   l.product_id AS "ProductId", l.variant_id AS "VariantId",
                   p.name AS "ProductName", p.unit AS "Unit", l.unit_cost AS "UnitCost",
                   CAST(l.received_at AS TEXT) AS "ReceivedAt",
                   COALESCE((SELECT SUM(m.quantity) FROM stock_movements m
                              WHERE m.tenant_id=l.tenant_id AND m.branch_id=l.branch_id
                                AND m.warehouse_id=l.warehouse_id AND m.product_id=l.product_id
                                AND m.variant_id=l.variant_id AND m.lot_no=l.lot_no), 0) AS "Quantity"
              FROM stock_lots l
              JOIN products p ON p.id=l.product_id AND p.tenant_id=l.tenant_id
             WHERE l.tenant_id=@TenantId AND l.branch_id=@BranchId AND l.warehouse_id=@WarehouseId
               AND (@ProductId IS NULL OR l.product_id=@ProductId)
             ORDER BY CASE WHEN l.expiry_date IS NULL THEN 1 ELSE 0 END, l.expiry_date, l.received_at
            """,
            new { TenantId = scope.TenantId, BranchId = scope.BranchId,
                  WarehouseId = effectiveWarehouse, ProductId = filterProduct },
            cancellationToken: ct));

        // Only an explicit true keeps zero-balance lots; null and false both drop them. A lot
        // whose movements sum to a negative number stays visible, because the filter tests for
        // non-zero rather than positive.
        List<LotBalanceRow> visible = includeEmpty == true
            ? rows.ToList()
            : rows.Where(r => r.Quantity != 0).ToList();

        // Kapsama dışı: snapshot fazlası = snapshot − lotlu hareketler. Mutlak fark alınmaz;
        // sıfır olmayan her fark (negatif dahil) listelenir.
        IReadOnlyList<UnassignedRow> unassigned = await conn.QueryListSafeAsync<UnassignedRow>(new CommandDefinition(
            """
            SELECT s.product_id AS "ProductId", s.variant_id AS "VariantId",
                   s.quantity - COALESCE((SELECT SUM(m.quantity) FROM stock_movements m
                                           WHERE m.tenant_id=s.tenant_id AND m.branch_id=s.branch_id
                                             AND m.warehouse_id=s.warehouse_id AND m.product_id=s.product_id
                                             AND m.variant_id=s.variant_id AND m.lot_no IS NOT NULL), 0)
                       AS "UnassignedQuantity"
              FROM stock_snapshots s
             WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId AND s.warehouse_id=@WarehouseId
               AND (@ProductId IS NULL OR s.product_id=@ProductId)
            """,
            new { TenantId = scope.TenantId, BranchId = scope.BranchId,
                  WarehouseId = effectiveWarehouse, ProductId = filterProduct },
            cancellationToken: ct));

        // Unassigned is filtered over the list already loaded by the second query. Example: a
        // snapshot of 10000 with lotted movements summing to 7000 gives 3000 unassigned. With
        // 12000 lotted it gives -2000, which is still returned.
        return Results.Ok(new
        {
            WarehouseId = effectiveWarehouse,
            Lots = visible,
            Unassigned = unassigned.Where(u => u.UnassignedQuantity != 0)
        });
    }

    /// <summary>SKT ufku (varsayılan 30 gün): son kullanma tarihi ufku içindeki, bakiyesi > 0
    /// lotlar — en yakın tarih başta. Tarihi geçmiş lotlar da listelenir.</summary>
    private static async Task<IResult> ExpiringAsync(
        [FromQuery] int? days, [FromQuery] string? warehouseId,
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        // The horizon defaults to 30 days and is clamped into 0..3650. So days=5000 becomes 3650,
        // and days=-3 becomes 0, which means only lots expiring today or earlier are returned.
        int horizon = Math.Clamp(days ?? 30, 0, 3650);
        // The limit is built from the UTC calendar date, not local time. It is formatted with the
        // invariant culture so the text is always yyyy-MM-dd before the dialect converts it to a
        // date.
        string limit = clock.GetUtcNow().UtcDateTime.Date.AddDays(horizon)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string effectiveWarehouse = Normalize(warehouseId) ?? scope.WarehouseId;
        // The conversion is dialect-specific SQL wrapped around the parameter name and spliced
        // into the query text. The limit itself still travels as the @LimitDate parameter, not as
        // literal text.
        string dateCast = dialect.DateFromText("@LimitDate");

        using IDbConnection conn = factory.Create();
        conn.Open();

        // Only an upper bound is applied to expiry_date, so already expired lots come back
        // alongside those about to expire, and lots with no expiry date are excluded. Balances are
        // summed live exactly as in ListAsync.
        IReadOnlyList<LotBalanceRow> rows = await conn.QueryListSafeAsync<LotBalanceRow>(new CommandDefinition(
            $"""
            SELECT l.id AS "Id", l.lot_no AS "LotNo", l.serial_no AS "SerialNo",
                   CAST(l.expiry_date AS TEXT) AS "ExpiryDate",
                   l.product_id AS "ProductId", l.variant_id AS "VariantId",
                   p.name AS "ProductName", p.unit AS "Unit", l.unit_cost AS "UnitCost",
                   CAST(l.received_at AS TEXT) AS "ReceivedAt",
                   COALESCE((SELECT SUM(m.quantity) FROM stock_movements m
                              WHERE m.tenant_id=l.tenant_id AND m.branch_id=l.branch_id
                                AND m.warehouse_id=l.warehouse_id AND m.product_id=l.product_id
                                AND m.variant_id=l.variant_id AND m.lot_no=l.lot_no), 0) AS "Quantity"
              FROM stock_lots l
              JOIN products p ON p.id=l.product_id AND p.tenant_id=l.tenant_id
             WHERE l.tenant_id=@TenantId AND l.branch_id=@BranchId AND l.warehouse_id=@WarehouseId
               AND l.expiry_date IS NOT NULL
               AND l.expiry_date <= {dateCast}
             ORDER BY l.expiry_date
            """,
            new { TenantId = scope.TenantId, BranchId = scope.BranchId,
                  WarehouseId = effectiveWarehouse, LimitDate = limit },
            cancellationToken: ct));

        // Yalnız bakiyesi kalan lotlar raporlanır (vadesi geçenler dahil).
        IEnumerable<LotBalanceRow> visible = rows
            .Where(r => r.Quantity > 0);
        // Days echoes the clamped horizon rather than the raw query value, so a client asking for
        // 5000 sees 3650. Lots whose balance is zero or negative were dropped just above.
        return Results.Ok(new { Days = horizon, Lots = visible });
    }

    /// <summary>Lot izleme: bir lotun tüm hareketleri (giriş + çıkış), zaman sırasıyla.
    /// Tenant kapsamındaki tüm depolar.</summary>
    private static async Task<IResult> TraceAsync(
        [FromQuery] string lotNo,
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // Validation runs before the scope is built and before any database access. A missing or
        // whitespace-only lot number returns 400 INVALID_LOT_NO.
        string? normalized = Normalize(lotNo);
        if (normalized is null) { return Invalid("Lot numarası zorunludur.", "INVALID_LOT_NO"); }
        AuthenticatedScope scope = AuthenticatedScope.From(user);

        using IDbConnection conn = factory.Create();
        conn.Open();

        // The lot is matched only by tenant and lot number, so movements from every branch,
        // warehouse, product and variant sharing that lot number are returned together. Ordering
        // by occurred_at and then id keeps movements written at the same instant in a stable
        // order.
        IReadOnlyList<LotTraceRow> movements = await conn.QueryListSafeAsync<LotTraceRow>(new CommandDefinition(
            """
            SELECT m.id AS "MovementId", CAST(m.occurred_at AS TEXT) AS "OccurredAt",
                   m.movement_type AS "MovementType", m.quantity AS "Quantity", m.unit AS "Unit",
                   w.name AS "WarehouseName", p.name AS "ProductName",
                   m.document_id AS "DocumentId", m.document_type AS "DocumentType", m.note AS "Note"
              FROM stock_movements m
              JOIN products p ON p.id=m.product_id AND p.tenant_id=m.tenant_id
              JOIN warehouses w ON w.id=m.warehouse_id
             WHERE m.tenant_id=@TenantId AND m.lot_no=@LotNo
             ORDER BY m.occurred_at, m.id
            """,
            new { TenantId = scope.TenantId, LotNo = normalized },
            cancellationToken: ct));

        return Results.Ok(new { LotNo = normalized, Movements = movements });
    }

    // -- Yazma uçları --------------------------------------------------------------------

    /// <summary>Ürünün lot/SKT/seri takip bayraklarını ve varsayılan raf ömrünü günceller,
    /// değişikliği denetim kaydına yazar.</summary>
    private static async Task<IResult> SetProductSettingsAsync(
        string productId, [FromBody] LotProductSettingsRequest request,
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        // Only the id's shape is checked here. Whether the product exists in this tenant is
        // decided by the UPDATE's affected row count.
        if (!IsPersistedId(productId)) { return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID"); }
        // Accepts 0 through 36500 inclusive; for example 36501 or -1 returns 400
        // INVALID_SHELF_LIFE.
        if (request.DefaultShelfLifeDays is < 0 or > 36500) // 100 yıl üst sınırı
        {
            return Invalid("Raf ömrü gün sayısı geçersiz.", "INVALID_SHELF_LIFE");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        DateTimeOffset now = clock.GetUtcNow();

        using IDbConnection conn = factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        try
        {
            // Flags left out of the request are stored as 0, since only an explicit true maps to
            // 1. So a request that sends only TrackLot turns expiry and serial tracking off.
            // row_version is bumped on every successful update.
            int changed = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE products
                   SET track_lot=@TrackLot, track_expiry=@TrackExpiry, track_serial=@TrackSerial,
                       default_shelf_life_days=@ShelfLife, updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new
                {
                    TrackLot = request.TrackLot == true ? 1 : 0,
                    TrackExpiry = request.TrackExpiry == true ? 1 : 0,
                    TrackSerial = request.TrackSerial == true ? 1 : 0,
                    ShelfLife = request.DefaultShelfLifeDays,
                    Now = now,
                    Id = productId,
                    TenantId = scope.TenantId
                },
                tx, cancellationToken: ct));
            // Zero affected rows covers a missing id, a product in another tenant and a
            // soft-deleted product alike. Each case rolls back and returns 404.
            if (changed == 0)
            {
                tx.Rollback();
                return Results.NotFound(new { Error = "Ürün bulunamadı.", Code = "PRODUCT_NOT_FOUND" });
            }

            // The audit row records the request's flags as sent, nulls included, rather than the
            // 0/1 values written, and no old value is captured. It runs in the same transaction,
            // so a failed audit insert undoes the settings change through the catch.
            await WriteAuditAsync(conn, tx, dialect, scope, "LOT_SETTINGS_CHANGED", productId,
                oldValue: null, newValue: new
                {
                    request.TrackLot,
                    request.TrackExpiry,
                    request.TrackSerial,
                    request.DefaultShelfLifeDays
                }, now, ct);
            tx.Commit();
            return Results.Ok(new { Ok = true });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Lot girişi: aynı (lot, ürün, depo, varyant) için lot kaydı yoksa oluşturulur (SKT,
    /// seri, tedarikçi, maliyet ilk girişte yazılır); mevcutsa yalnız hareket eklenir.
    /// Hareket, lot kaydı, denetim ve outbox aynı transaction'da yazılır.</summary>
    private static async Task<IResult> ReceiveAsync(
        ReceiveLotRequest request,
        ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // The Idempotency-Key header doubles as the id of the movement row written below, so it
        // must pass Ulid.IsValid. A missing header yields an empty string and fails here.
        string movementId = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(movementId))
        {
            return Invalid("Geçerli bir Idempotency-Key başlığı zorunludur.", "INVALID_IDEMPOTENCY_KEY");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        string warehouseId = Normalize(request.WarehouseId) ?? scope.WarehouseId;
        string? productId = Normalize(request.ProductId);
        // A missing variant is kept as an empty string rather than NULL. Every lookup compares
        // variant_id with =, and in SQL a NULL never matches that comparison.
        string variantId = Normalize(request.VariantId) ?? string.Empty;
        string? lotNo = Normalize(request.LotNo);
        string? serialNo = Normalize(request.SerialNo);
        string? expiry = Normalize(request.ExpiryDate);
        string? supplierId = Normalize(request.SupplierId);
        string? note = Normalize(request.Note);

        if (!IsPersistedId(productId)) { return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID"); }
        if (!IsPersistedId(warehouseId)) { return Invalid("Depo geçersiz.", "INVALID_WAREHOUSE_ID"); }
        // After trimming, a lot number longer than 64 characters is rejected with the same code as
        // a missing one.
        if (lotNo is null || lotNo.Length > 64)
        {
            return Invalid("Lot numarası zorunludur.", "INVALID_LOT_NO");
        }
        // Quantity must lie in 1..MaxQuantityScaled; zero, negatives and anything above the cap
        // all return INVALID_QUANTITY.
        if (request.Quantity is <= 0 or > MaxQuantityScaled)
        {
            return Invalid("Giriş miktarı pozitif olmalıdır.", "INVALID_QUANTITY");
        }
        // Expiry must match yyyy-MM-dd exactly and be a real calendar date, so a thirteenth month
        // or a single-digit day is refused. An absent expiry passes here and is checked against
        // the product's flags later.
        if (expiry is not null && !DateOnly.TryParseExact(expiry, "yyyy-MM-dd", out _))
        {
            return Invalid("SKT biçimi YYYY-AA-GG olmalıdır.", "INVALID_EXPIRY_DATE");
        }

        DateTimeOffset now = clock.GetUtcNow();

        using IDbConnection conn = factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Aynı Idempotency-Key ile yazılmış hareket varsa istek tekrarıdır.
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(1) FROM stock_movements WHERE id=@Id",
                new { Id = movementId }, tx, cancellationToken: ct)) > 0)
            {
                // The replay check runs inside the serializable transaction before any other
                // database validation. A repeated key therefore returns Ok with Replayed true
                // without comparing the new body to the stored movement. The commit here only ends
                // a transaction that has done nothing but read.
                tx.Commit();
                return Results.Ok(new { Ok = true, Replayed = true });
            }

            // Tracking flags are read through dialect.BoolAsInt so that either dialect yields
            // integers for the long properties of LotProductRow. The lookup is limited to the
            // caller's tenant and excludes soft-deleted products.
            LotProductRow? product = await conn.QuerySingleOrDefaultAsync<LotProductRow>(
                new CommandDefinition(
                    $"""
                    SELECT name AS "Name", unit AS "Unit", purchase_price AS "PurchasePrice",
                           {dialect.BoolAsInt("track_lot")} AS "TrackLot",
                           {dialect.BoolAsInt("track_expiry")} AS "TrackExpiry",
                           {dialect.BoolAsInt("track_serial")} AS "TrackSerial"
                      FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                    """,
                    new { Id = productId, TenantId = scope.TenantId },
                    transaction: tx, cancellationToken: ct));
            if (product is null)
            {
                return Rollback(tx, Results.NotFound(new
                    { Error = "Ürün bulunamadı.", Code = "PRODUCT_NOT_FOUND" }));
            }
            // The checks run in the order lot tracking, expiry, serial. A product with lot
            // tracking off is refused even if the request carries every field. Each refusal goes
            // through Rollback before returning.
            if (product.TrackLot != 1)
            {
                return Rollback(tx, Invalid(
                    "Bu ürün lot takipli değil. Önce ürünün lot takibini açın.", "LOT_NOT_TRACKED"));
            }
            if (product.TrackExpiry == 1 && expiry is null)
            {
                return Rollback(tx, Invalid(
                    "Bu ürün SKT takipli — son kullanma tarihi zorunludur.", "EXPIRY_REQUIRED"));
            }
            if (product.TrackSerial == 1 && serialNo is null)
            {
                return Rollback(tx, Invalid(
                    "Bu ürün seri takipli — seri numarası zorunludur.", "SERIAL_REQUIRED"));
            }

            // Unlike the product, the warehouse must also belong to the caller's branch and be
            // active and not deleted; otherwise the request gets 404 WAREHOUSE_NOT_FOUND.
            long warehouseExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(1) FROM warehouses
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND is_active=1
                """,
                new { Id = warehouseId, TenantId = scope.TenantId, BranchId = scope.BranchId },
                transaction: tx, cancellationToken: ct));
            if (warehouseExists == 0)
            {
                return Rollback(tx, Results.NotFound(new
                    { Error = "Depo bulunamadı.", Code = "WAREHOUSE_NOT_FOUND" }));
            }

            // A lot row is keyed by tenant, branch, warehouse, product, variant and lot number. So
            // the same lot number received into another warehouse, or for another variant, gets a
            // row of its own.
            string? existingLot = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT id FROM stock_lots
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId
                   AND product_id=@ProductId AND variant_id=@VariantId AND lot_no=@LotNo
                """,
                new
                {
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId,
                    WarehouseId = warehouseId,
                    ProductId = productId,
                    VariantId = variantId,
                    LotNo = lotNo
                },
                transaction: tx, cancellationToken: ct));

            // When the lot already exists, its stored serial, expiry, supplier and cost stay as
            // first written. This request's values then reach only the movement, the audit row and
            // the outbox payload.
            string lotId = existingLot ?? Ulid.NewUlid(now);
            if (existingLot is null)
            {
                // A missing expiry writes a literal NULL instead of running the dialect's date
                // conversion on a null parameter. The unit cost is the product's purchase price at
                // this moment, not a value taken from the request.
                await conn.ExecuteAsync(new CommandDefinition(
                    $"""
                    INSERT INTO stock_lots
                     (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, lot_no, serial_no,
                      expiry_date, supplier_id, unit_cost, received_at, note, created_at, updated_at, row_version)
                    VALUES
                     (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @LotNo, @SerialNo,
                      {(expiry is null ? "NULL" : dialect.DateFromText("@ExpiryDate"))}, @SupplierId, @UnitCost,
                      @Now, @Note, @Now, @Now, 1)
                    """,
                    new
                    {
                        Id = lotId,
                        TenantId = scope.TenantId,
                        BranchId = scope.BranchId,
                        WarehouseId = warehouseId,
                        ProductId = productId,
                        VariantId = variantId,
                        LotNo = lotNo,
                        SerialNo = serialNo,
                        ExpiryDate = expiry,
                        SupplierId = supplierId,
                        UnitCost = product.PurchasePrice,
                        Note = note,
                        Now = now
                    },
                    transaction: tx, cancellationToken: ct));
            }

            // Hareket + snapshot + hareket olayı tek Serializable transaction'da.
            await AppendLotMovementAsync(conn, tx, dialect, scope, now, ct,
                warehouseId, productId, variantId, lotNo, product.Unit, product.PurchasePrice,
                request.Quantity, "PURCHASE", movementId, note ?? $"Lot girişi {lotNo}",
                product.Name, supplierId);

            // The audit row is keyed by the movement id, which ties it to the movement row and to
            // the client's Idempotency-Key.
            await WriteAuditAsync(conn, tx, dialect, scope, "LOT_RECEIVED", movementId,
                oldValue: null, newValue: new
                {
                    ProductId = productId, WarehouseId = warehouseId, LotNo = lotNo, ExpiryDate = expiry,
                    request.Quantity
                }, now, ct);

            // Lot meta verisi (SKT, seri, tedarikçi, maliyet) ayrı bir StockLotReceived olayıyla yayılır.
            await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
                    Ulid.Derive("StockLotReceived", movementId),
                    scope.TenantId, scope.BranchId, scope.TerminalId,
                    "StockLot", lotId,
                    "StockLotReceived", 1, null,
                    OutboxWriter.Serialize(new
                    {
                        LotId = lotId, ProductId = productId, VariantId = variantId,
                        LotNo = lotNo, SerialNo = serialNo, ExpiryDate = expiry, SupplierId = supplierId,
                        WarehouseId = warehouseId, UnitCost = product.PurchasePrice,
                        Quantity = request.Quantity, Unit = product.Unit,
                        MovementId = movementId, UserId = scope.UserId, OccurredAt = now
                    }),
                    now, null, null,
                    true), ct);

            // Commit makes the lot row, movement, snapshot change, movement event, audit row and
            // StockLotReceived outbox entry visible together. Any exception before this point
            // lands in the catch, which rolls back and rethrows. The outbox entry's id is derived
            // from the movement id rather than generated fresh.
            tx.Commit();
            // The response echoes the normalized lot number and the requested quantity, not the
            // lot's new balance.
            return Results.Ok(new { Ok = true, LotNo = lotNo, request.Quantity });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Lotlu çıkış = ZAYİ (WASTE/LOSS) veya SAYIM düzeltmesi (MANUAL).
    /// Lottan fazla çıkış ENGELLENİR: istenen miktar lotun net bakiyesini aşamaz —
    /// "Bu lotta yeterli bakiye yok".</summary>
    private static async Task<IResult> ConsumeAsync(
        ConsumeLotRequest request,
        ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Same rule as in ReceiveAsync: the key becomes the movement row's id and must pass
        // Ulid.IsValid.
        string movementId = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(movementId))
        {
            return Invalid("Geçerli bir Idempotency-Key başlığı zorunludur.", "INVALID_IDEMPOTENCY_KEY");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        string warehouseId = Normalize(request.WarehouseId) ?? scope.WarehouseId;
        string? productId = Normalize(request.ProductId);
        string variantId = Normalize(request.VariantId) ?? string.Empty;
        string? lotNo = Normalize(request.LotNo);
        // The movement type is upper-cased before the ordinal set check, so "waste" is accepted.
        // An absent or blank value defaults to MANUAL.
        string movementType = Normalize(request.MovementType)?.ToUpperInvariant() ?? "MANUAL";
        string? note = Normalize(request.Note);

        if (!IsPersistedId(productId)) { return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID"); }
        if (lotNo is null)
        {
            return Invalid("Lot numarası zorunludur.", "INVALID_LOT_NO");
        }
        if (request.Quantity is <= 0 or > MaxQuantityScaled)
        {
            return Invalid("Çıkış miktarı pozitif olmalıdır.", "INVALID_QUANTITY");
        }
        if (!ConsumeMovementTypes.Contains(movementType))
        {
            return Invalid("Hareket türü WASTE, LOSS veya MANUAL olmalıdır.", "INVALID_MOVEMENT_TYPE");
        }
        // Only WASTE and LOSS carry a reason code. For MANUAL any ReasonCode in the request is
        // dropped, and the database check below is skipped whenever no code results.
        string? reasonCode = movementType is "WASTE" or "LOSS"
            ? StockWasteReasons.Normalize(request.ReasonCode) : null;

        DateTimeOffset now = clock.GetUtcNow();

        using IDbConnection conn = factory.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Aynı Idempotency-Key ile yazılmış hareket varsa istek tekrarıdır.
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(1) FROM stock_movements WHERE id=@Id",
                    new { Id = movementId }, tx, cancellationToken: ct)) > 0)
            {
                tx.Commit();
                return Results.Ok(new { Ok = true, Replayed = true });
            }

            // The reason check comes after the replay check. A repeated request therefore returns
            // Replayed even if its reason has since been deactivated.
            if (reasonCode is not null
                    && !await StockWasteReasons.IsActiveAsync(conn, tx, scope.TenantId, reasonCode, ct))
            {
                return Rollback(tx, Invalid(
                    "Zayi nedeni geçersiz ya da pasif.", "WASTE_REASON_INVALID"));
            }

            // The product row supplies the name, unit and purchase price recorded on the movement.
            // A missing or soft-deleted product returns 404.
            LotProductRow? product = await conn.QuerySingleOrDefaultAsync<LotProductRow>(
                new CommandDefinition(
                    $"""
                    SELECT name AS "Name", unit AS "Unit", purchase_price AS "PurchasePrice",
                           {dialect.BoolAsInt("track_lot")} AS "TrackLot",
                           {dialect.BoolAsInt("track_expiry")} AS "TrackExpiry",
                           {dialect.BoolAsInt("track_serial")} AS "TrackSerial"
                      FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                    """,
                    new { Id = productId, TenantId = scope.TenantId },
                    transaction: tx, cancellationToken: ct));
            if (product is null)
            {
                return Rollback(tx, Results.NotFound(new
                    { Error = "Ürün bulunamadı.", Code = "PRODUCT_NOT_FOUND" }));
            }

            // Lottan fazla çıkışı reddet: lottaki tüm hareketlerin net toplamı istenen miktardan
            // küçükse "lotta yeterli bakiye yok".
            long lotBalance = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    """
                    SELECT SUM(quantity) FROM stock_movements
                     WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId
                       AND product_id=@ProductId AND variant_id=@VariantId AND lot_no=@LotNo
                    """,
                    new
                    {
                        TenantId = scope.TenantId,
                        BranchId = scope.BranchId,
                        WarehouseId = warehouseId,
                        ProductId = productId,
                        VariantId = variantId,
                        LotNo = lotNo
                    },
                    transaction: tx, cancellationToken: ct)) ?? 0;
            // The balance is the net sum of every movement for this exact lot key, read in the
            // same serializable transaction as the insert that follows; SUM over no rows gives
            // null, which becomes 0. Example: with a balance of 5000, a request for 3000 passes
            // and leaves 2000, while a request for 6000 returns 409 INSUFFICIENT_LOT_STOCK. A
            // request equal to the balance is allowed and brings the lot to zero.
            if (lotBalance < request.Quantity)
            {
                return Rollback(tx, Conflict(
                    "Bu lotta yeterli bakiye yok.", "INSUFFICIENT_LOT_STOCK"));
            }

            // Hareket + snapshot + hareket olayı tek Serializable transaction'da.
            await AppendLotMovementAsync(conn, tx, dialect, scope, now, ct,
                warehouseId, productId, variantId, lotNo, product.Unit, product.PurchasePrice,
                -request.Quantity, movementType, movementId,
                note ?? $"Lot çıkışı {lotNo}", product.Name, supplierId: null, reasonCode: reasonCode);

            // Consumption writes no lot row and no outbox envelope of its own. Besides this audit
            // row, its only emitted record is the movement event from AppendLotMovementAsync.
            await WriteAuditAsync(conn, tx, dialect, scope, "LOT_CONSUMED", movementId,
                oldValue: null, newValue: new
                {
                    ProductId = productId, WarehouseId = warehouseId, LotNo = lotNo,
                    request.Quantity, MovementType = movementType, ReasonCode = reasonCode
                }, now, ct);

            tx.Commit();
            // LotQuantity is the balance read earlier minus the request, for example 5000 − 3000 =
            // 2000, rather than a fresh read of the table.
            return Results.Ok(new { Ok = true, LotNo = lotNo,
                LotQuantity = lotBalance - request.Quantity });
        }
        catch { tx.Rollback(); throw; }
    }

    // -- Ortak davranışlar ----------------------------------------------------------------

    // Lotlu stok hareketini yazar: hareket satırı, hareket olayı ve snapshot güncellemesi
    // çağıranın transaction'ında. Belge türü 'LOT', belge id'si NULL.
    private static async Task AppendLotMovementAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct,
        string warehouseId, string productId, string variantId, string lotNo, string unit,
        long unitCost, long quantity, string movementType, string movementId, string note,
        string productName, string? supplierId, string? reasonCode = null)
    {
        // Cost is always non-negative, even though a consume passes a negative quantity; the sign
        // lives only on quantity. The quantity is multiplied before dividing by 1000, so -2000
        // with a unit cost of 450 gives 2000 × 450 / 1000 = 900.
        long totalCost = (long)((decimal)unitCost * Math.Abs(quantity) / 1000m);

        // The row's id is the client's Idempotency-Key, which is what the replay checks in both
        // handlers look up. quantity carries the sign: positive for receipts and negative for
        // consumption.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO stock_movements
             (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, lot_no, movement_type,
              quantity, unit, unit_cost, total_cost, document_type, user_id, terminal_id, note, reason_code,
              occurred_at, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @LotNo, @MovementType,
              @Quantity, @Unit, @UnitCost, @TotalCost, 'LOT', @UserId, @TerminalId, @Note, @ReasonCode,
              @Now, @Now)
            """,
            new
            {
                Id = movementId,
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                WarehouseId = warehouseId,
                ProductId = productId,
                VariantId = variantId,
                LotNo = lotNo,
                MovementType = movementType,
                Quantity = quantity,
                Unit = unit,
                UnitCost = unitCost,
                TotalCost = totalCost,
                UserId = scope.UserId,
                TerminalId = scope.TerminalId,
                Note = note,
                ReasonCode = reasonCode,
                Now = now
            },
            transaction: tx, cancellationToken: ct));

        // The event carries the same signed quantity and computed cost as the row, with "LOT" as
        // document type and the lot number. A supplier id is passed only on receipts.
        await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId,
            scope.TerminalId, new StockMovementEvents.Movement(movementId, warehouseId,
                productId, variantId, productName, movementType, quantity, unit, unitCost,
                totalCost, null, "LOT", lotNo,
                null, null, null, null, supplierId,
                reasonCode, note,
                scope.UserId), now, ct, false);

        // The snapshot moves by the signed delta through the dialect's upsert SQL, so a receive of
        // 3000 raises it by 3000 and a consume of 3000 lowers it by 3000. Because this runs in the
        // caller's transaction, a rollback undoes the movement, the event and the snapshot change
        // together. ListAsync's unassigned figure compares this snapshot against lotted movements.
        await conn.ExecuteAsync(new CommandDefinition(
            dialect.UpsertStockSnapshot,
            new
            {
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                WarehouseId = warehouseId,
                ProductId = productId,
                VariantId = variantId,
                Delta = quantity,
                MovementId = movementId,
                Now = now
            },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Serializes old and new values to JSON text with System.Text.Json; a null value stays SQL
    /// NULL instead of the text "null". On Postgres the text is cast to jsonb in the SQL, while
    /// other dialects store it as passed. entity_type is always 'stock_lot', even when the entity
    /// id is a product or movement id, and every call gets a fresh Ulid as its row id.
    /// </summary>
    private static Task WriteAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string action, string? entityId,
        object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        string? oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        string? newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        string oldCast = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        string newCast = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";

        return conn.ExecuteAsync(new CommandDefinition($"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'stock_lot', @EntityId,
              {oldCast}, {newCast}, @Now)
            """, new
        {
            Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
            Action = action, EntityId = entityId, OldValue = oldJson, NewValue = newJson, Now = now
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Trims the input and maps null, empty and whitespace-only input to null. Callers can then use
    /// ?? for defaults and null checks for required fields. Any other value keeps its internal
    /// spaces and its case.
    /// </summary>
    private static string? Normalize(string? value)
    {
        string? trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Checks shape only: exactly 26 characters, each an ASCII letter or digit. It does not look
    /// the id up, and null fails the pattern.
    /// </summary>
    private static bool IsPersistedId(string? value)
        => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);
    /// <summary>
    /// The comparison is ordinal and case-sensitive, which is why ConsumeAsync upper-cases the type
    /// before the lookup.
    /// </summary>
    private static readonly HashSet<string> ConsumeMovementTypes = new(new[] { "WASTE", "LOSS", "MANUAL" },
        StringComparer.Ordinal);

    /// <summary>
    /// Validation failures return 400 with a message and a machine-readable code. Conflict below
    /// returns 409 with the same shape.
    /// </summary>
    private static IResult Invalid(string message, string code)
        => Results.BadRequest(new { Error = message, Code = code });

    private static IResult Conflict(string message, string code)
        => Results.Conflict(new { Error = message, Code = code });

    /// <summary>
    /// Rolls the transaction back and then hands back the given result. It is used for refusals
    /// found after the transaction began; exceptions are handled separately by each handler's
    /// catch.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    // Dapper satırları: sütunlar SQL takma adlarından.
    private sealed class LotBalanceRow
    {
        public string Id { get; set; } = string.Empty;
        public string LotNo { get; set; } = string.Empty;
        public string? SerialNo { get; set; }
        /// <summary>
        /// ExpiryDate and ReceivedAt are strings because the queries CAST them to TEXT, so their
        /// format is whatever the database produces for that cast.
        /// </summary>
        public string? ExpiryDate { get; set; }
        public string ProductId { get; set; } = string.Empty;
        public string VariantId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? Unit { get; set; }
        public long UnitCost { get; set; }
        public string? ReceivedAt { get; set; }
        /// <summary>
        /// Quantity holds the live net movement sum, which can be negative in ListAsync when
        /// includeEmpty is not set.
        /// </summary>
        public long Quantity { get; set; }
    }

    /// <summary>
    /// There is one row per snapshot. UnassignedQuantity is the snapshot amount minus lotted
    /// movements and may be negative.
    /// </summary>
    private sealed class UnassignedRow
    {
        public string ProductId { get; set; } = string.Empty;
        public string VariantId { get; set; } = string.Empty;
        public long UnassignedQuantity { get; set; }
    }

    private sealed class LotTraceRow
    {
        public string MovementId { get; set; } = string.Empty;
        public string? OccurredAt { get; set; }
        public string MovementType { get; set; } = string.Empty;
        public long Quantity { get; set; }
        public string? Unit { get; set; }
        public string? WarehouseName { get; set; }
        public string? ProductName { get; set; }
        /// <summary>
        /// Movements written by this class carry document type LOT and no document id. Other
        /// movements sharing the lot number may carry both.
        /// </summary>
        public string? DocumentId { get; set; }
        public string? DocumentType { get; set; }
        public string? Note { get; set; }
    }

    private sealed class LotProductRow
    {
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        /// <summary>
        /// The purchase price becomes the movement's unit cost and, on a lot's first receipt, the
        /// lot row's unit_cost.
        /// </summary>
        public long PurchasePrice { get; set; }
        /// <summary>
        /// These flags are long and compared with 1, matching the integers produced by
        /// dialect.BoolAsInt in the product queries.
        /// </summary>
        public long TrackLot { get; set; }
        public long TrackExpiry { get; set; }
        public long TrackSerial { get; set; }
    }
}
