/*
 * Serves the purchase-order HTTP API: list, fetch, reorder suggestions, create, send, receive and
 * cancel, all scoped to the caller's tenant and branch. Each write route opens a connection and a
 * transaction, then hands the connection and transaction to a core method or to inline logic. That
 * code returns a failure, which is rolled back, or writes rows, an audit entry and an outbox event
 * before the commit. Goods receipt is the only step that touches stock: it writes PURCHASE
 * movements, upserts snapshots and advances the order's receipt round. Every state change bumps
 * row_version, and the outbox event carries that bumped version.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>Satınalma siparişi uçları.</summary>
/// <remarks>
/// <para>
/// Yaşam döngüsü DRAFT → SENT → (PARTIALLY_RECEIVED →) RECEIVED | CANCELLED'dır. Mal kabulde satır
/// miktarı verilmezse kalan miktarın tamamı kabul edilir.
/// </para>
/// <para>
/// Teslimat <c>stock_movements</c>'e PURCHASE hareketi + <c>stock_snapshots</c> upsert'i çalıştırır; hareketin
/// <c>source_event_id</c>'si <c>"{orderId}:{lineId}:RECV:{round}"</c> biçimindedir. Hareketler ve sipariş
/// başlık+satırları (+ kabul edilen hareket id'leri) outbox'a EMIT edilir.
/// </para>
/// </remarks>
public static class PurchaseOrderEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Label passed to InventoryCoreHttp.CheckVersion when a caller's expected row version is
    /// compared with the stored one.
    /// </summary>
    private const string OrderLabel = "Sipariş";
    /// <summary>
    /// Caps lines per order. The same value of 500 also caps the note length and the list page
    /// size.
    /// </summary>
    private const int MaxLines = 500;
    /// <summary>
    /// Upper bound for one line's ordered quantity. Quantities are whole numbers in the range 1 to
    /// this value.
    /// </summary>
    private const long MaxQuantityScaled = 100_000_000_000_000L;

    /// <summary>Siparişi taslak olarak açar. Aynı tenant için daha önce kullanılmış
    /// <c>Idempotency-Key</c> mevcut siparişi döndürür.</summary>
    internal static async Task<InventoryCoreResult<PurchaseOrderCreated>> CreateOrderCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string orderId, string idempotencyKey,
        CreatePurchaseOrderRequest request, DateTimeOffset now, CancellationToken ct)
    {
        // A blank or missing warehouse id falls back to the warehouse carried in the authenticated
        // scope.
        var warehouseId = Normalize(request.WarehouseId) ?? scope.WarehouseId;
        var supplierCariId = Normalize(request.SupplierCariId);
        var expectedAt = Normalize(request.ExpectedAt);
        var note = Normalize(request.Note);
        // A null line list becomes empty, so it is rejected below as ORDER_EMPTY rather than
        // throwing.
        var lines = request.Lines ?? [];
        if (!IsPersistedId(warehouseId))
            return InventoryCoreFailure.Invalid("Depo geçersiz.", "INVALID_WAREHOUSE_ID");
        if (supplierCariId is not null && !IsPersistedId(supplierCariId))
            return InventoryCoreFailure.Invalid("Tedarikçi kimliği geçersiz.", "INVALID_SUPPLIER_ID");
        if (lines.Count == 0)
            return InventoryCoreFailure.Invalid("Sipariş en az bir satır içermelidir.", "ORDER_EMPTY");
        if (lines.Count > MaxLines)
            return InventoryCoreFailure.Invalid($"Bir siparişte en fazla {MaxLines} satır olabilir.",
                "TOO_MANY_LINES");
        if (expectedAt is not null && !DateOnly.TryParseExact(expectedAt, "yyyy-MM-dd", out _))
            return InventoryCoreFailure.Invalid("Beklenen tarih biçimi YYYY-AA-GG olmalıdır.", "INVALID_EXPECTED_AT");
        // The note limit reuses MaxLines, so a note of 501 trimmed characters is rejected and 500
        // is accepted.
        if (note?.Length > MaxLines)
            return InventoryCoreFailure.Invalid("Not 500 karakteri geçemez.", "INVALID_NOTE");
        // All lines are shape-checked before any database read. A single bad line rejects the
        // whole request with nothing written.
        foreach (var line in lines)
        {
            if (!IsPersistedId(Normalize(line.ProductId)))
                return InventoryCoreFailure.Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
            if (line.Quantity <= 0 || line.Quantity > MaxQuantityScaled)
                return InventoryCoreFailure.Invalid("Sipariş miktarı pozitif olmalıdır.", "INVALID_QUANTITY");
            // A null unit cost passes here and is later filled from the product's purchase price.
            // Zero is allowed.
            if (line.UnitCost is < 0)
                return InventoryCoreFailure.Invalid("Birim maliyet negatif olamaz.", "INVALID_UNIT_COST");
        }

        // Matches on either the idempotency key or the freshly minted order id within the tenant.
        // If several rows match, the oldest by created_at then id wins.
        var existing = await conn.QuerySingleOrDefaultAsync<ExistingOrderRow>(new(
            """
            SELECT id AS "Id", document_no AS "DocumentNo", status AS "Status", row_version AS "RowVersion"
              FROM purchase_orders
             WHERE tenant_id=@TenantId AND (idempotency_key=@Key OR id=@Id)
             ORDER BY created_at, id LIMIT 1
            """, new { TenantId = scope.TenantId, Key = idempotencyKey, Id = orderId },
            tx, cancellationToken: ct));
        // A replayed key returns the stored order with Duplicate set and its current status and
        // version. Nothing is written and the request lines are not compared.
        if (existing is not null)
            return InventoryCoreResult<PurchaseOrderCreated>.Ok(new PurchaseOrderCreated(
                existing.Id, existing.DocumentNo, existing.Status, true, existing.RowVersion));

        // The warehouse must belong to the caller's branch as well as tenant, be active, not
        // deleted and not of type VIRTUAL.
        var warehouseExists = await conn.ExecuteScalarAsync<long>(new(
            """
            SELECT COUNT(1) FROM warehouses
             WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
               AND is_active=1 AND warehouse_type<>'VIRTUAL' AND deleted_at IS NULL
            """, new { Id = warehouseId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (warehouseExists == 0)
            return InventoryCoreFailure.NotFound("Depo bulunamadı.", "WAREHOUSE_NOT_FOUND");
        // The supplier is checked only against the tenant, not the branch.
        if (supplierCariId is not null
            && await conn.ExecuteScalarAsync<long>(new(
                "SELECT COUNT(1) FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = supplierCariId, scope.TenantId }, tx, cancellationToken: ct)) == 0)
            return InventoryCoreFailure.NotFound("Tedarikçi bulunamadı.", "SUPPLIER_NOT_FOUND");

        // Numbered before the insert so the header row carries it. See NextDocumentNoAsync for how
        // the number is derived.
        var documentNo = await NextDocumentNoAsync(conn, tx, scope, ct);
        // Status starts at DRAFT, receipt_round at 0 and row_version at 1. The
        // PurchaseOrderCreated result and event below depend on these starting values. expected_at
        // is either a literal NULL or the dialect's text-to-date conversion of the validated
        // string.
        await conn.ExecuteAsync(new(
            $"""
            INSERT INTO purchase_orders
             (id, tenant_id, branch_id, warehouse_id, supplier_cari_id, document_no, status,
              expected_at, note, created_by, receipt_round, idempotency_key, created_at, updated_at, row_version)
            VALUES
             (@Id, @TenantId, @BranchId, @WarehouseId, @SupplierCariId, @DocumentNo, 'DRAFT',
              {(expectedAt is null ? "NULL" : dialect.DateFromText("@ExpectedAt"))}, @Note, @UserId, 0,
              @Key, @Now, @Now, 1)
            """,
            new
            {
                Id = orderId, scope.TenantId, scope.BranchId, WarehouseId = warehouseId,
                SupplierCariId = supplierCariId, DocumentNo = documentNo, ExpectedAt = expectedAt,
                Note = note, scope.UserId, Key = idempotencyKey, Now = now
            }, tx, cancellationToken: ct));
        // Line numbers are 1-based and follow request order. Three request lines get 1, 2 and 3.
        var lineNo = 0;
        var eventLines = new List<object>(lines.Count);
        foreach (var line in lines)
        {
            lineNo++;
            var productId = Normalize(line.ProductId);
            // Products are resolved one at a time after the header insert. A missing product
            // returns a failure with rows already written, so the caller must roll back the
            // transaction, as CreateAsync does.
            var product = await conn.QuerySingleOrDefaultAsync<PurchaseProductRow>(new(
                """
                SELECT unit AS "Unit", purchase_price AS "PurchasePrice", vat_rate_bp AS "VatRateBp"
                  FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """, new { Id = productId, scope.TenantId }, tx, cancellationToken: ct));
            if (product is null)
                return InventoryCoreFailure.NotFound("Ürün bulunamadı.", "PRODUCT_NOT_FOUND");

            var lineId = Ulid.NewUlid(now);
            // A missing variant is stored as an empty string, the same value the reorder query
            // uses to match variant-less snapshots.
            var variantId = Normalize(line.VariantId) ?? string.Empty;
            // Unit and VAT rate always come from the product. Only the unit cost can be overridden
            // by the request.
            var unitCost = line.UnitCost ?? product.PurchasePrice;
            await conn.ExecuteAsync(new(
                """
                INSERT INTO purchase_order_lines
                 (id, order_id, line_no, product_id, variant_id, quantity, received_quantity,
                  unit, unit_cost, vat_rate_bp, created_at)
                VALUES
                 (@Id, @OrderId, @LineNo, @ProductId, @VariantId, @Quantity, 0,
                  @Unit, @UnitCost, @VatRateBp, @Now)
                """,
                new
                {
                    Id = lineId, OrderId = orderId, LineNo = lineNo, ProductId = productId,
                    VariantId = variantId, line.Quantity, Unit = product.Unit, UnitCost = unitCost,
                    VatRateBp = product.VatRateBp, Now = now
                }, tx, cancellationToken: ct));
            // Collected so the creation event lists each line with its generated id and resolved
            // cost.
            eventLines.Add(new
            {
                Id = lineId, ProductId = productId, VariantId = variantId, line.Quantity,
                UnitCost = unitCost, product.VatRateBp
            });
        }

        await WriteAuditAsync(conn, tx, dialect, scope, "PURCHASE_ORDER_CREATED", orderId, null,
            new { DocumentNo = documentNo, WarehouseId = warehouseId, SupplierCariId = supplierCariId, LineCount = lines.Count }, now, ct);
        // Emitted with version 1 to match the row_version just inserted, and written inside the
        // same transaction as the order rows.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId,
            scope.TerminalId, "PurchaseOrder", orderId, "PurchaseOrderCreated", 1L, new
            {
                Id = orderId, SupplierCariId = supplierCariId, WarehouseId = warehouseId,
                DocumentNo = documentNo, Status = "DRAFT", ExpectedAt = expectedAt, Note = note,
                Lines = eventLines, UserId = scope.UserId, CreatedAt = now
            }, now, ct);
        // Duplicate is false and the version is 1 because this is a fresh insert.
        return InventoryCoreResult<PurchaseOrderCreated>.Ok(new PurchaseOrderCreated(
            orderId, documentNo, "DRAFT", false, 1L));
    }

    /// <summary>Taslak siparişi gönderir. Durum geçişidir; stok etkisi
    /// yoktur.</summary>
    internal static async Task<InventoryCoreResult<PurchaseOrderTransition>> SendOrderCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string id, long? expectedVersion,
        DateTimeOffset now, CancellationToken ct)
    {
        if (!IsPersistedId(id))
            return InventoryCoreFailure.Invalid("Sipariş kimliği geçersiz.", "INVALID_ORDER_ID");
        // Loading is scoped by tenant and branch, so an order from another branch reports not
        // found.
        var order = await LoadOrderAsync(conn, tx, scope, id, ct);
        if (order is null)
            return OrderNotFound();
        // Send and cancel routes pass a null expected version. The outcome for null is decided
        // inside CheckVersion.
        var versionFailure = InventoryCoreHttp.CheckVersion(expectedVersion, order.RowVersion, OrderLabel);
        if (versionFailure is not null)
            return versionFailure;
        if (order.Status != "DRAFT")
            return InventoryCoreFailure.Conflict("Yalnızca taslak sipariş gönderilebilir (" + order.Status + ").",
                "ORDER_INVALID_STATUS");
        // The status='DRAFT' condition repeats the check above inside the UPDATE itself.
        await conn.ExecuteAsync(new(
            """
            UPDATE purchase_orders SET status='SENT', sent_at=@Now, updated_at=@Now, row_version=row_version+1
             WHERE id=@Id AND tenant_id=@TenantId AND status='DRAFT'
            """, new { Id = id, scope.TenantId, Now = now }, tx, cancellationToken: ct));
        await WriteAuditAsync(conn, tx, dialect, scope, "PURCHASE_ORDER_SENT", id,
            new { Status = "DRAFT" }, new { Status = "SENT" }, now, ct);
        // Carries the current receipt round and an empty movement list because sending changes no
        // stock.
        await EmitOrderEventAsync(conn, tx, dialect, scope, "PurchaseOrderSent", order, "SENT",
            order.ReceiptRound, await LoadLinesAsync(conn, tx, id, ct), [], now, ct);
        // Reports row_version + 1, matching the increment performed by the UPDATE.
        return InventoryCoreResult<PurchaseOrderTransition>.Ok(new PurchaseOrderTransition(
            id, "SENT", order.RowVersion + 1));
    }

    /// <summary>Tamamen teslim alınmamış ve iptal edilmemiş siparişi iptal eder; tamamen
    /// teslim alınmış sipariş düzeltme gerektirirse alış iadesiyle kapatılır.</summary>
    internal static async Task<InventoryCoreResult<PurchaseOrderTransition>> CancelOrderCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string id, string? reason,
        long? expectedVersion, DateTimeOffset now, CancellationToken ct)
    {
        if (!IsPersistedId(id))
            return InventoryCoreFailure.Invalid("Sipariş kimliği geçersiz.", "INVALID_ORDER_ID");
        var order = await LoadOrderAsync(conn, tx, scope, id, ct);
        if (order is null)
            return OrderNotFound();
        var versionFailure = InventoryCoreHttp.CheckVersion(expectedVersion, order.RowVersion, OrderLabel);
        if (versionFailure is not null)
            return versionFailure;
        // Any status other than RECEIVED or CANCELLED can be cancelled, which includes DRAFT, SENT
        // and PARTIALLY_RECEIVED.
        if (order.Status == "RECEIVED")
            return InventoryCoreFailure.Conflict(
                "Tamamen teslim alınmış sipariş iptal edilemez; düzeltme alış iadesiyle yapılır.",
                "ORDER_ALREADY_RECEIVED");
        if (order.Status == "CANCELLED")
            return InventoryCoreFailure.Conflict("Sipariş zaten iptal edilmiş.", "ORDER_ALREADY_CANCELLED");
        // No status guard in the WHERE clause here, unlike sending; the checks above are what
        // exclude final states. No stock movement is written by this method.
        await conn.ExecuteAsync(new(
            """
            UPDATE purchase_orders SET status='CANCELLED', cancelled_at=@Now, updated_at=@Now,
                   row_version=row_version+1
             WHERE id=@Id AND tenant_id=@TenantId
            """, new { Id = id, scope.TenantId, Now = now }, tx, cancellationToken: ct));
        // A blank reason is dropped, and the audit entry then records only the new status.
        var normalizedReason = Normalize(reason);
        await WriteAuditAsync(conn, tx, dialect, scope, "PURCHASE_ORDER_CANCELLED", id,
            new { Status = order.Status },
            normalizedReason is null ? (object)new { Status = "CANCELLED" }
                : new { Status = "CANCELLED", Reason = normalizedReason }, now, ct);
        await EmitOrderEventAsync(conn, tx, dialect, scope, "PurchaseOrderCancelled", order, "CANCELLED",
            order.ReceiptRound, await LoadLinesAsync(conn, tx, id, ct), [], now, ct);
        return InventoryCoreResult<PurchaseOrderTransition>.Ok(new PurchaseOrderTransition(
            id, "CANCELLED", order.RowVersion + 1));
    }

    private static InventoryCoreFailure OrderNotFound()
        => InventoryCoreFailure.NotFound("Sipariş bulunamadı.", "ORDER_NOT_FOUND");

    /// <summary>Satınalma siparişi uçlarını kaydeder.</summary>
    public static IEndpointRouteBuilder MapPurchaseOrderEndpoints(this IEndpointRouteBuilder app)
    {
        // Read routes require purchase.order.view. Create, send and cancel require
        // purchase.order.manage, receive requires purchase.order.receive, and every write route
        // also passes a license guard for ModifyStock.
        app.MapGet("/backoffice/purchase-orders", ListAsync).RequireAuthorization("purchase.order.view");
        app.MapGet("/backoffice/purchase-orders/reorder-suggestions", ReorderSuggestionsAsync)
            .RequireAuthorization("purchase.order.view");
        app.MapGet("/backoffice/purchase-orders/{id}", GetAsync).RequireAuthorization("purchase.order.view");
        app.MapPost("/backoffice/purchase-orders", CreateAsync)
            .RequireAuthorization("purchase.order.manage").AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/purchase-orders/{id}/send", SendAsync)
            .RequireAuthorization("purchase.order.manage").AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/purchase-orders/{id}/receive", ReceiveAsync)
            .RequireAuthorization("purchase.order.receive").AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/purchase-orders/{id}/cancel", CancelAsync)
            .RequireAuthorization("purchase.order.manage").AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        return app;
    }

    private static async Task<IResult> ListAsync(string? status, int? limit,
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The limit defaults to 100 and is clamped to 1..500. A limit of 0 becomes 1 and 1000
        // becomes 500.
        var bound = Math.Clamp(limit ?? 100, 1, MaxLines);
        // The status filter is trimmed and upper-cased, so "sent" matches SENT. A null status
        // disables the filter.
        var filter = status?.Trim().ToUpperInvariant();
        using var conn = factory.Create();
        conn.Open();
        // Dates are cast to text so they map straight onto string properties. CompletedLines
        // counts lines whose received quantity has reached the ordered quantity.
        var rows = await SafeListQuery.QueryListSafeAsync<PurchaseOrderListRow>(conn, new(
            """
            SELECT o.id AS "Id", o.document_no AS "DocumentNo", o.status AS "Status",
                   w.name AS "WarehouseName", c.unvan AS "SupplierName",
                   CAST(o.expected_at AS TEXT) AS "ExpectedAt",
                   CAST(o.created_at AS TEXT) AS "CreatedAt",
                   (SELECT COUNT(1) FROM purchase_order_lines l WHERE l.order_id=o.id) AS "LineCount",
                   (SELECT COUNT(1) FROM purchase_order_lines l
                     WHERE l.order_id=o.id AND l.received_quantity >= l.quantity) AS "CompletedLines",
                   o.row_version AS "RowVersion"
              FROM purchase_orders o
              JOIN warehouses w ON w.id=o.warehouse_id
              LEFT JOIN cari_hesap c ON c.id=o.supplier_cari_id
             WHERE o.tenant_id=@TenantId AND o.branch_id=@BranchId
               AND (@Status IS NULL OR o.status=@Status)
             ORDER BY o.created_at DESC, o.id DESC
             LIMIT @Limit
            """, new { scope.TenantId, scope.BranchId, Status = filter, Limit = bound }, cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    private static async Task<IResult> GetAsync(string id, ClaimsPrincipal user,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sipariş kimliği geçersiz.", "INVALID_ORDER_ID");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // No transaction is used for this read-only lookup, so null is passed for it.
        var header = await LoadOrderAsync(conn, null, scope, id, ct);
        if (header is null) return NotFound();
        // The lines query filters only by order id. It is safe to run only after the scoped header
        // load above has confirmed the order belongs to the caller.
        var lines = await LoadLinesAsync(conn, null, id, ct);
        return Results.Ok(new
        {
            header.Id, header.DocumentNo, header.Status, header.WarehouseId, header.SupplierCariId,
            header.ExpectedAt, header.Note, header.RowVersion,
            items = lines.Select(l => new
            {
                l.Id, l.LineNo, l.ProductId, l.VariantId, l.ProductName, l.Quantity,
                l.ReceivedQuantity, l.Unit, l.UnitCost, l.VatRateBp
            })
        });
    }

    private static async Task<IResult> ReorderSuggestionsAsync(string? warehouseId, ClaimsPrincipal user,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Defaults to the scope's warehouse when no warehouse id is given.
        var effectiveWarehouse = Normalize(warehouseId) ?? scope.WarehouseId;
        using var conn = factory.Create();
        conn.Open();
        // Only stock-tracked, active products with min_stock > 0 whose variant-less quantity is at
        // or below min_stock qualify. The suggestion tops up to max_stock when set, otherwise to
        // twice min_stock. For min 10, max 50, on hand 4 the suggestion is 46; with max 0 it is
        // 16. Rows are ordered by largest deficit first.
        var rows = await SafeListQuery.QueryListSafeAsync<ReorderSuggestionRow>(conn, new(
            """
            SELECT p.id AS "ProductId", p.name AS "ProductName", p.unit AS "Unit",
                   p.min_stock AS "MinStock", p.max_stock AS "MaxStock",
                   p.purchase_price AS "UnitCost", p.supplier_id AS "SupplierId",
                   COALESCE(s.quantity, 0) AS "CurrentQuantity",
                   CASE WHEN p.max_stock > 0 THEN p.max_stock - COALESCE(s.quantity, 0)
                        ELSE (p.min_stock * 2) - COALESCE(s.quantity, 0) END AS "SuggestedQuantity"
              FROM products p
              LEFT JOIN stock_snapshots s
                ON s.product_id=p.id AND s.tenant_id=p.tenant_id
               AND s.branch_id=@BranchId AND s.warehouse_id=@WarehouseId AND s.variant_id=''
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active=1
               AND p.track_stock=1 AND p.min_stock > 0
               AND COALESCE(s.quantity, 0) <= p.min_stock
             ORDER BY (COALESCE(s.quantity, 0) - p.min_stock), p.name
            """, new { scope.TenantId, scope.BranchId, WarehouseId = effectiveWarehouse }, cancellationToken: ct));
        // Drops non-positive suggestions. For example, max_stock 8, min_stock 10 and on hand 9
        // give -1, which is removed here.
        return Results.Ok(new
        {
            warehouseId = effectiveWarehouse,
            items = rows.Where(r => r.SuggestedQuantity > 0)
        });
    }

    private static async Task<IResult> CreateAsync(CreatePurchaseOrderRequest request, ClaimsPrincipal user,
        HttpContext http, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        // The Idempotency-Key header must pass Ulid.IsValid. It becomes the dedup key stored on
        // the order.
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(key))
            return Invalid("Geçerli bir Idempotency-Key başlığı zorunludur.", "INVALID_IDEMPOTENCY_KEY");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Creation runs at Serializable isolation, covering the idempotency lookup, the
        // document-number count and the inserts.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A new order id is minted on every call. A replay is recognised through the key, not
            // through this id.
            var result = await CreateOrderCoreAsync(conn, tx, dialect, scope, Ulid.NewUlid(now), key, request, now, ct);
            if (!result.Success)
                return Rollback(tx, result.Failure.Map());
            tx.Commit();
            var order = result.Value!;
            // A duplicate returns only the existing id and a duplicate flag, without the document
            // number or status.
            return order.Duplicate
                ? Results.Ok(new { id = order.Id, duplicate = true })
                : Results.Ok(new { id = order.Id, order.DocumentNo, order.Status });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> SendAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sipariş kimliği geçersiz.", "INVALID_ORDER_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Uses the provider's default isolation level, unlike create and receive.
        using var tx = conn.BeginTransaction();
        try
        {
            var result = await SendOrderCoreAsync(conn, tx, dialect, scope, id, null, now, ct);
            if (!result.Success)
                return Rollback(tx, result.Failure.Map());
            tx.Commit();
            return Results.Ok(new { Ok = true, result.Value!.Status });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> ReceiveAsync(string id, ReceivePurchaseOrderRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sipariş kimliği geçersiz.", "INVALID_ORDER_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Receipt runs at Serializable isolation because it reads the lines and then adjusts
        // received quantities and stock.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var order = await LoadOrderAsync(conn, tx, scope, id, ct);
            if (order is null)
                return Rollback(tx, NotFound());
            // Only SENT or PARTIALLY_RECEIVED orders can receive goods. DRAFT, RECEIVED and
            // CANCELLED get a 409.
            if (order.Status is not ("SENT" or "PARTIALLY_RECEIVED"))
                return Rollback(tx, Conflict("Belge durumu mal kabule uygun değil (" + order.Status + ").",
                    "ORDER_INVALID_STATUS"));
            var lines = await LoadLinesAsync(conn, tx, id, ct);
            // Satır miktarı hiç verilmezse kalan miktarın tamamı; verilirse verilen, listede olmayan satır dokunulmaz.
            var overrides = (request?.Lines ?? [])
                .Where(l => Normalize(l.LineId) is not null)
                .ToDictionary(l => Normalize(l.LineId)!, l => l.ReceivedQuantity, StringComparer.Ordinal);
            // Each receipt is a new round. The round number goes into every movement's
            // source_event_id, so lines received in separate rounds get distinct ids, such as
            // ...:RECV:1 and ...:RECV:2.
            var round = order.ReceiptRound + 1;
            var receivedLines = 0;
            var movementIds = new List<string>(lines.Count);
            foreach (var line in lines)
            {
                // Lines already fully received are skipped before the override check, so an
                // override aimed at them is ignored.
                var remaining = line.Quantity - line.ReceivedQuantity;
                if (remaining <= 0)
                    continue;
                // With no overrides, every open line receives its full remainder. With any
                // override, lines not listed receive 0. For a line ordered 10 with 4 already
                // received, the remainder is 6.
                var received = overrides.Count == 0
                    ? remaining
                    : overrides.TryGetValue(line.Id, out var given) ? given : 0;
                // The accepted amount must lie in 0..remainder. In the example, 6 is accepted and
                // 7 fails. The rollback undoes lines already processed in this loop.
                if (received < 0 || received > remaining)
                    return Rollback(tx, Invalid("'" + line.ProductName + "' için kabul miktarı 0 ile kalan sipariş miktarı arasında olmalıdır.",
                        "INVALID_RECEIVED_QUANTITY"));
                if (received == 0)
                    continue;
                receivedLines++;

                var movementId = Ulid.NewUlid(now);
                // Total cost is derived by StockCostBasis.Value from the line's stored unit cost
                // and the quantity accepted in this round.
                var totalCost = StockCostBasis.Value(line.UnitCost, received);
                // The movement is tied to the order as its PURCHASE_ORDER document and carries the
                // supplier and the round-specific source event id.
                await conn.ExecuteAsync(new(
                    """
                    INSERT INTO stock_movements
                     (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
                      unit_cost, total_cost, document_id, document_type, user_id, terminal_id, source_event_id,
                      supplier_id, note, occurred_at, created_at)
                    VALUES
                     (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'PURCHASE', @Quantity, @Unit,
                      @UnitCost, @TotalCost, @DocumentId, 'PURCHASE_ORDER', @UserId, @TerminalId, @SourceEventId,
                      @SupplierId, @Note, @Now, @Now)
                    """,
                    new
                    {
                        Id = movementId, scope.TenantId, scope.BranchId, WarehouseId = order.WarehouseId,
                        ProductId = line.ProductId, VariantId = line.VariantId, Quantity = received,
                        Unit = line.Unit, UnitCost = line.UnitCost, TotalCost = totalCost,
                        DocumentId = id, scope.UserId, scope.TerminalId,
                        SourceEventId = $"{id}:{line.Id}:RECV:{round}", SupplierId = order.SupplierCariId,
                        Note = "Sipariş " + order.DocumentNo + " — mal kabul", Now = now
                    }, tx, cancellationToken: ct));
                movementIds.Add(movementId);
                // Queues the same movement to the outbox inside this transaction, so it commits or
                // rolls back together with the stock rows.
                await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId,
                    scope.TerminalId, new StockMovementEvents.Movement(movementId, order.WarehouseId,
                        line.ProductId, line.VariantId, line.ProductName, "PURCHASE", received, line.Unit,
                        line.UnitCost, totalCost, id, "PURCHASE_ORDER", null, null, null,
                        null, $"{id}:{line.Id}:RECV:{round}", order.SupplierCariId, null,
                        "Sipariş " + order.DocumentNo + " — mal kabul", scope.UserId), now, ct);
                // Adds the accepted quantity as a delta to the warehouse/product/variant snapshot
                // and records this movement as its last one.
                await conn.ExecuteAsync(new(dialect.UpsertStockSnapshot,
                    new
                    {
                        scope.TenantId, scope.BranchId, WarehouseId = order.WarehouseId,
                        ProductId = line.ProductId, VariantId = line.VariantId, Delta = received,
                        LastMovementId = movementId, UpdatedAt = now
                    }, tx, cancellationToken: ct));
                await conn.ExecuteAsync(new(
                    "UPDATE purchase_order_lines SET received_quantity=received_quantity+@Received WHERE id=@Id",
                    new { Received = received, Id = line.Id }, tx, cancellationToken: ct));
                // Updates the in-memory row so the order event emitted below reports the
                // post-receipt quantities.
                line.ReceivedQuantity += received;
            }
            // Fails when no line received anything, for example when every override is 0. Nothing
            // is committed in that case.
            if (receivedLines == 0)
                return Rollback(tx, Invalid("Kabul edilecek miktar yok.", "ORDER_NOTHING_TO_RECEIVE"));
            // Counted after this round's line updates within the transaction. Any still-short line
            // keeps the order at PARTIALLY_RECEIVED.
            var remainingTotal = await conn.ExecuteScalarAsync<long>(new(
                "SELECT COUNT(1) FROM purchase_order_lines WHERE order_id=@Id AND received_quantity < quantity",
                new { Id = id }, tx, cancellationToken: ct));
            var newStatus = remainingTotal > 0 ? "PARTIALLY_RECEIVED" : "RECEIVED";
            // received_at is stamped only when the order becomes fully RECEIVED. A partial round
            // leaves it unchanged.
            await conn.ExecuteAsync(new(
                """
                UPDATE purchase_orders
                   SET status=@Status, receipt_round=@Round,
                       received_at=CASE WHEN @Status='RECEIVED' THEN @Now ELSE received_at END,
                       updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId
                """, new { Status = newStatus, Round = round, Id = id, scope.TenantId, Now = now },
                tx, cancellationToken: ct));
            await WriteAuditAsync(conn, tx, dialect, scope, "PURCHASE_ORDER_RECEIVED", id,
                new { Status = order.Status }, new { Status = newStatus, Round = round, ReceivedLines = receivedLines,
                    Note = Normalize(request?.Note) }, now, ct);
            // Passes the updated lines and the ids of the movements created in this round.
            await EmitOrderEventAsync(conn, tx, dialect, scope, "PurchaseOrderReceived", order, newStatus,
                round, lines, movementIds, now, ct);
            tx.Commit();
            return Results.Ok(new { Ok = true, Status = newStatus, ReceivedLines = receivedLines });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> CancelAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sipariş kimliği geçersiz.", "INVALID_ORDER_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Passes no reason and no expected version, so the audit entry records only the status
            // change.
            var result = await CancelOrderCoreAsync(conn, tx, dialect, scope, id, null, null, now, ct);
            if (!result.Success)
                return Rollback(tx, result.Failure.Map());
            tx.Commit();
            return Results.Ok(new { Ok = true, result.Value!.Status });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The event version is order.RowVersion + 1, which matches the row_version every caller's
    /// UPDATE has just produced. Callers must therefore pass the order as loaded before that
    /// update. The lines are copied into an array so the payload holds their values at call time.
    /// </summary>
    private static Task EmitOrderEventAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string eventType, PurchaseOrderRow order, string status, long receiptRound,
        IReadOnlyList<PurchaseOrderLineRow> lines, IReadOnlyList<string> movementIds,
        DateTimeOffset now, CancellationToken ct)
        => MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "PurchaseOrder", order.Id, eventType, order.RowVersion + 1, new
            {
                Id = order.Id, SupplierCariId = order.SupplierCariId, WarehouseId = order.WarehouseId,
                DocumentNo = order.DocumentNo, Status = status, ReceiptRound = receiptRound,
                ExpectedAt = order.ExpectedAt,
                Lines = lines.Select(l => new
                {
                    l.Id, l.ProductId, l.VariantId, l.Quantity, l.ReceivedQuantity, l.UnitCost, l.VatRateBp
                }).ToArray(),
                MovementIds = movementIds, UserId = scope.UserId, UpdatedAt = now
            }, now, ct);

    // --- yardımcılar ---

    private static Task<PurchaseOrderRow?> LoadOrderAsync(IDbConnection conn, IDbTransaction? tx,
        AuthenticatedScope scope, string id, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<PurchaseOrderRow>(new(
            """
            SELECT id AS "Id", document_no AS "DocumentNo", status AS "Status",
                   warehouse_id AS "WarehouseId", supplier_cari_id AS "SupplierCariId",
                   CAST(expected_at AS TEXT) AS "ExpectedAt", note AS "Note",
                   receipt_round AS "ReceiptRound", row_version AS "RowVersion"
              FROM purchase_orders
             WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
            """, new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));

    /// <summary>
    /// Inner-joins products to supply ProductName. Lines come back in line_no order.
    /// </summary>
    private static async Task<List<PurchaseOrderLineRow>> LoadLinesAsync(IDbConnection conn, IDbTransaction? tx,
        string orderId, CancellationToken ct)
        => (await conn.QueryAsync<PurchaseOrderLineRow>(new(
            """
            SELECT l.id AS "Id", l.line_no AS "LineNo", l.product_id AS "ProductId",
                   l.variant_id AS "VariantId", p.name AS "ProductName", l.quantity AS "Quantity",
                   l.received_quantity AS "ReceivedQuantity", l.unit AS "Unit",
                   l.unit_cost AS "UnitCost", l.vat_rate_bp AS "VatRateBp"
              FROM purchase_order_lines l
              JOIN products p ON p.id=l.product_id
             WHERE l.order_id=@OrderId
             ORDER BY l.line_no
            """, new { OrderId = orderId }, tx, cancellationToken: ct))).ToList();

    /// <summary>
    /// Counts every order in the tenant and branch, whatever its status, and formats count + 1 with
    /// at least six digits. With 41 existing orders the result is SAT-000042.
    /// </summary>
    private static async Task<string> NextDocumentNoAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, CancellationToken ct)
    {
        var count = await conn.ExecuteScalarAsync<long>(new(
            """
            SELECT COUNT(1) FROM purchase_orders WHERE tenant_id=@TenantId AND branch_id=@BranchId
            """, new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        return "SAT-" + (count + 1).ToString("000000");
    }

    private static Task WriteAuditAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope, string action, string entityId, object? oldValue, object? newValue,
        DateTimeOffset now, CancellationToken ct)
    {
        // A null old or new value is stored as SQL NULL rather than the JSON text "null".
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // On Postgres the JSON text is cast to jsonb in SQL. Other dialects receive the serialized
        // string as is.
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        return conn.ExecuteAsync(new(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'purchase_order', @EntityId,
              {oldParam}, {newParam}, @Now)
            """, new
            {
                Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId,
                scope.UserId, Action = action, EntityId = entityId, OldValue = oldJson,
                NewValue = newJson, Now = now
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Trims the value and turns null, empty or whitespace-only input into null, so callers can
    /// test for presence with a single null check.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    /// <summary>
    /// Accepts exactly 26 ASCII letters or digits, the length of a ULID's text form. "abc" and a
    /// 26-character string with a hyphen both fail.
    /// </summary>
    private static bool IsPersistedId(string? value)
        => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    private static IResult Invalid(string message, string code) => Results.BadRequest(new { message, code });
    private static IResult Conflict(string message, string code) => Results.Conflict(new { message, code });
    private static IResult NotFound() => Results.NotFound(new { message = "Sipariş bulunamadı.", code = "ORDER_NOT_FOUND" });

    /// <summary>
    /// Rolls back and passes the result through, so an early return reads as one expression. The
    /// using declaration still disposes the transaction afterwards.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Dapper target for the idempotency lookup in order creation. Its properties are filled from
    /// the quoted column aliases in that query.
    /// </summary>
    private sealed class ExistingOrderRow
    {
        public string Id { get; set; } = string.Empty;
        public string DocumentNo { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public long RowVersion { get; set; }
    }
}
