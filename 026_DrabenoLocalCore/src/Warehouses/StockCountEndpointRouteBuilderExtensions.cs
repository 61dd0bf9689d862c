/*
 * Runs the stock-count lifecycle for one warehouse. A count is created as DRAFT, then frozen: it
 * becomes FROZEN and gets one line per in-scope product, each holding the expected quantity and
 * unit cost at that moment. Counted quantities are saved while FROZEN. The count is APPROVED once
 * every line has a count, then APPLIED, which turns each non-zero variance into a COUNT_ADJUST
 * movement and a snapshot delta. The HTTP handlers open a connection and a serializable
 * transaction, call the matching *CoreAsync method, then commit or roll back. Creation and every
 * status change write an audit row and emit a sync event inside that same transaction.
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
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Minimal-API endpoints plus transport-free core methods. The core methods take a caller-owned
/// connection and transaction and return InventoryCoreResult failures instead of HTTP responses.
/// </summary>
public static class StockCountEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Passed to InventoryCoreHttp.CheckVersion, which uses it when a row_version mismatch is
    /// reported.
    /// </summary>
    private const string CountLabel = "Sayım oturumu";
    /// <summary>
    /// One cap used in three places: the product-list size at create, the number of lines generated
    /// at freeze, and the number of entries in one save request.
    /// </summary>
    private const int MaxLines = 5000;
    /// <summary>
    /// Inclusive upper bound on a counted quantity accepted by SaveEntriesAsync. Values outside
    /// 0..MaxQuantityScaled reject the whole batch.
    /// </summary>
    private const long MaxQuantityScaled = 100_000_000_000_000L;

    /// <summary>
    /// Validates the request, returns the existing count for a repeated idempotency key or id, then
    /// checks the warehouse and that no count is open. Only then does it insert a DRAFT header with
    /// row_version 1. Writes happen only after every check passes, so a failure here leaves nothing
    /// to undo.
    /// </summary>
    internal static async Task<InventoryCoreResult<StockCountCreated>> CreateCountCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string countId,
        string idempotencyKey, CreateStockCountRequest request, DateTimeOffset now, CancellationToken ct)
    {
        var warehouseId = Normalize(request.WarehouseId);
        // A missing or blank scope kind becomes FULL. Input is upper-cased, so "category" is
        // accepted as CATEGORY.
        var scopeKind = Normalize(request.ScopeKind)?.ToUpperInvariant() ?? "FULL";
        var scopeRef = Normalize(request.ScopeRef);
        var note = Normalize(request.Note);
        // Ids are trimmed, blanks dropped and duplicates removed by ordinal comparison. For
        // example, ["p1", " p1 ", "  "] becomes ["p1"].
        var productIds = (request.ProductIds ?? [])
            .Select(Normalize).Where(x => x != null).Select(x => x!).Distinct(StringComparer.Ordinal).ToList();

        if (!IsPersistedId(warehouseId))
            return InventoryCoreFailure.Invalid("Depo geçersiz.", "INVALID_WAREHOUSE_ID");
        if (!StockCountScopeKind.IsKnown(scopeKind))
            return InventoryCoreFailure.Invalid("Sayım kapsamı geçersiz.", "INVALID_SCOPE_KIND");
        // CATEGORY needs a 26-character id as scope ref, while SHELF only needs some non-blank
        // text, because shelf codes are free-form.
        if (scopeKind == "CATEGORY" && !IsPersistedId(scopeRef))
            return InventoryCoreFailure.Invalid("Kategori kapsamında kategori kimliği zorunludur.", "INVALID_SCOPE_REF");
        if (scopeKind == "SHELF" && scopeRef is null)
            return InventoryCoreFailure.Invalid("Raf kapsamında raf kodu zorunludur.", "INVALID_SCOPE_REF");
        if (scopeKind == "PRODUCT_LIST" && productIds.Count == 0)
            return InventoryCoreFailure.Invalid("Ürün listesi kapsamında en az bir ürün seçilmelidir.", "INVALID_SCOPE_PRODUCTS");
        // This limit applies whatever the scope kind, even when the list is not used by that kind.
        if (productIds.Count > MaxLines)
            return InventoryCoreFailure.Invalid($"En fazla {MaxLines} ürün sayılabilir.", "TOO_MANY_LINES");
        if (note?.Length > 500)
            return InventoryCoreFailure.Invalid("Not 500 karakteri geçemez.", "INVALID_NOTE");

        // The idempotency lookup matches on either the key or the proposed id within the tenant.
        // If both match different rows, the oldest by created_at wins. A hit returns that row's
        // stored status and version with Duplicate=true and writes nothing.
        var existing = await conn.QuerySingleOrDefaultAsync<ExistingCountRow>(new CommandDefinition(
            """
            SELECT id AS "Id", document_no AS "DocumentNo", status AS "Status", row_version AS "RowVersion"
              FROM stock_counts
             WHERE tenant_id=@TenantId AND (idempotency_key=@Key OR id=@Id)
             ORDER BY created_at, id LIMIT 1
            """, new { scope.TenantId, Key = idempotencyKey, Id = countId }, tx, cancellationToken: ct));
        if (existing is not null)
            return InventoryCoreResult<StockCountCreated>.Ok(
                new StockCountCreated(existing.Id, existing.DocumentNo, existing.Status, true, existing.RowVersion));

        // The warehouse must belong to the caller's tenant and branch, be active, not deleted and
        // not of type VIRTUAL. Otherwise the caller gets WAREHOUSE_NOT_FOUND rather than a
        // validation error.
        var warehouseExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(1) FROM warehouses\r\n WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId\r\n   AND is_active=1 AND warehouse_type<>'VIRTUAL' AND deleted_at IS NULL",
            new { Id = warehouseId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (warehouseExists == 0)
            return InventoryCoreFailure.NotFound("Depo bulunamadı.", "WAREHOUSE_NOT_FOUND");

        // Only one open count is allowed per warehouse. DRAFT, FROZEN, APPROVED and
        // LOCKED_NO_LICENSE block a new one; APPLIED and CANCELLED do not.
        var open = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(1) FROM stock_counts\r\n WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId\r\n   AND status IN ('DRAFT','FROZEN','APPROVED','LOCKED_NO_LICENSE')",
            new { scope.TenantId, scope.BranchId, WarehouseId = warehouseId }, tx, cancellationToken: ct));
        if (open > 0)
            return InventoryCoreFailure.Conflict("Bu depoda zaten açık bir sayım oturumu var.", "COUNT_ALREADY_OPEN");

        var documentNo = await NextDocumentNoAsync(conn, tx, scope, ct);
        // For PRODUCT_LIST the ids are stored comma-joined in scope_ref, and FreezeCountCoreAsync
        // splits them back out. For example, ids A and B are stored as "A,B". Other kinds store
        // the normalized scope ref as given.
        var scopeRefValue = scopeKind == "PRODUCT_LIST" ? string.Join(',', productIds) : scopeRef;
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO stock_counts
             (id, tenant_id, branch_id, warehouse_id, document_no, status, scope_kind, scope_ref,
              note, created_by, idempotency_key, created_at, updated_at, row_version)
            VALUES
             (@Id, @TenantId, @BranchId, @WarehouseId, @DocumentNo, 'DRAFT', @ScopeKind, @ScopeRef,
              @Note, @UserId, @Key, @Now, @Now, 1)
            """, new
        {
            Id = countId, scope.TenantId, scope.BranchId, WarehouseId = warehouseId, DocumentNo = documentNo,
            ScopeKind = scopeKind, ScopeRef = scopeRefValue, Note = note, scope.UserId, Key = idempotencyKey, Now = now
        }, tx, cancellationToken: ct));
        // The audit row has no old value, because the count did not exist before.
        await WriteAuditAsync(conn, tx, dialect, scope, "COUNT_CREATED", countId, null,
            new { documentNo, warehouseId, scopeKind }, now, ct);
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "StockCount", countId, "StockCountCreated", 1, new
            {
                id = countId, warehouseId, documentNo, scopeKind, scopeRef = scopeRefValue, status = "DRAFT",
                note, productCount = productIds.Count, createdBy = scope.UserId, createdAt = now
            }, now, ct);
        // The version 1 returned here matches the row_version written by the INSERT above.
        return InventoryCoreResult<StockCountCreated>.Ok(new StockCountCreated(countId, documentNo, "DRAFT", false, 1));
    }

    /// <summary>
    /// Moves a DRAFT count to FROZEN by generating its lines from the current product catalogue and
    /// stock snapshots. It can insert lines and then return a failure, such as TOO_MANY_LINES, so
    /// the caller must roll back the transaction on failure.
    /// </summary>
    internal static async Task<InventoryCoreResult<StockCountTransition>> FreezeCountCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string id,
        long? expectedVersion, DateTimeOffset now, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return InventoryCoreFailure.Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        var count = await LoadCountAsync(conn, tx, scope, id, ct);
        if (count is null) return CountNotFound();
        var versionConflict = InventoryCoreHttp.CheckVersion(expectedVersion, count.RowVersion, CountLabel);
        if (versionConflict is not null) return versionConflict;
        if (count.Status != "DRAFT")
            return InventoryCoreFailure.Conflict($"Yalnızca taslak sayım dondurulabilir ({count.Status}).", "COUNT_INVALID_STATUS");

        // Only PRODUCT_LIST counts carry an id list; other kinds get an empty array, and empty
        // segments are ignored.
        var productList = count.ScopeKind == "PRODUCT_LIST"
            ? (count.ScopeRef ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries) : [];
        // Selects every stock-tracked, non-deleted product of the tenant that passes the scope
        // filter. The LEFT JOIN to the warehouse's snapshots yields one row per matching snapshot,
        // so a product with several variant snapshots gives several lines. A product with no
        // snapshot still gets one line, with variant '' and expected quantity 0. Purchase price is
        // frozen here as the line's unit cost. Rows come ordered by product name, which fixes the
        // line numbers.
        var candidates = await conn.QueryAsync<CountCandidateRow>(new CommandDefinition(
            $"""
            SELECT p.id AS "ProductId",
                   {SqlCoalesce("s.variant_id", "''")} AS "VariantId",
                   p.unit AS "Unit",
                   p.purchase_price AS "UnitCost",
                   {SqlCoalesce("s.quantity", "0")} AS "ExpectedQuantity"
              FROM products p
              LEFT JOIN stock_snapshots s
                ON s.product_id=p.id AND s.tenant_id=p.tenant_id
               AND s.branch_id=@BranchId AND s.warehouse_id=@WarehouseId
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.track_stock=1
               AND (@ScopeKind<>'CATEGORY' OR p.category_id=@ScopeRef)
               AND (@ScopeKind<>'SHELF' OR p.shelf_location=@ScopeRef)
               AND (@ScopeKind<>'PRODUCT_LIST' OR p.id IN @ProductIds)
             ORDER BY p.name
            """, new
        {
            scope.TenantId, scope.BranchId, WarehouseId = count.WarehouseId, count.ScopeKind,
            ScopeRef = count.ScopeRef, ProductIds = productList.Length == 0 ? ["-"] : productList
        }, tx, cancellationToken: ct));

        var lineNo = 0;
        var eventLines = new List<object>();
        foreach (var candidate in candidates)
        {
            // Line numbers start at 1 in query order. The limit is checked before inserting, so
            // the 5001st candidate aborts the freeze.
            lineNo++;
            if (lineNo > MaxLines)
                return InventoryCoreFailure.Conflict($"Sayım kapsamı {MaxLines} satırı aşıyor; daha dar bir kapsam seçin.", "TOO_MANY_LINES");
            var lineId = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO stock_count_lines
                 (id, count_id, line_no, product_id, variant_id, expected_quantity, unit, unit_cost)
                VALUES
                 (@Id, @CountId, @LineNo, @ProductId, @VariantId, @Expected, @Unit, @UnitCost)
                """, new
            {
                Id = lineId, CountId = id, LineNo = lineNo, candidate.ProductId, candidate.VariantId,
                Expected = candidate.ExpectedQuantity, candidate.Unit, UnitCost = candidate.UnitCost
            }, tx, cancellationToken: ct));
            eventLines.Add(new
            {
                id = lineId, productId = candidate.ProductId, variantId = candidate.VariantId,
                expectedQuantity = candidate.ExpectedQuantity
            });
        }
        // A scope that matches no products cannot be frozen. Because nothing was inserted, the
        // count stays DRAFT.
        if (lineNo == 0)
            return InventoryCoreFailure.Conflict("Sayım kapsamında ürün bulunamadı.", "COUNT_EMPTY_SCOPE");

        // The status='DRAFT' guard repeats the earlier status check in SQL, so the header only
        // moves from DRAFT.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE stock_counts SET status='FROZEN', frozen_at=@Now, updated_at=@Now, row_version=row_version+1\r\n WHERE id=@Id AND tenant_id=@TenantId AND status='DRAFT'",
            new { Id = id, scope.TenantId, Now = now }, tx, cancellationToken: ct));
        await WriteAuditAsync(conn, tx, dialect, scope, "COUNT_FROZEN", id,
            new { status = "DRAFT" }, new { status = "FROZEN", lines = lineNo }, now, ct);
        // The event version is the loaded row_version plus one, which is the value the UPDATE
        // above produced.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "StockCount", id, "StockCountFrozen", count.RowVersion + 1, new
            {
                id, status = "FROZEN", lines = eventLines, frozenBy = scope.UserId, frozenAt = now
            }, now, ct);
        // A freeze reports its line count with zero adjusted lines, zero variance cost and no
        // movements.
        return InventoryCoreResult<StockCountTransition>.Ok(new StockCountTransition(
            id, "FROZEN", count.RowVersion + 1, lineNo, 0, 0, []));
    }

    /// <summary>
    /// Moves a FROZEN count to APPROVED once every line has a first or second count. It also
    /// computes a preview of the variance that is sent only in the sync event and the returned
    /// summary.
    /// </summary>
    internal static async Task<InventoryCoreResult<StockCountTransition>> ApproveCountCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string id,
        long? expectedVersion, DateTimeOffset now, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return InventoryCoreFailure.Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        var count = await LoadCountAsync(conn, tx, scope, id, ct);
        if (count is null) return CountNotFound();
        var versionConflict = InventoryCoreHttp.CheckVersion(expectedVersion, count.RowVersion, CountLabel);
        if (versionConflict is not null) return versionConflict;
        if (count.Status != "FROZEN")
            return InventoryCoreFailure.Conflict($"Yalnızca dondurulmuş sayım onaylanabilir ({count.Status}).", "COUNT_INVALID_STATUS");

        // A line counts as finished when either count column is set; the second count is checked
        // first. The message asks users to enter 0 for items not found, rather than leaving them
        // blank.
        var unfinished = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(1) FROM stock_count_lines\r\n WHERE count_id=@Id AND COALESCE(second_counted_quantity, counted_quantity) IS NULL",
            new { Id = id }, tx, cancellationToken: ct));
        if (unfinished > 0)
            return InventoryCoreFailure.Conflict($"{unfinished} satır henüz sayılmadı. Sayılmayan satır 0 girilerek kapatılmalıdır.", "COUNT_INCOMPLETE");

        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE stock_counts SET status='APPROVED', approved_at=@Now, approved_by=@UserId,
                   updated_at=@Now, row_version=row_version+1
             WHERE id=@Id AND tenant_id=@TenantId AND status='FROZEN'
            """, new { Id = id, scope.TenantId, scope.UserId, Now = now }, tx, cancellationToken: ct));
        await WriteAuditAsync(conn, tx, dialect, scope, "COUNT_APPROVED", id,
            new { status = "FROZEN" }, new { status = "APPROVED" }, now, ct);

        // Preview the variance summary for the sync event (final numbers are
        // recomputed authoritatively at APPLY).
        var approvedLines = await LoadLinesAsync(conn, tx, id, ct);
        // Variance is counted minus expected, and cost is UnitCost * variance / 1000 with integer
        // division. For example, unit cost 2500 and counted 7000 against expected 10000 gives
        // variance -3000 and cost -7500. A line with no count falls back to its expected quantity,
        // which gives zero variance.
        var previewAdjusted = 0;
        long previewVarianceCost = 0;
        foreach (var line in approvedLines)
        {
            var counted = line.EffectiveCounted ?? line.ExpectedQuantity;
            var variance = counted - line.ExpectedQuantity;
            if (variance != 0)
            {
                previewAdjusted++;
                previewVarianceCost += line.UnitCost * variance / 1000;
            }
        }
        // The event carries the preview totals, and the row_version plus one matches the UPDATE
        // above.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "StockCount", id, "StockCountApproved", count.RowVersion + 1, new
            {
                id, status = "APPROVED", adjustedLines = previewAdjusted,
                totalVarianceCost = previewVarianceCost, approvedBy = scope.UserId, approvedAt = now
            }, now, ct);
        // The line total here is the number of loaded lines, and no movements are created at
        // approval.
        return InventoryCoreResult<StockCountTransition>.Ok(new StockCountTransition(
            id, "APPROVED", count.RowVersion + 1, approvedLines.Count, previewAdjusted, previewVarianceCost, []));
    }

    /// <summary>
    /// Applies an APPROVED count to stock. Each line's variance and cost are recomputed and stored.
    /// For every non-zero variance it inserts a COUNT_ADJUST movement, emits a movement event and
    /// adds the variance to the warehouse snapshot. The header is then marked APPLIED. Movements
    /// and snapshot changes share the caller's transaction, so a rollback undoes all of them
    /// together.
    /// </summary>
    internal static async Task<InventoryCoreResult<StockCountTransition>> ApplyCountCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string id,
        long? expectedVersion, DateTimeOffset now, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return InventoryCoreFailure.Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        var count = await LoadCountAsync(conn, tx, scope, id, ct);
        if (count is null) return CountNotFound();
        var versionConflict = InventoryCoreHttp.CheckVersion(expectedVersion, count.RowVersion, CountLabel);
        if (versionConflict is not null) return versionConflict;
        if (count.Status != "APPROVED")
            return InventoryCoreFailure.Conflict($"Yalnızca onaylanmış sayım uygulanabilir ({count.Status}).", "COUNT_INVALID_STATUS");

        var lines = await LoadLinesAsync(conn, tx, id, ct);
        var adjusted = 0;
        long totalVarianceCost = 0;
        var movementIds = new List<string>(lines.Count);
        foreach (var line in lines)
        {
            // Same formula as the approval preview. Because it reads the lines again, any change
            // to the stored counts is picked up here.
            var counted = line.EffectiveCounted ?? line.ExpectedQuantity;
            var variance = counted - line.ExpectedQuantity;
            var varianceCost = line.UnitCost * variance / 1000;
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE stock_count_lines SET variance_quantity=@Variance, variance_cost=@Cost WHERE id=@Id",
                new { Variance = variance, Cost = varianceCost, Id = line.Id }, tx, cancellationToken: ct));
            // The in-memory line is updated as well, because the StockCountApplied event below is
            // built from these objects. They were loaded before the variance columns were written.
            line.VarianceQuantity = variance;
            line.VarianceCost = varianceCost;

            // Zero-variance lines keep their stored variance of 0 but produce no movement, event
            // or snapshot change. The adjusted count and total cost only include non-zero lines.
            if (variance == 0) continue;
            adjusted++;
            totalVarianceCost += varianceCost;
            var movementId = Ulid.NewUlid(now);
            // The movement quantity is the signed variance, while total_cost is its absolute
            // value. source_event_id is count id, line id and "COUNT" joined with colons, so each
            // line maps to one identifiable source.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO stock_movements
                 (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
                  unit_cost, total_cost, document_id, document_type, user_id, terminal_id, source_event_id,
                  note, occurred_at, created_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'COUNT_ADJUST', @Quantity, @Unit,
                  @UnitCost, @TotalCost, @DocumentId, 'COUNT', @UserId, @TerminalId, @SourceEventId,
                  @Note, @Now, @Now)
                """, new
            {
                Id = movementId, scope.TenantId, scope.BranchId, WarehouseId = count.WarehouseId,
                ProductId = line.ProductId, VariantId = line.VariantId, Quantity = variance, Unit = line.Unit,
                UnitCost = line.UnitCost, TotalCost = Math.Abs(varianceCost), DocumentId = id,
                scope.UserId, scope.TerminalId, SourceEventId = id + ":" + line.Id + ":COUNT",
                Note = "Sayım " + count.DocumentNo, Now = now
            }, tx, cancellationToken: ct));
            movementIds.Add(movementId);
            await StockMovementEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                new StockMovementEvents.Movement(movementId, count.WarehouseId, line.ProductId, line.VariantId,
                    line.ProductName, "COUNT_ADJUST", variance, line.Unit, line.UnitCost, Math.Abs(varianceCost),
                    id, "COUNT", null, null, null, null, id + ":" + line.Id + ":COUNT", null, null,
                    "Sayım " + count.DocumentNo, scope.UserId), now, ct);
            // The dialect-specific upsert adds Delta to the snapshot row of this warehouse,
            // product and variant. Together with the movement insert, this keeps snapshot and
            // movement history in step.
            await conn.ExecuteAsync(new CommandDefinition(dialect.UpsertStockSnapshot, new
            {
                scope.TenantId, scope.BranchId, WarehouseId = count.WarehouseId, ProductId = line.ProductId,
                VariantId = line.VariantId, Delta = variance, MovementId = movementId, Now = now
            }, tx, cancellationToken: ct));
        }

        // The status='APPROVED' guard restricts this UPDATE to approved counts.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE stock_counts SET status='APPLIED', applied_at=@Now, updated_at=@Now, row_version=row_version+1\r\n WHERE id=@Id AND tenant_id=@TenantId AND status='APPROVED'",
            new { Id = id, scope.TenantId, Now = now }, tx, cancellationToken: ct));
        await WriteAuditAsync(conn, tx, dialect, scope, "COUNT_APPLIED", id,
            new { status = "APPROVED" }, new { status = "APPLIED", adjusted, totalVarianceCost }, now, ct);
        // The event lists every line, including zero-variance ones, with both raw counts and the
        // computed variance. It also carries the ids of the movements created.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
            "StockCount", id, "StockCountApplied", count.RowVersion + 1, new
            {
                id, warehouseId = count.WarehouseId, documentNo = count.DocumentNo,
                scopeKind = count.ScopeKind, scopeRef = count.ScopeRef, status = "APPLIED",
                lines = lines.Select(l => new
                {
                    id = l.Id, productId = l.ProductId, variantId = l.VariantId, expected = l.ExpectedQuantity,
                    counted = l.CountedQuantity, second = l.SecondCountedQuantity,
                    variance = l.VarianceQuantity, varianceCost = l.VarianceCost
                }).ToArray(),
                adjusted, totalVarianceCost, movementIds, appliedBy = scope.UserId, appliedAt = now
            }, now, ct);
        return InventoryCoreResult<StockCountTransition>.Ok(new StockCountTransition(
            id, "APPLIED", count.RowVersion + 1, lines.Count, adjusted, totalVarianceCost, movementIds));
    }

    /// <summary>
    /// Core-layer counterpart of the NotFound() HTTP helper, with the same message and code.
    /// </summary>
    private static InventoryCoreFailure CountNotFound() => InventoryCoreFailure.NotFound(
        "Sayım oturumu bulunamadı.", "COUNT_NOT_FOUND");

    /// <summary>
    /// Reads need stock.count.view. Create, freeze, entries and cancel need stock.count.manage.
    /// Approve and apply need stock.count.approve. Every write route also passes a
    /// LicenseGuardFilter for ModifyStock.
    /// </summary>
    public static IEndpointRouteBuilder MapStockCountSessionEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/count-sessions", ListAsync).RequireAuthorization("stock.count.view");
        app.MapGet("/backoffice/count-sessions/{id}", GetAsync).RequireAuthorization("stock.count.view");
        app.MapPost("/backoffice/count-sessions", CreateAsync)
            .RequireAuthorization("stock.count.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/count-sessions/{id}/freeze", FreezeAsync)
            .RequireAuthorization("stock.count.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/count-sessions/{id}/entries", SaveEntriesAsync)
            .RequireAuthorization("stock.count.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/count-sessions/{id}/approve", ApproveAsync)
            .RequireAuthorization("stock.count.approve")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/count-sessions/{id}/apply", ApplyAsync)
            .RequireAuthorization("stock.count.approve")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        app.MapPost("/backoffice/count-sessions/{id}/cancel", CancelAsync)
            .RequireAuthorization("stock.count.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));
        return app;
    }

    /// <summary>
    /// Lists the caller's branch counts, newest first, with per-count line totals and the number of
    /// lines that have a first or second count.
    /// </summary>
    private static async Task<IResult> ListAsync(
        string? status, int? limit, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The limit defaults to 100 and is clamped to 1..500. For example, 0 becomes 1 and 1000
        // becomes 500.
        var size = Math.Clamp(limit ?? 100, 1, 500);
        // A null status disables the filter through the @Status IS NULL branch. Otherwise the
        // status is trimmed and upper-cased, so " frozen " matches FROZEN.
        var normalizedStatus = status?.Trim().ToUpperInvariant();
        using var conn = factory.Create();
        conn.Open();
        var rows = await SafeListQuery.QueryListSafeAsync<CountListRow>(conn, new CommandDefinition(
            """
            SELECT c.id AS "Id", c.document_no AS "DocumentNo", c.status AS "Status",
                   c.scope_kind AS "ScopeKind", w.name AS "WarehouseName",
                   CAST(c.created_at AS TEXT) AS "CreatedAt",
                   CAST(c.frozen_at AS TEXT) AS "FrozenAt",
                   CAST(c.applied_at AS TEXT) AS "AppliedAt",
                   (SELECT COUNT(1) FROM stock_count_lines l WHERE l.count_id=c.id) AS "LineCount",
                   (SELECT COUNT(1) FROM stock_count_lines l
                     WHERE l.count_id=c.id
                       AND COALESCE(l.second_counted_quantity, l.counted_quantity) IS NOT NULL) AS "CountedLines",
                   c.row_version AS "RowVersion"
              FROM stock_counts c
              JOIN warehouses w ON w.id=c.warehouse_id
             WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId
               AND (@Status IS NULL OR c.status=@Status)
             ORDER BY c.created_at DESC, c.id DESC
             LIMIT @Limit
            """, new { scope.TenantId, scope.BranchId, Status = normalizedStatus, Limit = size }, cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// Returns the header and all lines in line order without a transaction. Header lookup is
    /// limited to the caller's tenant and branch.
    /// </summary>
    private static async Task<IResult> GetAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var header = await LoadCountAsync(conn, null, scope, id, ct);
        if (header is null) return NotFound();
        // Lines are loaded by count id only, after the scoped header lookup has confirmed that the
        // count is visible to this caller.
        var lines = await LoadLinesAsync(conn, null, id, ct);
        return Results.Ok(new
        {
            id = header.Id, documentNo = header.DocumentNo, status = header.Status,
            scopeKind = header.ScopeKind, scopeRef = header.ScopeRef, warehouseId = header.WarehouseId,
            note = header.Note, frozenAt = header.FrozenAt, approvedAt = header.ApprovedAt,
            appliedAt = header.AppliedAt, rowVersion = header.RowVersion,
            lines = lines.Select(l => new
            {
                id = l.Id, lineNo = l.LineNo, productId = l.ProductId, variantId = l.VariantId,
                productName = l.ProductName, expectedQuantity = l.ExpectedQuantity,
                countedQuantity = l.CountedQuantity, secondCountedQuantity = l.SecondCountedQuantity,
                varianceQuantity = l.VarianceQuantity, varianceCost = l.VarianceCost,
                unit = l.Unit, unitCost = l.UnitCost
            })
        });
    }

    private static async Task<IResult> CreateAsync(
        CreateStockCountRequest request, ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // The Idempotency-Key header must be a valid ULID. A missing header gives an empty string
        // and is rejected.
        var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(idempotencyKey))
            return Invalid("Geçerli bir Idempotency-Key başlığı zorunludur.", "INVALID_IDEMPOTENCY_KEY");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the duplicate lookup, the open-count check, the
        // document-number count and the insert as one isolated unit.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A fresh ULID is proposed as the count id. On a duplicate key the stored count's id
            // is returned instead.
            var result = await CreateCountCoreAsync(conn, tx, dialect, scope, Ulid.NewUlid(now), idempotencyKey,
                request, now, ct);
            if (!result.Success) return Rollback(tx, InventoryCoreHttp.Map(result.Failure!));
            tx.Commit();
            var created = result.Value!;
            // A duplicate reply carries only the id and a flag. A new count also returns its
            // document number and DRAFT status.
            return created.Duplicate
                ? Results.Ok(new { id = created.Id, duplicate = true })
                : Results.Ok(new { id = created.Id, documentNo = created.DocumentNo, status = created.Status });
        }
        catch { tx.Rollback(); throw; }
    }

    private static async Task<IResult> FreezeAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The HTTP route passes null as the expected version.
            var result = await FreezeCountCoreAsync(conn, tx, dialect, scope, id, null, now, ct);
            if (!result.Success) return Rollback(tx, InventoryCoreHttp.Map(result.Failure!));
            tx.Commit();
            return Results.Ok(new { ok = true, status = result.Value!.Status, lines = result.Value!.Lines });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Saves first or second counted quantities for lines of a FROZEN count. The whole batch is
    /// rejected and rolled back if any entry is invalid or names a line outside this count. On
    /// success the header's row_version is bumped once per request.
    /// </summary>
    private static async Task<IResult> SaveEntriesAsync(
        string id, StockCountEntriesRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        TimeProvider clock, CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        // A null entry list is treated as empty and rejected with COUNT_NO_ENTRIES.
        var entries = request.Entries ?? [];
        if (entries.Count == 0) return Invalid("Kaydedilecek sayım satırı yok.", "COUNT_NO_ENTRIES");
        if (entries.Count > MaxLines)
            return Invalid($"Tek istekte en fazla {MaxLines} satır gönderilebilir.", "TOO_MANY_LINES");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var count = await LoadCountAsync(conn, tx, scope, id, ct);
            if (count is null) return Rollback(tx, NotFound());
            if (count.Status != "FROZEN")
                return Rollback(tx, Conflict($"Sayım girişi yalnızca dondurulmuş föye yapılabilir ({count.Status}).", "COUNT_INVALID_STATUS"));
            var updated = 0;
            foreach (var entry in entries)
            {
                var lineId = Normalize(entry.LineId);
                if (!IsPersistedId(lineId))
                    return Rollback(tx, Invalid("Satır kimliği geçersiz.", "INVALID_LINE_ID"));
                // A null quantity passes this check and is written as NULL, clearing that count
                // column. Any value outside 0..MaxQuantityScaled fails.
                if (entry.CountedQuantity is { } counted and (< 0 or > MaxQuantityScaled))
                    return Rollback(tx, Invalid("Sayılan miktar negatif olamaz.", "INVALID_COUNTED_QUANTITY"));
                // Only one of two fixed column names is spliced into the SQL, chosen by
                // IsSecondCount. counted_at and counted_by are overwritten by each save.
                var column = entry.IsSecondCount ? "second_counted_quantity" : "counted_quantity";
                var affected = await conn.ExecuteAsync(new CommandDefinition(
                    $"UPDATE stock_count_lines\r\n   SET {column}=@Value, counted_at=@Now, counted_by=@UserId\r\n WHERE id=@Id AND count_id=@CountId",
                    new { Value = entry.CountedQuantity, Now = now, scope.UserId, Id = lineId, CountId = id },
                    tx, cancellationToken: ct));
                // Matching on both line id and count id means a line from another count affects no
                // rows. That yields COUNT_LINE_NOT_FOUND and undoes earlier entries in the batch.
                if (affected == 0)
                    return Rollback(tx, Results.NotFound(new { error = "Sayım satırı bulunamadı.", code = "COUNT_LINE_NOT_FOUND" }));
                updated += affected;
            }
            // Bumping row_version here means a later freeze, approve or apply with an expected
            // version has to use the post-entry version.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE stock_counts SET counted_by=@UserId, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                new { scope.UserId, Now = now, Id = id }, tx, cancellationToken: ct));
            tx.Commit();
            return Results.Ok(new { ok = true, updated });
        }
        catch { tx.Rollback(); throw; }
    }

    private static async Task<IResult> ApproveAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var result = await ApproveCountCoreAsync(conn, tx, dialect, scope, id, null, now, ct);
            if (!result.Success) return Rollback(tx, InventoryCoreHttp.Map(result.Failure!));
            tx.Commit();
            return Results.Ok(new { ok = true, status = result.Value!.Status });
        }
        catch { tx.Rollback(); throw; }
    }

    private static async Task<IResult> ApplyAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var result = await ApplyCountCoreAsync(conn, tx, dialect, scope, id, null, now, ct);
            if (!result.Success) return Rollback(tx, InventoryCoreHttp.Map(result.Failure!));
            tx.Commit();
            var applied = result.Value!;
            return Results.Ok(new
            {
                ok = true, status = applied.Status, adjustedLines = applied.AdjustedLines,
                totalVarianceCost = applied.TotalVarianceCost
            });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Cancels a count in any status except APPLIED or CANCELLED. The status recorded in the audit
    /// row is the one it had before.
    /// </summary>
    private static async Task<IResult> CancelAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        CancellationToken ct)
    {
        if (!IsPersistedId(id)) return Invalid("Sayım kimliği geçersiz.", "INVALID_COUNT_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var count = await LoadCountAsync(conn, tx, scope, id, ct);
            if (count is null) return Rollback(tx, NotFound());
            // An applied count has already produced movements and snapshot changes, so it is
            // refused here.
            if (count.Status == "APPLIED")
                return Rollback(tx, Conflict("Uygulanmış sayım iptal edilemez; düzeltme yeni bir sayım veya stok hareketiyle yapılır.", "COUNT_ALREADY_APPLIED"));
            if (count.Status == "CANCELLED")
                return Rollback(tx, Conflict("Sayım zaten iptal edilmiş.", "COUNT_ALREADY_CANCELLED"));
            // This UPDATE carries no status guard of its own; it relies on the checks above, made
            // in the same serializable transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE stock_counts SET status='CANCELLED', cancelled_at=@Now, updated_at=@Now, row_version=row_version+1\r\n WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = id, scope.TenantId, Now = now }, tx, cancellationToken: ct));
            await WriteAuditAsync(conn, tx, dialect, scope, "COUNT_CANCELLED", id,
                new { status = count.Status }, new { status = "CANCELLED" }, now, ct);
            await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId,
                "StockCount", id, "StockCountCancelled", count.RowVersion + 1, new
                {
                    id, status = "CANCELLED", cancelledBy = scope.UserId, cancelledAt = now
                }, now, ct);
            tx.Commit();
            return Results.Ok(new { ok = true, status = "CANCELLED" });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Builds a COALESCE expression used for the nullable columns from the LEFT JOIN in the freeze
    /// query.
    /// </summary>
    private static string SqlCoalesce(string expression, string fallback) => $"COALESCE({expression}, {fallback})";

    /// <summary>
    /// Reads one count header restricted to the caller's tenant and branch. It returns null for any
    /// other id, which callers report as not found. Timestamps are cast to text for mapping.
    /// </summary>
    private static Task<StockCountRow?> LoadCountAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<StockCountRow>(new CommandDefinition(
            """
            SELECT id AS "Id", branch_id AS "BranchId", warehouse_id AS "WarehouseId",
                   document_no AS "DocumentNo", status AS "Status", scope_kind AS "ScopeKind",
                   scope_ref AS "ScopeRef", note AS "Note",
                   CAST(frozen_at AS TEXT) AS "FrozenAt", CAST(approved_at AS TEXT) AS "ApprovedAt",
                   CAST(applied_at AS TEXT) AS "AppliedAt", row_version AS "RowVersion"
              FROM stock_counts
             WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
            """, new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));

    /// <summary>
    /// Returns all lines of a count in line_no order, joined to products for the name. A line whose
    /// product row is missing is left out by the inner join.
    /// </summary>
    private static async Task<List<StockCountLineRow>> LoadLinesAsync(
        IDbConnection conn, IDbTransaction? tx, string countId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<StockCountLineRow>(new CommandDefinition(
            """
            SELECT l.id AS "Id", l.line_no AS "LineNo", l.product_id AS "ProductId",
                   l.variant_id AS "VariantId", p.name AS "ProductName",
                   l.expected_quantity AS "ExpectedQuantity", l.counted_quantity AS "CountedQuantity",
                   l.second_counted_quantity AS "SecondCountedQuantity",
                   l.variance_quantity AS "VarianceQuantity", l.variance_cost AS "VarianceCost",
                   l.unit AS "Unit", l.unit_cost AS "UnitCost"
              FROM stock_count_lines l
              JOIN products p ON p.id=l.product_id
             WHERE l.count_id=@CountId
             ORDER BY l.line_no
            """, new { CountId = countId }, tx, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// The next number is the count of existing counts in the tenant and branch plus one, padded to
    /// at least six digits. For example, 41 existing counts give "SYM-000042".
    /// </summary>
    private static async Task<string> NextDocumentNoAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, CancellationToken ct)
    {
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(1) FROM stock_counts WHERE tenant_id=@TenantId AND branch_id=@BranchId",
            new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        return $"SYM-{count + 1:000000}";
    }

    /// <summary>
    /// Serializes the old and new values to JSON, passing null when absent, and inserts an
    /// audit_logs row with entity type stock_count.
    /// </summary>
    private static Task WriteAuditAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string action,
        string entityId, object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // On Postgres the JSON text is cast to jsonb; other dialects bind it as a plain parameter.
        var oldSlot = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newSlot = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'stock_count', @EntityId,
              {oldSlot}, {newSlot}, @Now)
            """, new
        {
            Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, Action = action,
            EntityId = entityId, OldValue = oldJson, NewValue = newJson, Now = now
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Trims the value and maps null, empty or whitespace-only input to null. For example, "  "
    /// becomes null and " A1 " becomes "A1".
    /// </summary>
    private static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Accepts exactly 26 ASCII letters or digits, the length of a ULID string. It checks shape
    /// only, not whether a row exists.
    /// </summary>
    private static bool IsPersistedId(string? value)
        => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// HTTP error helpers for the handlers. Each returns a JSON body with error and code fields.
    /// </summary>
    private static IResult Invalid(string message, string code) => Results.BadRequest(new { error = message, code });
    private static IResult Conflict(string message, string code) => Results.Conflict(new { error = message, code });
    private static IResult NotFound() => Results.NotFound(new
    {
        error = "Sayım oturumu bulunamadı.", code = "COUNT_NOT_FOUND"
    });

    /// <summary>
    /// Rolls back the transaction before returning, so the early returns inside the try leave
    /// nothing pending. The catch blocks cover the exception paths.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Dapper target for the idempotency lookup. The SQL aliases map columns onto these properties.
    /// </summary>
    private sealed class ExistingCountRow
    {
        public string Id { get; set; } = string.Empty;
        public string DocumentNo { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public long RowVersion { get; set; }
    }
}
