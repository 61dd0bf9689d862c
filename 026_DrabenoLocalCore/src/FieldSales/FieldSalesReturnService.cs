/*
 * Manages field-sales return requests for one tenant and branch: it creates them idempotently
 * under a client-supplied or generated ULID, lists them, and closes them as processed or rejected.
 * Creation validates the lines, looks up the active customer and branch-aware product prices, then
 * writes the header, numbered lines and an audit entry in one transaction. Closing re-reads the
 * request inside a transaction and only moves it from OPEN to PROCESSED or REJECTED, auditing the
 * change. Every read goes through ReadAsync, which scopes by tenant, rejects other branches with a
 * 403 and attaches the lines.
 */
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.FieldSales;

public sealed class FieldSalesReturnService
{
    private readonly IDbConnectionFactory _factory;

    private readonly SqlDialect _dialect;

    private readonly TimeProvider _clock;

    private readonly FieldSalesAuditService _audit;

    public FieldSalesReturnService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, FieldSalesAuditService audit)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _audit = audit;
    }

    /// <summary>
    /// Returns Duplicated = true when the id already exists for the same salesperson, or when the
    /// insert fails but the row is found afterwards, as with a concurrent create using the same id.
    /// </summary>
    public async Task<(ReturnView Result, bool Duplicated)> CreateAsync(AuthenticatedScope scope, CreateReturnCommand cmd, CancellationToken ct)
    {
        if (cmd.Lines.Count == 0)
        {
            throw new FieldSalesValidationException("İade talebinde en az bir ürün olmalı.", "FIELD_SALES_EMPTY_RETURN", 400);
        }
        if (cmd.Lines.Any(l => l.Quantity <= 0))
        {
            throw new FieldSalesValidationException("Geçersiz iade miktarı.", "FIELD_SALES_INVALID_LINE", 400);
        }
        var now = _clock.GetUtcNow();
        // An id is only checked when the caller supplies one; otherwise a ULID is generated from
        // the same clock reading used for the timestamps.
        if (cmd.Id is not null && !Ulid.IsValid(cmd.Id))
        {
            throw new FieldSalesValidationException("İade kimliği geçerli bir ULID olmalıdır.", "FIELD_SALES_INVALID_ID", 400);
        }
        var id = cmd.Id ?? Ulid.NewUlid(now);
        using var conn = _factory.Create();
        conn.Open();
        // An existing id in another branch makes ReadAsync throw a 403 before the salesperson
        // check runs; only a same-branch, other-salesperson match yields the 409.
        var existing = await ReadAsync(conn, null, scope, id, ct);
        if (existing is not null)
        {
            if (existing.SalespersonUserId != scope.UserId)
            {
                throw new FieldSalesValidationException("Bu iade kimliği başka bir plasiyere ait.", "FIELD_SALES_RETURN_ID_CONFLICT", 409);
            }
            return (existing, true);
        }
        // A missing or inactive customer makes the scalar null, which becomes a 404; the name is
        // stored as a snapshot on the request.
        var customerName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT unvan FROM cari_hesap WHERE id = @Id AND tenant_id = @TenantId AND is_active = 1",
            new { Id = cmd.CustomerId, TenantId = scope.TenantId },
            cancellationToken: ct)) ?? throw new FieldSalesValidationException("Müşteri bulunamadı ya da pasif.", "FIELD_SALES_CUSTOMER_NOT_FOUND", 404);
        // Distinct keeps each id once in the IN list, so repeated products in the input are priced
        // from a single row.
        var productIds = cmd.Lines.Select(l => l.ProductId).Distinct().ToList();
        // A non-deleted branch price overrides the product's own sale_price; Dapper expands @Ids
        // into the IN list.
        var products = (await conn.QueryAsync<ProductRow>(new CommandDefinition(
            @"SELECT p.id AS Id, p.name AS Name, COALESCE(bp.sale_price, p.sale_price) AS Price
  FROM products p
  LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
 WHERE p.tenant_id = @TenantId AND p.id IN @Ids",
            new { TenantId = scope.TenantId, BranchId = scope.BranchId, Ids = productIds },
            cancellationToken: ct)))
            .ToDictionary(p => p.Id);
        // On a string list, FirstOrDefault gives null when every id was found; only the first
        // missing id is reported.
        var missing = productIds.FirstOrDefault(pid => !products.ContainsKey(pid));
        if (missing is not null)
        {
            throw new FieldSalesValidationException("Ürün bulunamadı: " + missing, "FIELD_SALES_PRODUCT_NOT_FOUND", 400);
        }
        // Each line is divided before summing, so integer truncation happens per line: price 2500
        // with quantity 1500 gives 3750, while price 3 with quantity 333 gives 999 / 1000 = 0.
        var total = cmd.Lines.Sum(l => products[l.ProductId].Price * l.Quantity / 1000);
        try
        {
            using var tx = conn.BeginTransaction();
            // The timestamp is stored as round-trip "O" text in both created_at and updated_at,
            // and every new request starts as OPEN.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO field_sales_return_requests
    (id, tenant_id, branch_id, salesperson_user_id, customer_id, customer_name_snapshot, order_ref, status,
     reason, note, device_id, total_estimate, created_at, updated_at)
VALUES (@Id, @TenantId, @BranchId, @UserId, @CustomerId, @CustomerName, @OrderRef, 'OPEN',
     @Reason, @Note, @DeviceId, @Total, @Now, @Now)",
                new
                {
                    Id = id, TenantId = scope.TenantId, BranchId = scope.BranchId, UserId = scope.UserId, CustomerId = cmd.CustomerId, CustomerName = customerName,
                    OrderRef = cmd.OrderRef, Reason = cmd.Reason, Note = cmd.Note, DeviceId = cmd.DeviceId, Total = total, Now = now.ToString("O")
                },
                tx,
                cancellationToken: ct));
            // Line numbers follow input order from 1; duplicate product ids still get separate
            // lines.
            var lineNo = 1L;
            foreach (var line in cmd.Lines)
            {
                var product = products[line.ProductId];
                // Each line gets its own ULID and snapshots the product name and the unit price
                // used for the total.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO field_sales_return_request_lines (id, request_id, line_no, product_id, product_name_snapshot, quantity, unit_price, reason)
VALUES (@Id, @RequestId, @LineNo, @ProductId, @Name, @Quantity, @Price, @Reason)",
                    new { Id = Ulid.NewUlid(now), RequestId = id, LineNo = lineNo++, ProductId = line.ProductId, Name = product.Name, line.Quantity, Price = product.Price, line.Reason },
                    tx,
                    cancellationToken: ct));
            }
            // The audit entry shares the transaction, so it is rolled back together with the
            // request if anything fails before Commit.
            await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId, "RETURN_REQUESTED", "field_sales_return", id, null, null, null, null, cmd.DeviceId, null, id, true, null), ct);
            tx.Commit();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A fresh connection is used for the check. If the row now exists, it is returned as a
            // duplicate; otherwise the original exception is rethrown. Cancellation skips this
            // path.
            using var check = _factory.Create();
            check.Open();
            if (await ReadAsync(check, null, scope, id, ct) is { } row)
            {
                return (row, true);
            }
            throw;
        }
        // Re-reads after commit so the result carries database-formatted timestamps and the joined
        // salesperson name.
        return (await ReadAsync(conn, null, scope, id, ct) ?? throw new InvalidOperationException("İade talebi okunamadı."), false);
    }

    /// <summary>
    /// With allReps false, only the caller's own requests are returned. Status is an optional exact
    /// filter. The newest 200 ids are fetched, then each is loaded through ReadAsync, which skips
    /// ids that no longer read back.
    /// </summary>
    public async Task<IReadOnlyList<ReturnView>> ListAsync(AuthenticatedScope scope, bool allReps, string? status, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Only fixed condition strings are concatenated; all values are bound as parameters.
        var where = new List<string> { "r.tenant_id = @TenantId", "r.branch_id = @BranchId" };
        if (!allReps)
        {
            where.Add("r.salesperson_user_id = @UserId");
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            where.Add("r.status = @Status");
        }
        var ids = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT r.id FROM field_sales_return_requests r WHERE " + string.Join(" AND ", where) + " ORDER BY r.created_at DESC LIMIT 200",
            new { TenantId = scope.TenantId, BranchId = scope.BranchId, UserId = scope.UserId, Status = status },
            cancellationToken: ct));
        var result = new List<ReturnView>();
        foreach (var rid in ids)
        {
            if (await ReadAsync(conn, null, scope, rid, ct) is { } view)
            {
                result.Add(view);
            }
        }
        return result;
    }

    /// <summary>
    /// The document reference is required and trimmed before being stored.
    /// </summary>
    public Task<ReturnView> ProcessAsync(AuthenticatedScope scope, string id, string documentRef, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(documentRef))
        {
            throw new FieldSalesValidationException("İade belge numarasını girin.", "FIELD_SALES_RETURN_DOCUMENT_REQUIRED", 400);
        }
        return CloseAsync(scope, id, "PROCESSED", documentRef.Trim(), null, "RETURN_PROCESSED", ct);
    }

    /// <summary>
    /// A blank reject reason is stored as null rather than as whitespace.
    /// </summary>
    public Task<ReturnView> RejectAsync(AuthenticatedScope scope, string id, string? reason, CancellationToken ct)
        => CloseAsync(scope, id, "REJECTED", null, string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(), "RETURN_REJECTED", ct);

    /// <summary>
    /// Repeating the same target status is a no-op that returns the current view without an update
    /// or audit entry, so a second Process call ignores its new documentRef. Any other non-OPEN
    /// status gives a 409, e.g. rejecting a PROCESSED request.
    /// </summary>
    private async Task<ReturnView> CloseAsync(AuthenticatedScope scope, string id, string status, string? documentRef, string? rejectReason, string auditAction, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Reading inside the transaction ties the status check to the following update.
        var current = await ReadAsync(conn, tx, scope, id, ct) ?? throw new FieldSalesValidationException("İade talebi bulunamadı.", "FIELD_SALES_RETURN_NOT_FOUND", 404);
        if (current.Status == status)
        {
            tx.Commit();
            return current;
        }
        if (current.Status != "OPEN")
        {
            throw new FieldSalesValidationException("İade talebi zaten kapatılmış.", "FIELD_SALES_RETURN_CLOSED", 409);
        }
        // The status = 'OPEN' condition keeps the update from overwriting a request already closed
        // by another call; the affected row count is not inspected.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE field_sales_return_requests
   SET status = @Status, processed_at = @Now, processed_by_user_id = @UserId,
       processed_document_ref = @DocumentRef, reject_reason = @RejectReason, updated_at = @Now
 WHERE id = @Id AND tenant_id = @TenantId AND status = 'OPEN'",
            new { Status = status, Now = now.ToString("O"), UserId = scope.UserId, DocumentRef = documentRef, RejectReason = rejectReason, Id = id, TenantId = scope.TenantId },
            tx,
            cancellationToken: ct));
        // The audit details hold both documentRef and rejectReason as JSON; for any one close, one
        // of them is null.
        await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId, auditAction, "field_sales_return", id, null, JsonSerializer.Serialize(new { documentRef, rejectReason }), null, null, null, null, null, true, null), ct);
        tx.Commit();
        // The view is re-read after commit; if it cannot be read, the pre-update snapshot is
        // returned.
        return await ReadAsync(conn, null, scope, id, ct) ?? current;
    }

    /// <summary>
    /// A missing id in the tenant yields null, but a row in another branch throws a 403, so callers
    /// can tell "not found" apart from "not yours". Timestamps are rendered as text through the
    /// dialect, and the LEFT JOIN leaves SalespersonName null when no user matches.
    /// </summary>
    private async Task<ReturnView?> ReadAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<ReturnRow>(new CommandDefinition(
            $@"SELECT r.id AS Id, r.branch_id AS BranchId, r.salesperson_user_id AS SalespersonUserId, u.full_name AS SalespersonName,
       r.customer_id AS CustomerId, r.customer_name_snapshot AS CustomerName, r.order_ref AS OrderRef, r.status AS Status,
       r.reason AS Reason, r.note AS Note, r.total_estimate AS TotalEstimate,
       {_dialect.TimestampAsText("r.created_at")} AS CreatedAt, {_dialect.TimestampAsText("r.processed_at")} AS ProcessedAt,
       r.processed_document_ref AS ProcessedDocumentRef, r.reject_reason AS RejectReason
  FROM field_sales_return_requests r
  LEFT JOIN users u ON u.id = r.salesperson_user_id
 WHERE r.id = @Id AND r.tenant_id = @TenantId",
            new { Id = id, TenantId = scope.TenantId }, tx, cancellationToken: ct));
        if (row is null)
        {
            return null;
        }
        if (row.BranchId != scope.BranchId)
        {
            throw new FieldSalesValidationException("İade talebi bu şubeye ait değil.", "FIELD_SALES_WRONG_BRANCH", 403);
        }
        // Lines come back ordered by line_no, matching the input order used at creation.
        var lines = (await conn.QueryAsync<ReturnLineView>(new CommandDefinition(
            @"SELECT line_no AS LineNo, product_id AS ProductId, product_name_snapshot AS ProductName, quantity AS Quantity,
       unit_price AS UnitPrice, reason AS Reason
  FROM field_sales_return_request_lines WHERE request_id = @Id ORDER BY line_no",
            new { Id = id }, tx, cancellationToken: ct))).ToList();
        // BranchId is only used for the check above and is not exposed in the view.
        return new ReturnView(row.Id, row.SalespersonUserId, row.SalespersonName, row.CustomerId, row.CustomerName, row.OrderRef, row.Status, row.Reason, row.Note, row.TotalEstimate, row.CreatedAt, row.ProcessedAt, row.ProcessedDocumentRef, row.RejectReason, lines);
    }

    /// <summary>
    /// Supplying Id lets a device retry a create without producing a second request.
    /// </summary>
    public sealed record CreateReturnCommand(string? Id, string CustomerId, string? OrderRef, string? Reason, string? Note, string? DeviceId, IReadOnlyList<ReturnLineInput> Lines);

    public sealed record ReturnLineInput(string ProductId, long Quantity, string? Reason);

    public sealed record ReturnView(string Id, string SalespersonUserId, string? SalespersonName, string? CustomerId, string? CustomerName, string? OrderRef, string Status, string? Reason, string? Note, long TotalEstimate, string CreatedAt, string? ProcessedAt, string? ProcessedDocumentRef, string? RejectReason, IReadOnlyList<ReturnLineView> Lines);

    public sealed record ReturnLineView(long LineNo, string ProductId, string? ProductName, long Quantity, long UnitPrice, string? Reason);

    /// <summary>
    /// Dapper mapping target whose property names match the column aliases in ReadAsync.
    /// </summary>
    private sealed class ReturnRow
    {
        public string Id { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string SalespersonUserId { get; set; } = "";
        public string? SalespersonName { get; set; }
        public string CustomerId { get; set; } = "";
        public string? CustomerName { get; set; }
        public string? OrderRef { get; set; }
        public string Status { get; set; } = "";
        public string? Reason { get; set; }
        public string? Note { get; set; }
        public long TotalEstimate { get; set; }
        public string CreatedAt { get; set; } = "";
        public string? ProcessedAt { get; set; }
        public string? ProcessedDocumentRef { get; set; }
        public string? RejectReason { get; set; }
    }

    /// <summary>
    /// Price holds the COALESCE of the branch price and the product price, and it feeds both the
    /// line unit_price and the total estimate.
    /// </summary>
    private sealed class ProductRow
    {
        public string Id { get; set; } = "";
        public string? Name { get; set; }
        public long Price { get; set; }
    }
}
