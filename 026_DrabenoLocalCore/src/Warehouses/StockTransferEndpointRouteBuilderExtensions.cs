/*
 * Serves the backoffice HTTP API for stock transfer documents and moves them through DRAFT,
 * SHIPPED, RECEIVED and CANCELLED. Each mutating handler opens a Serializable transaction and
 * calls a matching internal core method that validates and writes. The handler commits when the
 * core method succeeds, and rolls back on a failure result or an exception. Every write in a
 * transition goes through shared helpers: LoadTransferAsync loads the document,
 * AppendMovementAsync writes each stock movement with its outbox event and snapshot delta, and
 * WriteAuditAsync plus EmitTransferEventAsync record the transition. Stock flows from the source
 * warehouse to the sender branch's transit virtual warehouse on ship, and from transit to the
 * target on receive, with any shortfall booked as LOSS. Cancelling a shipped document moves stock
 * from transit back to the source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Depolar arası transfer belgeleri: DRAFT → SHIPPED (kaynak depodan düşülür,
/// şubenin "yolda" sanal deposuna girer) → RECEIVED (yolda deposundan düşülüp
/// hedef depoya girer; eksik kabul farkı LOSS olarak yazılır) ya da CANCELLED.
/// Her geçiş tek transaction'da hareket, snapshot, denetim ve outbox olayıyla işlenir.
/// </summary>
public static class StockTransferEndpointRouteBuilderExtensions
{
    /// <summary>Stok hataları/denetim için Türkçe belge tanımı.</summary>
    private const string TransferLabel = "Transfer belgesi";

    /// <summary>Bir belgede en fazla satır sayısı.</summary>
    private const int MaxLines = 200;

    /// <summary>Satır miktarı üst sınırı (ölçekli miktar).</summary>
    private const long MaxQuantityScaled = 100_000_000_000_000L;

    /// <summary>
    /// Projection filled by the idempotency lookup in CreateTransferCoreAsync; its values come back
    /// unchanged as a duplicate StockTransferCreated, without reloading lines.
    /// </summary>
    private sealed class ExistingTransferRow
    {
        public string Id { get; set; } = string.Empty;
        public string DocumentNo { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// Registers six routes. Listing and reading need the view policy. Create, ship and cancel need
    /// the manage policy, and receive needs its own policy. All four mutating routes also get a
    /// LicenseGuardFilter built with ModifyStock.
    /// </summary>
    public static IEndpointRouteBuilder MapStockTransferEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/stock-transfers", ListAsync)
            .RequireAuthorization("stock.transfer.view");
        app.MapGet("/backoffice/stock-transfers/{id}", GetAsync)
            .RequireAuthorization("stock.transfer.view");
        app.MapPost("/backoffice/stock-transfers", CreateAsync)
            .RequireAuthorization("stock.transfer.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/stock-transfers/{id}/ship", ShipAsync)
            .RequireAuthorization("stock.transfer.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        // Receive is the only mutation that does not use the manage policy, so granting it is
        // separate from granting create, ship or cancel.
        app.MapPost("/backoffice/stock-transfers/{id}/receive", ReceiveAsync)
            .RequireAuthorization("stock.transfer.receive")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/stock-transfers/{id}/cancel", CancelAsync)
            .RequireAuthorization("stock.transfer.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        // Returns the same builder so the caller can chain further mappings.
        return app;
    }

    /// <summary>Şubenin gönderdiği (outbound), aldığı (inbound) ya da tüm transfer belgeleri.</summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> ListAsync(
        string? direction, string? status, int? limit, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // Tenant, branch, user and terminal all come from the authenticated principal; nothing in
        // the query string can widen the scope.
        var scope = AuthenticatedScope.From(user);
        // A missing limit becomes 100, and any value is clamped to 1..500, so limit=0 yields 1 row
        // and limit=1000 yields at most 500.
        var take = Math.Clamp(limit ?? 100, 1, 500);
        // Any direction other than "outbound" or "inbound", including a misspelling, falls through
        // to the combined filter below.
        var dir = (direction ?? "all").Trim().ToLowerInvariant();
        // Status is uppercased so "shipped" matches. An unknown value is rejected with 400 before
        // a connection opens, and a null status means no status filter.
        var statusFilter = status?.Trim().ToUpperInvariant();
        if (statusFilter is not null && !IsKnownStatus(statusFilter))
            return Invalid("Belge durumu geçersiz.", "INVALID_TRANSFER_STATUS");

        // Chooses one of three fixed SQL fragments, so request text never enters the SQL string;
        // values still travel as parameters. Inbound excludes rows the branch itself sent. An
        // internal WAREHOUSE transfer, whose to_branch_id equals branch_id, therefore appears
        // under outbound and all but never under inbound.
        var branchFilter = dir switch
        {
            "outbound" => "t.branch_id=@BranchId",
            "inbound" => "t.to_branch_id=@BranchId AND t.branch_id<>@BranchId",
            _ => "(t.branch_id=@BranchId OR t.to_branch_id=@BranchId)",
        };

        // The connection is opened explicitly before querying, and it is disposed when the method
        // returns.
        using var conn = factory.Create();
        conn.Open();
        // Newest documents come first, with id breaking ties between equal created_at values.
        // LineCount is computed per row by a correlated subquery, and timestamps are cast to text
        // for the row type.
        var rows = await SafeListQuery.QueryListSafeAsync<TransferListRow>(conn, new CommandDefinition($"""
SELECT t.id AS "Id", t.document_no AS "DocumentNo", t.kind AS "Kind", t.status AS "Status",
       fw.name AS "FromWarehouseName", tw.name AS "ToWarehouseName",
       fb.name AS "FromBranchName", tb.name AS "ToBranchName",
       CAST(t.created_at AS TEXT) AS "CreatedAt",
       CAST(t.shipped_at AS TEXT) AS "ShippedAt",
       CAST(t.received_at AS TEXT) AS "ReceivedAt",
       (SELECT COUNT(1) FROM stock_transfer_lines l WHERE l.transfer_id=t.id) AS "LineCount",
       t.row_version AS "RowVersion"
  FROM stock_transfers t
  JOIN warehouses fw ON fw.id=t.from_warehouse_id
  JOIN warehouses tw ON tw.id=t.to_warehouse_id
  JOIN branches fb ON fb.id=t.branch_id
  JOIN branches tb ON tb.id=t.to_branch_id
 WHERE t.tenant_id=@TenantId AND {branchFilter}
   AND (@Status IS NULL OR t.status=@Status)
 ORDER BY t.created_at DESC, t.id DESC
 LIMIT @Limit
""", new { scope.TenantId, scope.BranchId, Status = statusFilter, Limit = take }, cancellationToken: ct));
        // The rows are wrapped in an items object rather than returned as a bare array.
        return Results.Ok(new { items = rows });
    }

    /// <summary>Belge başlığı ve satırları.</summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> GetAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // The id must be exactly 26 ASCII letters or digits before any database work; other values
        // get 400.
        if (!IsPersistedId(id)) return Invalid("Belge kimliği geçersiz.", "INVALID_TRANSFER_ID");
        var scope = AuthenticatedScope.From(user);

        using var conn = factory.Create();
        conn.Open();
        // Runs without a transaction. The load matches only documents where the caller's branch is
        // sender or receiver, so another branch's document returns 404, not 403.
        var header = await LoadTransferAsync(conn, null, scope, id, ct);
        // Uses the local NotFound helper, which returns the same error code that core methods
        // produce through TransferNotFound.
        if (header is null) return NotFound();
        // Lines come back ordered by line_no, each joined with its product name.
        var lines = await LoadLinesAsync(conn, null, id, ct);
        // Exposes rowVersion so clients can see the document version that later transitions
        // increment.
        return Results.Ok(new
        {
            id = header.Id, documentNo = header.DocumentNo, kind = header.Kind, status = header.Status,
            fromWarehouseId = header.FromWarehouseId, toWarehouseId = header.ToWarehouseId,
            toBranchId = header.ToBranchId, note = header.Note,
            shippedAt = header.ShippedAt, receivedAt = header.ReceivedAt, cancelledAt = header.CancelledAt,
            rowVersion = header.RowVersion,
            lines = lines.Select(l => new
            {
                id = l.Id, lineNo = l.LineNo, productId = l.ProductId, variantId = l.VariantId,
                productName = l.ProductName, quantity = l.Quantity, receivedQuantity = l.ReceivedQuantity,
                unit = l.Unit, unitCost = l.UnitCost,
            }),
        });
    }

    /// <summary>
    /// Transfer belgesini DRAFT olarak üretir. Geçerli bir Idempotency-Key başlığı
    /// zorunludur; aynı anahtarla tekrarlanan istek mevcut belgeyi döndürür.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> CreateAsync(
        CreateStockTransferRequest request,
        ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // An absent header turns into an empty string here, and Ulid.IsValid then decides whether
        // the key is acceptable.
        var rawKey = http.Request.Headers["Idempotency-Key"].ToString();
        // A key that fails validation gets 400 before the clock is read or a connection opens.
        if (!Ulid.IsValid(rawKey)) return Invalid("Geçerli bir Idempotency-Key başlığı zorunludur.", "INVALID_IDEMPOTENCY_KEY");
        var scope = AuthenticatedScope.From(user);
        // One timestamp is used for the new id, every row's created/updated time, the audit entry
        // and the outbox event, so all records of this request agree.
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation covers the idempotency lookup, the count-based document number
        // and the inserts as one unit.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A fresh ULID from the same instant becomes the document id. The idempotency key is
            // passed separately and is stored in its own column.
            var result = await CreateTransferCoreAsync(conn, tx, dialect, scope, Ulid.NewUlid(now), rawKey, request, now, ct);
            // A core failure is mapped to an HTTP result, and the transaction is rolled back
            // before returning, discarding any rows already inserted.
            if (!result.Success) return Rollback(tx, InventoryCoreHttp.Map(result.Failure));
            tx.Commit();
            var value = result.Value!;
            // A duplicate answers 200 with only the existing id and duplicate=true. A new document
            // also returns its number, kind and DRAFT status.
            return value.Duplicate
                ? Results.Ok(new { id = value.Id, duplicate = true })
                : Results.Ok(new { id = value.Id, documentNo = value.DocumentNo, kind = value.Kind, status = value.Status });
        }
        catch
        {
            // Any exception, including cancellation, rolls back first, and the bare throw keeps
            // the original stack trace.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Validates the request entirely before reading the database, then handles idempotency, checks
    /// both warehouses, and inserts the header. After that it inserts one line per request line
    /// with the product's current unit and purchase price, writes the audit row, and emits a
    /// version-1 outbox event. It never commits; the caller owns the transaction.
    /// </summary>
    internal static async Task<InventoryCoreResult<StockTransferCreated>> CreateTransferCoreAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string transferId, string idempotencyKey, CreateStockTransferRequest request, DateTimeOffset now, CancellationToken ct)
    {
        // Normalize trims each value and turns blank text into null, so a whitespace-only id fails
        // the id checks below.
        var fromWarehouseId = Normalize(request.FromWarehouseId);
        var toWarehouseId = Normalize(request.ToWarehouseId);
        var toBranchId = Normalize(request.ToBranchId);
        var note = Normalize(request.Note);
        // A null Lines list is treated as empty and is then rejected as TRANSFER_EMPTY.
        var lines = request.Lines ?? [];

        // IsPersistedId is false for null, so a missing source or target warehouse is rejected
        // here.
        if (!IsPersistedId(fromWarehouseId)) return InventoryCoreFailure.Invalid("Kaynak depo geçersiz.", "INVALID_WAREHOUSE_ID");
        if (!IsPersistedId(toWarehouseId)) return InventoryCoreFailure.Invalid("Hedef depo geçersiz.", "INVALID_WAREHOUSE_ID");
        // ToBranchId is optional; when it is null, the caller's own branch becomes the target
        // further down.
        if (toBranchId is not null && !IsPersistedId(toBranchId))
            return InventoryCoreFailure.Invalid("Hedef şube geçersiz.", "INVALID_BRANCH_ID");
        if (lines.Count == 0) return InventoryCoreFailure.Invalid("Transfer belgesi en az bir satır içermelidir.", "TRANSFER_EMPTY");
        // Caps a document at 200 lines; exactly 200 is accepted.
        if (lines.Count > MaxLines) return InventoryCoreFailure.Invalid($"Bir belgede en fazla {MaxLines} satır olabilir.", "TOO_MANY_LINES");
        // A null note has a null Length, the comparison is false, and the note passes; only notes
        // over 500 characters fail.
        if (note?.Length > 500) return InventoryCoreFailure.Invalid("Not 500 karakteri geçemez.", "INVALID_NOTE");

        // Hedef depo kendi şubesindeyse iç transfer (WAREHOUSE), değilse şubeler
        // arası (BRANCH) — belgenin türü buradan türetilir.
        var targetBranchId = toBranchId ?? scope.BranchId;
        // Compared ordinally, so ids that differ only in letter case count as different
        // warehouses.
        if (string.Equals(fromWarehouseId, toWarehouseId, StringComparison.Ordinal))
            return InventoryCoreFailure.Invalid("Kaynak ve hedef depo aynı olamaz.", "TRANSFER_SAME_WAREHOUSE");
        // Every line is checked before anything is written. The product id must have the
        // persisted-id shape, and the scaled quantity must be in 1..MaxQuantityScaled. VariantId
        // is not validated here.
        foreach (var l in lines)
        {
            if (!IsPersistedId(Normalize(l.ProductId))) return InventoryCoreFailure.Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
            if (l.Quantity <= 0 || l.Quantity > MaxQuantityScaled)
                return InventoryCoreFailure.Invalid("Transfer miktarı pozitif olmalı ve desteklenen aralığı aşmamalıdır.", "INVALID_QUANTITY");
        }

        // Idempotency: aynı anahtarla ya da aynı kimlikle kaydedilmiş belge varsa o döndürülür.
        var existing = await conn.QuerySingleOrDefaultAsync<ExistingTransferRow>(new CommandDefinition("""
SELECT id AS "Id", document_no AS "DocumentNo", kind AS "Kind", status AS "Status", row_version AS "RowVersion"
  FROM stock_transfers
 WHERE tenant_id=@TenantId AND (idempotency_key=@Key OR id=@Id)
 ORDER BY created_at, id LIMIT 1
""", new { scope.TenantId, Key = idempotencyKey, Id = transferId }, tx, cancellationToken: ct));
        // Matches either the same idempotency key or the same new id within the tenant, oldest
        // first. The stored document is returned with Duplicate=true, and the repeated request
        // body is not compared with the original.
        if (existing is not null)
            return InventoryCoreResult<StockTransferCreated>.Ok(new StockTransferCreated(existing.Id, existing.DocumentNo, existing.Kind, existing.Status, true, existing.RowVersion));

        // The source must belong to the caller's own branch and must be active. VIRTUAL warehouses
        // are refused, which includes the TRANSIT warehouse created by
        // EnsureTransitWarehouseAsync.
        var fromWarehouse = await LoadWarehouseAsync(conn, tx, scope.TenantId, scope.BranchId, fromWarehouseId!, ct);
        if (fromWarehouse is null) return InventoryCoreFailure.Invalid("Kaynak depo bulunamadı.", "WAREHOUSE_NOT_FOUND");
        if (fromWarehouse.IsActive != 1) return InventoryCoreFailure.Invalid("Kaynak depo pasif.", "WAREHOUSE_INACTIVE");
        if (string.Equals(fromWarehouse.WarehouseType, "VIRTUAL", StringComparison.Ordinal))
            return InventoryCoreFailure.Invalid("Sistem deposundan transfer yapılamaz.", "WAREHOUSE_SYSTEM_MANAGED");
        // The target is searched only in the resolved target branch, so a warehouse id from some
        // other branch is reported as not found.
        var toWarehouse = await LoadWarehouseAsync(conn, tx, scope.TenantId, targetBranchId, toWarehouseId!, ct);
        if (toWarehouse is null) return InventoryCoreFailure.Invalid("Hedef depo bulunamadı.", "WAREHOUSE_NOT_FOUND");
        if (toWarehouse.IsActive != 1) return InventoryCoreFailure.Invalid("Hedef depo pasif.", "WAREHOUSE_INACTIVE");
        if (string.Equals(toWarehouse.WarehouseType, "VIRTUAL", StringComparison.Ordinal))
            return InventoryCoreFailure.Invalid("Sistem deposuna transfer yapılamaz.", "WAREHOUSE_SYSTEM_MANAGED");

        // Example: ToBranchId omitted, or set explicitly to the caller's branch id, gives
        // WAREHOUSE. Any other branch id gives BRANCH, which MovementTypeFor later turns into
        // BRANCH_TRANSFER movements.
        var kind = string.Equals(targetBranchId, scope.BranchId, StringComparison.Ordinal)
            ? "WAREHOUSE"
            : "BRANCH";
        // The number is derived from a count inside this Serializable transaction, read before the
        // insert below.
        var documentNo = await NextDocumentNoAsync(conn, tx, scope, ct);
        // The header starts as DRAFT with row_version 1. to_branch_id stores the resolved target
        // branch, so even internal transfers hold the caller's branch there rather than null.
        await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO stock_transfers
 (id, tenant_id, branch_id, from_warehouse_id, to_branch_id, to_warehouse_id,
  document_no, kind, status, note, created_by, idempotency_key, created_at, updated_at, row_version)
VALUES
 (@Id, @TenantId, @BranchId, @FromWarehouseId, @ToBranchId, @ToWarehouseId,
  @DocumentNo, @Kind, 'DRAFT', @Note, @UserId, @Key, @Now, @Now, 1)
""", new
        {
            Id = transferId, scope.TenantId, scope.BranchId,
            FromWarehouseId = fromWarehouseId, ToBranchId = targetBranchId, ToWarehouseId = toWarehouseId,
            DocumentNo = documentNo, Kind = kind,
            Note = note, scope.UserId, Key = idempotencyKey, Now = now,
        }, tx, cancellationToken: ct));

        // Line numbers run from 1 in request order and drive the ordering used by LoadLinesAsync.
        var lineNo = 0;
        var eventLines = new List<object>(lines.Count);
        foreach (var line in lines)
        {
            lineNo++;
            var productId = Normalize(line.ProductId)!;
            // A missing variant is stored as an empty string rather than NULL. The later snapshot
            // lookups compare variant_id with "=", which never matches NULL.
            var variantId = Normalize(line.VariantId) ?? string.Empty;
            // The product must be in the same tenant and not soft-deleted. By this point the
            // header and earlier lines are already written, so a failure relies on the caller
            // rolling back, as CreateAsync does.
            var product = await conn.QuerySingleOrDefaultAsync<TransferProductRow>(new CommandDefinition("""
SELECT id AS "Id", unit AS "Unit", purchase_price AS "PurchasePrice"
  FROM products
 WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL
""", new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
            if (product is null) return InventoryCoreFailure.NotFound("Ürün bulunamadı.", "PRODUCT_NOT_FOUND");

            // Each line gets its own ULID from the shared timestamp; movement source ids are later
            // built from it.
            var lineId = Ulid.NewUlid(now);
            // Unit and purchase price are copied onto the line at creation. Every later movement
            // for this line uses this stored cost, not the product's current price.
            await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO stock_transfer_lines
 (id, transfer_id, line_no, product_id, variant_id, quantity, unit, unit_cost, created_at)
VALUES
 (@Id, @TransferId, @LineNo, @ProductId, @VariantId, @Quantity, @Unit, @UnitCost, @Now)
""", new
            {
                Id = lineId, TransferId = transferId, LineNo = lineNo,
                ProductId = productId, VariantId = variantId, Quantity = line.Quantity,
                product.Unit, UnitCost = product.PurchasePrice, Now = now,
            }, tx, cancellationToken: ct));

            // Event lines mirror the inserted rows, so the outbox payload carries the same ids and
            // costs as the database.
            eventLines.Add(new
            {
                id = lineId, productId, variantId, quantity = line.Quantity,
                unitCost = product.PurchasePrice,
            });
        }

        // A creation audit has no previous value, so old_value is written as null.
        await WriteAuditAsync(conn, tx, dialect, scope, "TRANSFER_CREATED", transferId, null, new
        {
            documentNo = documentNo, kind = kind, fromWarehouseId = fromWarehouseId,
            toWarehouseId = toWarehouseId, toBranchId = targetBranchId, lineCount = lines.Count,
        }, now, ct);

        // The event version 1 matches the inserted row_version. transitWarehouseId is null because
        // a transit warehouse is only assigned on ship.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "StockTransfer", transferId, "StockTransferCreated", 1L, new
        {
            id = transferId, kind, originBranchId = scope.BranchId, fromWarehouseId,
            toBranchId = targetBranchId, toWarehouseId, transitWarehouseId = (string?)null,
            documentNo, status = "DRAFT", note, lines = eventLines,
            createdBy = scope.UserId,
            createdAt = now,
        }, now, ct);

        // A new document reports Duplicate=false and version 1, the same values just inserted.
        return InventoryCoreResult<StockTransferCreated>.Ok(new StockTransferCreated(transferId, documentNo, kind, "DRAFT", false, 1L));
    }

    /// <summary>Şubenin belge sayısına göre sıradaki belge numarası (TRF-000001).</summary>
    private static async Task<string> NextDocumentNoAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, CancellationToken ct)
    {
        // Counts every document of the branch, cancelled ones included, and adds one. Example: 41
        // existing documents give TRF-000042. The "000000" format pads to six digits and prints
        // more digits once the count passes 999999.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
SELECT COUNT(1) FROM stock_transfers WHERE tenant_id=@TenantId AND branch_id=@BranchId
""", new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        return $"TRF-{count + 1:000000}";
    }

    /// <summary>Şubenin gönderen ya da alan taraf olduğu belgeyi yükler.</summary>
    private static Task<StockTransferRow?> LoadTransferAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<StockTransferRow>(new CommandDefinition("""
SELECT id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId",
       from_warehouse_id AS "FromWarehouseId", to_branch_id AS "ToBranchId",
       to_warehouse_id AS "ToWarehouseId", transit_warehouse_id AS "TransitWarehouseId",
       document_no AS "DocumentNo", kind AS "Kind", status AS "Status", note AS "Note",
       CAST(shipped_at AS TEXT) AS "ShippedAt", CAST(received_at AS TEXT) AS "ReceivedAt",
       CAST(cancelled_at AS TEXT) AS "CancelledAt", row_version AS "RowVersion",
       CAST(created_at AS TEXT) AS "CreatedAt"
  FROM stock_transfers
 WHERE id=@Id AND tenant_id=@TenantId
   AND (branch_id=@BranchId OR to_branch_id=@BranchId)
""", new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));

    /// <summary>
    /// Loads a document's lines ordered by line_no. The inner join with products supplies the name
    /// used in stock error messages. A List is returned so receiving can update ReceivedQuantity on
    /// the same objects that go into the event.
    /// </summary>
    private static async Task<List<StockTransferLineRow>> LoadLinesAsync(IDbConnection conn, IDbTransaction? tx, string transferId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<StockTransferLineRow>(new CommandDefinition("""
SELECT l.id AS "Id", l.line_no AS "LineNo", l.product_id AS "ProductId",
       l.variant_id AS "VariantId", p.name AS "ProductName", l.quantity AS "Quantity",
       l.received_quantity AS "ReceivedQuantity", l.unit AS "Unit", l.unit_cost AS "UnitCost"
  FROM stock_transfer_lines l
  JOIN products p ON p.id=l.product_id
 WHERE l.transfer_id=@TransferId
 ORDER BY l.line_no
""", new { TransferId = transferId }, tx, cancellationToken: ct));
        // Materialised so callers can read Count and iterate more than once.
        return rows.ToList();
    }

    /// <summary>Verilen şubedeki silinmemiş depoyu <paramref name="tx"/> içinde yükler.</summary>
    private static Task<WarehouseAdminRow?> LoadWarehouseAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string id, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<WarehouseAdminRow>(new CommandDefinition("""
SELECT id AS "Id", code AS "Code", name AS "Name", warehouse_type AS "WarehouseType",
       address AS "Address", sort_order AS "SortOrder", is_default AS "IsDefault",
       is_active AS "IsActive", row_version AS "RowVersion"
  FROM warehouses
 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
""", new { Id = id, TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));

    /// <summary>Bu şubenin "Yolda (transfer)" (TRANSIT) sanal deposu — yoksa
    /// oluşturulur ve depo olayı outbox'a yazılır.</summary>
    private static async Task<string> EnsureTransitWarehouseAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string branchId, DateTimeOffset now, CancellationToken ct)
    {
        // The tenant comes from the caller's scope, while the branch is passed in; ship passes the
        // document's sender branch.
        var tenantId = scope.TenantId;
        // The transit warehouse is identified by VIRTUAL type plus the TRANSIT code among
        // non-deleted warehouses of the branch.
        var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT id FROM warehouses
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_type='VIRTUAL'
   AND code='TRANSIT' AND deleted_at IS NULL
""", new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        // An existing transit warehouse is reused, so repeated shipments share one per branch.
        if (existing is not null) return existing;

        // A new transit warehouse is active, not default, and gets sort order 9000, all inside the
        // caller's transaction.
        var id = Ulid.NewUlid(now);
        await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO warehouses
 (id, tenant_id, branch_id, code, name, is_default, created_at, updated_at, row_version,
  warehouse_type, is_active, sort_order)
VALUES
 (@Id, @TenantId, @BranchId, 'TRANSIT', 'Yolda (transfer)', 0, @Now, @Now, 1, 'VIRTUAL', 1, 9000)
""", new
        {
            Id = id, TenantId = tenantId, BranchId = branchId, Now = now,
        }, tx, cancellationToken: ct));

        // The warehouse creation is also put into the outbox, so the synced side learns of the
        // warehouse before transfers refer to it.
        await Drabeno.LocalCore.CloudSync.Outbox.DepoPayloads.EmitWarehouseUpsertedAsync(
            conn, tx, dialect, tenantId, branchId, scope.TerminalId, id, now, ct);
        // Returns the new id, which ship stores on the document as transit_warehouse_id.
        return id;
    }

    /// <summary>Yardımcı: belirli depo+ürün+varyant snapshot miktarı (snapshot
    /// yoksa 0) — eksik stok denetimi için.</summary>
    private static async Task<long> StockQuantityAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string warehouseId, string productId, string variantId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<long?>(new CommandDefinition("""
SELECT quantity FROM stock_snapshots
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId
   AND product_id=@ProductId AND variant_id=@VariantId
""", new { TenantId = tenantId, BranchId = branchId, WarehouseId = warehouseId, ProductId = productId, VariantId = variantId }, tx, cancellationToken: ct)) ?? 0;

    /// <summary>
    /// Belgeyi SHIPPED'e geçirir — her satır için kaynak depodaki yeterli stok
    /// denetlenir, sonra kaynakta OUT, yolda deposunda IN hareketi aynı
    /// transaction'da işlenir.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> ShipAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Same shape as CreateAsync: validate the id, open a Serializable transaction, run the
        // core method, then commit or roll back.
        if (!IsPersistedId(id)) return Invalid("Belge kimliği geçersiz.", "INVALID_TRANSFER_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Passes null as the expected version, so no version check applies to HTTP calls.
            var result = await ShipTransferCoreAsync(conn, tx, dialect, scope, id, null, now, ct);
            if (!result.Success) return Rollback(tx, InventoryCoreHttp.Map(result.Failure));
            tx.Commit();
            // Only the resulting status is returned; movement ids stay internal.
            return Results.Ok(new { ok = true, status = result.Value!.Status });
        }
        catch
        {
            // Rollback on exception undoes any movements and snapshot changes already written for
            // earlier lines.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Ships a DRAFT document. For each line it checks the source snapshot, then writes a pair of
    /// movements: out of the source and into the sender branch's transit warehouse. Finally it
    /// flips the status to SHIPPED, records the transit id, and writes the audit row and the outbox
    /// event.
    /// </summary>
    internal static async Task<InventoryCoreResult<StockTransferTransition>> ShipTransferCoreAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string id, long? expectedVersion, DateTimeOffset now, CancellationToken ct)
    {
        // Repeats the id check because this method can be called without going through ShipAsync.
        if (!IsPersistedId(id)) return InventoryCoreFailure.Invalid("Belge kimliği geçersiz.", "INVALID_TRANSFER_ID");

        // The load accepts sender or receiver branches, so a null here means the document is
        // outside the tenant or not visible to the caller's branch.
        var transfer = await LoadTransferAsync(conn, tx, scope, id, ct);
        if (transfer is null) return TransferNotFound();
        // When expectedVersion is set, the stored version must match; callers passing null skip
        // this check.
        var versionError = InventoryCoreHttp.CheckVersion(expectedVersion, transfer.RowVersion, TransferLabel);
        if (versionError is not null) return versionError;
        // Only the branch that created the document may ship it; the receiving branch gets 403
        // with TRANSFER_NOT_SENDER.
        if (!string.Equals(transfer.BranchId, scope.BranchId, StringComparison.Ordinal))
            return InventoryCoreFailure.Forbidden("Bu belgeyi yalnızca sevk eden şube gönderebilir.", "TRANSFER_NOT_SENDER");
        // Any status other than DRAFT, including SHIPPED on a repeated request, returns Conflict
        // without writing.
        if (transfer.Status != "DRAFT")
            return InventoryCoreFailure.Conflict($"Belge durumu sevke uygun değil ({transfer.Status}).", "TRANSFER_INVALID_STATUS");

        var lines = await LoadLinesAsync(conn, tx, id, ct);
        // A document whose lines are all missing is refused, so a shipment never moves zero stock.
        if (lines.Count == 0) return InventoryCoreFailure.Invalid("Belgede satır yok.", "TRANSFER_EMPTY");

        // Looked up or created in the sender branch, inside this transaction.
        var transitId = await EnsureTransitWarehouseAsync(conn, tx, dialect, scope, transfer.BranchId, now, ct);
        var movementType = MovementTypeFor(transfer.Kind);
        // Sized for two movements per line, the out leg and the in leg.
        var movementIds = new List<string>(lines.Count * 2);
        foreach (var line in lines)
        {
            // Reads the source snapshot for this product and variant; a missing snapshot counts as
            // 0. Example: snapshot 5 and line quantity 8 gives INSUFFICIENT_STOCK. Movements
            // already written for earlier lines are then discarded by the caller's rollback.
            var available = await StockQuantityAsync(conn, tx, scope.TenantId, transfer.BranchId, transfer.FromWarehouseId, line.ProductId, line.VariantId, ct);
            if (available < line.Quantity)
                return InventoryCoreFailure.Conflict($"'{line.ProductName}' için kaynak depoda yeterli stok yok.", "INSUFFICIENT_STOCK");

            // The source leg is negative and booked under the sender branch; the note carries the
            // document number.
            movementIds.Add(await AppendMovementAsync(conn, tx, dialect, scope, now, ct,
                branchId: transfer.BranchId, warehouseId: transfer.FromWarehouseId, line,
                quantity: -line.Quantity, movementType, transferId: id, leg: "SHIP_OUT",
                $"Transfer {transfer.DocumentNo} — sevk"));
            // The matching positive leg goes into the transit warehouse, also under the sender
            // branch, so the branch's total stock is unchanged until receipt.
            movementIds.Add(await AppendMovementAsync(conn, tx, dialect, scope, now, ct,
                branchId: transfer.BranchId, warehouseId: transitId, line,
                quantity: line.Quantity, movementType, transferId: id, leg: "SHIP_IN",
                $"Transfer {transfer.DocumentNo} — yolda"));
        }

        // The WHERE clause repeats the DRAFT condition and increments row_version by one in the
        // same statement.
        const string updateSql = """
UPDATE stock_transfers
   SET status='SHIPPED', shipped_at=@Now, shipped_by=@UserId, transit_warehouse_id=@TransitId,
       updated_at=@Now, row_version=row_version+1
 WHERE id=@Id AND tenant_id=@TenantId AND status='DRAFT'
""";
        await conn.ExecuteAsync(new CommandDefinition(updateSql,
            new { Id = id, TenantId = scope.TenantId, UserId = scope.UserId, TransitId = transitId, Now = now }, tx, cancellationToken: ct));

        // The audit records the status change along with the transit warehouse and line count.
        await WriteAuditAsync(conn, tx, dialect, scope, "TRANSFER_SHIPPED", id, new { status = "DRAFT" },
            new { status = "SHIPPED", transitWarehouseId = transitId, lineCount = lines.Count }, now, ct);

        // The document was loaded before the update, so the transit id is set in memory for the
        // event payload to carry it.
        transfer.TransitWarehouseId = transitId;
        // The event version is RowVersion+1, matching the increment just written.
        await EmitTransferEventAsync(conn, tx, dialect, scope, "StockTransferShipped", transfer,
            "SHIPPED", lines, movementIds, now, ct);

        // Reports the incremented version, the line count, zero shortfalls and every movement id
        // written.
        return InventoryCoreResult<StockTransferTransition>.Ok(new StockTransferTransition(id, "SHIPPED", transfer.RowVersion + 1, lines.Count, 0, movementIds));
    }

    /// <summary>
    /// Belgeyi RECEIVED'a geçirir — kabul edilen miktar yolda deposundan düşülüp
    /// hedef depoya girer; sevk edilenden az kabul edilirse aradaki fark yolda
    /// deposundan ayrı bir LOSS hareketiyle düşülür ve denetime yazılır.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> ReceiveAsync(
        string id, ReceiveStockTransferRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Same handler shape as ship. The request body carries per-line received quantities and an
        // optional note.
        if (!IsPersistedId(id)) return Invalid("Belge kimliği geçersiz.", "INVALID_TRANSFER_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Passes a null expected version, as the other handlers do.
            var result = await ReceiveTransferCoreAsync(conn, tx, dialect, scope, id, request, null, now, ct);
            if (!result.Success) return Rollback(tx, InventoryCoreHttp.Map(result.Failure));
            tx.Commit();
            // The response also returns how many lines were received short.
            return Results.Ok(new { ok = true, status = result.Value!.Status, shortfallLines = result.Value.ShortfallLines });
        }
        catch
        {
            // Rollback on exception discards partial movements and received-quantity updates.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Receives a SHIPPED document. For each line it takes the received quantity, moves it from
    /// transit to the target warehouse, and books any remainder as a LOSS out of transit. It then
    /// saves the received quantity and marks the document RECEIVED.
    /// </summary>
    internal static async Task<InventoryCoreResult<StockTransferTransition>> ReceiveTransferCoreAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string id, ReceiveStockTransferRequest? request, long? expectedVersion, DateTimeOffset now, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return InventoryCoreFailure.Invalid("Belge kimliği geçersiz.", "INVALID_TRANSFER_ID");

        var transfer = await LoadTransferAsync(conn, tx, scope, id, ct);
        if (transfer is null) return TransferNotFound();
        var versionError = InventoryCoreHttp.CheckVersion(expectedVersion, transfer.RowVersion, TransferLabel);
        if (versionError is not null) return versionError;
        // Only the target branch may receive. For WAREHOUSE transfers, the target branch is the
        // sender branch itself.
        if (!string.Equals(transfer.ToBranchId, scope.BranchId, StringComparison.Ordinal))
            return InventoryCoreFailure.Forbidden("Bu belgeyi yalnızca hedef şube kabul edebilir.", "TRANSFER_NOT_RECEIVER");
        // Only SHIPPED documents can be received, so a repeated receive returns Conflict.
        if (transfer.Status != "SHIPPED")
            return InventoryCoreFailure.Conflict($"Belge durumu kabule uygun değil ({transfer.Status}).", "TRANSFER_INVALID_STATUS");
        // Without a transit warehouse there is nothing to move stock out of, so the document is
        // refused.
        if (transfer.TransitWarehouseId is null)
            return InventoryCoreFailure.Conflict("Belgede 'yolda' deposu yok.", "TRANSFER_NO_TRANSIT");

        var lines = await LoadLinesAsync(conn, tx, id, ct);
        // Maps line id to received quantity, skipping entries with a blank LineId. A duplicate
        // LineId makes ToDictionary throw, which the handler turns into rollback and rethrow. Ids
        // that match no line are ignored.
        var received = (request?.Lines ?? []).Where(l => Normalize(l.LineId) is not null)
            .ToDictionary(l => Normalize(l.LineId)!, l => l.ReceivedQuantity, StringComparer.Ordinal);

        // Received legs use the same movement type as shipping; only the shortfall leg uses LOSS.
        var movementType = MovementTypeFor(transfer.Kind);
        var shortfalls = 0;
        var movementIds = new List<string>(lines.Count * 3);
        foreach (var line in lines)
        {
            // A missing entry, or one with a null quantity, means the full shipped quantity.
            // Example: shipped 10, request 7 gives 7; no entry gives 10.
            var got = received.TryGetValue(line.Id, out var given) && given.HasValue ? given.Value : line.Quantity;
            // The received quantity must be in 0..shipped. Receiving more than was shipped, or a
            // negative amount, is refused before this line writes anything.
            if (got < 0 || got > line.Quantity)
                return InventoryCoreFailure.Invalid($"'{line.ProductName}' için kabul miktarı 0 ile sevk edilen miktar arasında olmalıdır.", "INVALID_RECEIVED_QUANTITY");

            // A zero receipt writes no transfer legs; the whole quantity then becomes shortfall.
            if (got > 0)
            {
                // The out leg from transit is booked under the sender branch, because the transit
                // warehouse belongs to that branch.
                movementIds.Add(await AppendMovementAsync(conn, tx, dialect, scope, now, ct,
                    branchId: transfer.BranchId, warehouseId: transfer.TransitWarehouseId, line,
                    quantity: -got, movementType, transferId: id, leg: "RECV_OUT",
                    $"Transfer {transfer.DocumentNo} — kabul"));
                // The in leg to the target warehouse is booked under the target branch.
                movementIds.Add(await AppendMovementAsync(conn, tx, dialect, scope, now, ct,
                    branchId: transfer.ToBranchId, warehouseId: transfer.ToWarehouseId, line,
                    quantity: got, movementType, transferId: id, leg: "RECV_IN",
                    $"Transfer {transfer.DocumentNo} — kabul"));
            }

            // Example: shipped 10, received 7 gives a shortfall of 3 and a LOSS of -3 from
            // transit. Transit nets 10 - 7 - 3 = 0 for this line.
            var shortfall = line.Quantity - got;
            if (shortfall > 0)
            {
                // Counts lines received short, not the total missing quantity.
                shortfalls++;
                movementIds.Add(await AppendMovementAsync(conn, tx, dialect, scope, now, ct,
                    branchId: transfer.BranchId, warehouseId: transfer.TransitWarehouseId, line,
                    quantity: -shortfall, "LOSS", transferId: id, leg: "RECV_SHORT",
                    $"Transfer {transfer.DocumentNo} — eksik kabul (fark)"));
            }

            // Stores the received quantity for every line, including full receipts.
            await conn.ExecuteAsync(new CommandDefinition("""
UPDATE stock_transfer_lines SET received_quantity=@Received WHERE id=@Id
""", new { Received = got, Id = line.Id }, tx, cancellationToken: ct));
            // Also updated in memory so the outbox event carries the received quantities.
            line.ReceivedQuantity = got;
        }

        // Guarded by status SHIPPED, and row_version is incremented in the same statement.
        const string updateSql = """
UPDATE stock_transfers
   SET status='RECEIVED', received_at=@Now, received_by=@UserId,
       updated_at=@Now, row_version=row_version+1
 WHERE id=@Id AND tenant_id=@TenantId AND status='SHIPPED'
""";
        await conn.ExecuteAsync(new CommandDefinition(updateSql,
            new { Id = id, TenantId = scope.TenantId, UserId = scope.UserId, Now = now }, tx, cancellationToken: ct));

        // The audit stores the shortfall line count and the request's normalized note.
        await WriteAuditAsync(conn, tx, dialect, scope, "TRANSFER_RECEIVED", id, new { status = "SHIPPED" },
            new { status = "RECEIVED", shortfallLines = shortfalls, note = Normalize(request?.Note) }, now, ct);

        // The event payload includes the per-line received quantities and every movement id,
        // including LOSS legs.
        await EmitTransferEventAsync(conn, tx, dialect, scope, "StockTransferReceived", transfer,
            "RECEIVED", lines, movementIds, now, ct);

        // Reports the new version, the line count and the shortfall count.
        return InventoryCoreResult<StockTransferTransition>.Ok(new StockTransferTransition(id, "RECEIVED", transfer.RowVersion + 1, lines.Count, shortfalls, movementIds));
    }

    /// <summary>
    /// Belgeyi CANCELLED'a geçirir — DRAFT belge yalnızca durumunu değiştirir
    /// (stok hiç oynamamıştır); SHIPPED belgede yolda deposundaki stok
    /// kaynağa geri IN edilir. RECEIVED belge geri döndürülemez — düzeltme
    /// ters yönde yeni bir transfer belgesiyle yapılır.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> CancelAsync(
        string id, CancelStockTransferRequest? request, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Same handler shape. The optional body supplies a reason that goes into the audit.
        if (!IsPersistedId(id)) return Invalid("Belge kimliği geçersiz.", "INVALID_TRANSFER_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Null expected version, as in the other handlers.
            var result = await CancelTransferCoreAsync(conn, tx, dialect, scope, id, request, null, now, ct);
            if (!result.Success) return Rollback(tx, InventoryCoreHttp.Map(result.Failure));
            tx.Commit();
            return Results.Ok(new { ok = true, status = result.Value!.Status });
        }
        catch
        {
            // Rollback on exception discards any return movements already written.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Cancels a DRAFT or SHIPPED document. A shipped document first has each line moved from
    /// transit back to the source warehouse. The status then becomes CANCELLED, and the audit row
    /// and the event follow.
    /// </summary>
    internal static async Task<InventoryCoreResult<StockTransferTransition>> CancelTransferCoreAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string id, CancelStockTransferRequest? request, long? expectedVersion, DateTimeOffset now, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return InventoryCoreFailure.Invalid("Belge kimliği geçersiz.", "INVALID_TRANSFER_ID");

        var transfer = await LoadTransferAsync(conn, tx, scope, id, ct);
        if (transfer is null) return TransferNotFound();
        var versionError = InventoryCoreHttp.CheckVersion(expectedVersion, transfer.RowVersion, TransferLabel);
        if (versionError is not null) return versionError;
        // Only the sender branch may cancel; the receiving branch gets 403.
        if (!string.Equals(transfer.BranchId, scope.BranchId, StringComparison.Ordinal))
            return InventoryCoreFailure.Forbidden("Bu belgeyi yalnızca sevk eden şube iptal edebilir.", "TRANSFER_NOT_SENDER");
        // RECEIVED is final; the message tells the user to correct it with a reverse transfer.
        if (transfer.Status == "RECEIVED")
            return InventoryCoreFailure.Conflict("Kabul edilmiş belge iptal edilemez; düzeltme ters yönde yeni bir transferle yapılır.", "TRANSFER_ALREADY_RECEIVED");
        // A repeated cancel returns Conflict instead of writing a second audit row and event.
        if (transfer.Status == "CANCELLED")
            return InventoryCoreFailure.Conflict("Belge zaten iptal edilmiş.", "TRANSFER_ALREADY_CANCELLED");

        // Lines are loaded for DRAFT documents too, because the event payload lists them.
        var lines = await LoadLinesAsync(conn, tx, id, ct);
        var movementIds = new List<string>(lines.Count * 2);

        // A DRAFT document never moved stock, so only a SHIPPED document with a transit warehouse
        // gets return movements.
        if (transfer.Status == "SHIPPED" && transfer.TransitWarehouseId is not null)
        {
            var movementType = MovementTypeFor(transfer.Kind);
            foreach (var line in lines)
            {
                // The full shipped quantity leaves transit; received quantities play no part
                // because the document is not RECEIVED.
                movementIds.Add(await AppendMovementAsync(conn, tx, dialect, scope, now, ct,
                    branchId: transfer.BranchId, warehouseId: transfer.TransitWarehouseId, line,
                    quantity: -line.Quantity, movementType, transferId: id, leg: "CANCEL_OUT",
                    $"Transfer {transfer.DocumentNo} — iptal"));
                // The same quantity returns to the source warehouse under the sender branch,
                // restoring the stock that shipping removed.
                movementIds.Add(await AppendMovementAsync(conn, tx, dialect, scope, now, ct,
                    branchId: transfer.BranchId, warehouseId: transfer.FromWarehouseId, line,
                    quantity: line.Quantity, movementType, transferId: id, leg: "CANCEL_IN",
                    $"Transfer {transfer.DocumentNo} — iptal (iade)"));
            }
        }

        // The WHERE clause accepts both cancellable states, matching the checks above.
        const string updateSql = """
UPDATE stock_transfers
   SET status='CANCELLED', cancelled_at=@Now, cancelled_by=@UserId,
       updated_at=@Now, row_version=row_version+1
 WHERE id=@Id AND tenant_id=@TenantId AND status IN ('DRAFT','SHIPPED')
""";
        await conn.ExecuteAsync(new CommandDefinition(updateSql,
            new { Id = id, TenantId = scope.TenantId, UserId = scope.UserId, Now = now }, tx, cancellationToken: ct));

        // The audit old value keeps the status the document had before cancelling.
        await WriteAuditAsync(conn, tx, dialect, scope, "TRANSFER_CANCELLED", id, new { status = transfer.Status },
            new { status = "CANCELLED", note = Normalize(request?.Reason) }, now, ct);

        await EmitTransferEventAsync(conn, tx, dialect, scope, "StockTransferCancelled", transfer,
            "CANCELLED", lines, movementIds, now, ct);

        // Cancellation reports zero shortfalls and any return movement ids.
        return InventoryCoreResult<StockTransferTransition>.Ok(new StockTransferTransition(id, "CANCELLED", transfer.RowVersion + 1, lines.Count, 0, movementIds));
    }

    /// <summary>
    /// Shared not-found failure for the core methods; the code matches the HTTP NotFound helper.
    /// </summary>
    private static InventoryCoreFailure TransferNotFound() =>
        InventoryCoreFailure.NotFound("Transfer belgesi bulunamadı.", "TRANSFER_NOT_FOUND");

    /// <summary>
    /// Any kind other than BRANCH, including WAREHOUSE, gives WAREHOUSE_TRANSFER.
    /// </summary>
    private static string MovementTypeFor(string kind) =>
        string.Equals(kind, "BRANCH", StringComparison.Ordinal)
            ? "BRANCH_TRANSFER"
            : "WAREHOUSE_TRANSFER";

    /// <summary>
    /// The four states accepted by the list filter; the comparison is exact, so callers uppercase
    /// first.
    /// </summary>
    private static bool IsKnownStatus(string value) => value is "DRAFT"
        or "SHIPPED" or "RECEIVED" or "CANCELLED";

    /// <summary>Belgenin güncel durumunu, satırlarını ve bu geçişte yazılan
    /// hareket kimliklerini cloud-sync outbox'una olay olarak yazar.</summary>
    private static Task EmitTransferEventAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string eventType, StockTransferRow transfer, string status, IReadOnlyList<StockTransferLineRow> lines, IReadOnlyList<string> movementIds, DateTimeOffset now, CancellationToken ct) =>
        MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "StockTransfer", transfer.Id, eventType, transfer.RowVersion + 1, new
            {
                id = transfer.Id, kind = transfer.Kind, originBranchId = transfer.BranchId,
                fromWarehouseId = transfer.FromWarehouseId, toBranchId = transfer.ToBranchId,
                toWarehouseId = transfer.ToWarehouseId, transitWarehouseId = transfer.TransitWarehouseId,
                documentNo = transfer.DocumentNo, status,
                lines = lines.Select(l => new
                {
                    id = l.Id, productId = l.ProductId, variantId = l.VariantId, quantity = l.Quantity,
                    receivedQuantity = l.ReceivedQuantity, unitCost = l.UnitCost,
                }).ToArray(),
                updatedBy = scope.UserId, updatedAt = now, movementIds = movementIds,
            }, now, ct);

    /// <summary>Stok hareketini yazar, hareket olayını outbox'a alır ve depo
    /// snapshot'ını günceller; hareket kimliğini döndürür.</summary>
    private static async Task<string> AppendMovementAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct,
        string branchId, string warehouseId, StockTransferLineRow line, long quantity, string movementType, string transferId, string leg, string note)
    {
        // Each movement gets its own ULID from the shared timestamp and is returned to the caller
        // for the event payload.
        var movementId = Ulid.NewUlid(now);
        // Cost is the unit cost times the absolute quantity, then divided by 1000 in integer
        // arithmetic. For example, quantity -2500 at unit cost 400 gives 400 * 2500 / 1000 = 1000.
        // checked makes an overflow throw instead of wrapping.
        var totalCost = checked(line.UnitCost * Math.Abs(quantity) / 1000);

        // Movements point back to the transfer through document_id with document type TRANSFER.
        const string insertMovement = """
INSERT INTO stock_movements
 (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
  unit_cost, total_cost, document_id, document_type, user_id, terminal_id, source_event_id,
  note, occurred_at, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @MovementType, @Quantity, @Unit,
  @UnitCost, @TotalCost, @DocumentId, 'TRANSFER', @UserId, @TerminalId, @SourceEventId,
  @Note, @Now, @Now)
""";
        // The source event id is transferId:lineId:leg, so each leg of each line has a distinct
        // key. Example: shipping one line writes one SHIP_OUT key and one SHIP_IN key.
        await conn.ExecuteAsync(new CommandDefinition(insertMovement, new
        {
            Id = movementId, scope.TenantId, BranchId = branchId, WarehouseId = warehouseId,
            ProductId = line.ProductId, VariantId = line.VariantId, MovementType = movementType,
            Quantity = quantity, line.Unit, UnitCost = line.UnitCost, TotalCost = totalCost,
            DocumentId = transferId, scope.UserId, scope.TerminalId,
            SourceEventId = $"{transferId}:{line.Id}:{leg}",
            Note = note, Now = now,
        }, tx, cancellationToken: ct));

        // The movement is also put into the outbox with the same source id and the leg name,
        // carrying the line's product name and cost.
        await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, branchId, scope.TerminalId,
            new StockMovementEvents.Movement(movementId, warehouseId,
                line.ProductId, line.VariantId, line.ProductName, movementType,
                quantity, line.Unit, line.UnitCost, totalCost,
                transferId, "TRANSFER", null,
                null, null, null, $"{transferId}:{line.Id}:{leg}",
                null, leg, note, scope.UserId), now, ct);

        // Applies the signed quantity as a delta to the snapshot of this branch, warehouse,
        // product and variant, using the dialect's upsert SQL.
        await conn.ExecuteAsync(new CommandDefinition(dialect.UpsertStockSnapshot,
            new { scope.TenantId, BranchId = branchId, WarehouseId = warehouseId, ProductId = line.ProductId, VariantId = line.VariantId, Delta = quantity, MovementId = movementId, Now = now },
            tx, cancellationToken: ct));
        // The id returned is the same one written to the movement row and the outbox event.
        return movementId;
    }

    /// <summary>
    /// Writes one audit_logs row for a transfer transition, with old and new values serialized to
    /// JSON.
    /// </summary>
    private static async Task WriteAuditAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string action, string entityId, object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        // A null value stays null instead of becoming the JSON text "null".
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // Postgres gets an explicit cast to jsonb; other dialects receive the JSON as plain text.
        var oldCast = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newCast = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // Only the fixed cast fragments are interpolated into the SQL; the values travel as
        // parameters.
        var sql = $"""
INSERT INTO audit_logs
 (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
  old_value, new_value, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'stock_transfer', @EntityId,
  {oldCast}, {newCast}, @Now)
""";
        // Each audit row gets a fresh ULID; scope supplies tenant, branch, terminal and user.
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId,
            scope.UserId, Action = action, EntityId = entityId, OldValue = oldJson, NewValue = newJson, Now = now,
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Trims the value and turns null, empty or whitespace-only text into null. Example: " A1 "
    /// gives "A1", and "  " gives null.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// True only for exactly 26 ASCII letters or digits. Null, a hyphenated value or a 25-character
    /// value all fail.
    /// </summary>
    private static bool IsPersistedId(string? value) => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// 400 with an error message and a machine-readable code, the body shape shared by all helpers
    /// here.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult Invalid(string message, string code) => Results.BadRequest(new { error = message, code });
    private static Microsoft.AspNetCore.Http.IResult Conflict(string message, string code) => Results.Conflict(new { error = message, code });
    /// <summary>
    /// Returns 403 through Results.Json so the response can carry the same error body.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult Forbidden(string message, string code) => Results.Json(new { error = message, code }, statusCode: 403);
    private static Microsoft.AspNetCore.Http.IResult NotFound() => Results.NotFound(new { error = "Transfer belgesi bulunamadı.", code = "TRANSFER_NOT_FOUND" });
    /// <summary>
    /// Rolls back before returning a failure result, so partial writes do not wait for disposal of
    /// the transaction.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult Rollback(IDbTransaction tx, Microsoft.AspNetCore.Http.IResult result) { tx.Rollback(); return result; }
}
