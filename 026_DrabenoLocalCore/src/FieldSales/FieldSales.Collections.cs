/*
 * Records field-sales collections (tahsilat) for a tenant and branch and moves each one from
 * PENDING to POSTED or CANCELLED. CreateAsync validates the input, checks the customer and inserts
 * a PENDING row plus an audit entry in one transaction, and a repeated id returns the stored row.
 * PostAsync marks a row POSTED only when the cari_hareket row with the same id matches its
 * customer, amount, kaynak and yon. Single-row reads go through ReadAsync, which filters by tenant
 * and rejects rows of another branch. PendingTotalAsync sums a customer's pending amounts.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Plasiyer tahsilatları: tahsilat PENDING olarak kaydedilir; aynı tutar ve müşteriyle cari
/// hareketi bulunduğunda POST edilir (POSTED). Otomatik post edilmez.
/// Tutar kuruş cinsinden tam sayı; negatif/sıfır/MaxAmount red; iptal sadece PENDING.
/// </summary>
public sealed class FieldSalesCollectionService
{
    /// <summary>
    /// CreateAsync trims and upper-cases the input before checking this list, so " kart" is
    /// accepted and stored as KART.
    /// </summary>
    public static readonly string[] Methods = ["NAKIT", "KART"];
    /// <summary>
    /// At 100 kuruş per lira this is 100,000,000 TL. The check is strictly greater-than, so exactly
    /// this amount passes.
    /// </summary>
    private const long MaxAmountKurus = 10_000_000_000; // 100 milyon TL — alan doğrulama

    /// <summary>
    /// Id is an optional client-chosen ULID used for idempotent retries. CollectedAt is free text
    /// parsed as a DateTimeOffset.
    /// </summary>
    public sealed record CreateCollectionCommand(
        string? Id, string CustomerId, long AmountKurus, string Method,
        string? Note, string? DeviceId, string? CollectedAt);

    /// <summary>
    /// SalespersonName and CustomerName come from LEFT JOINs and are null when the user or customer
    /// row is missing.
    /// </summary>
    public sealed record CollectionView(
        string Id, string SalespersonUserId, string? SalespersonName, string CustomerId, string? CustomerName,
        long AmountKurus, string Method, string Status, string? Note, string CollectedAt,
        string? PostedAt, string? CariHareketId, string? CancelReason);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly FieldSalesAuditService _audit;

    public FieldSalesCollectionService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, FieldSalesAuditService audit)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _audit = audit;
    }

    /// <summary>
    /// Yeni tahsilatı PENDING olarak yazar. Aynı kimlik daha önce kaydedildiyse mevcut kayıt döner (true).
    /// </summary>
    public async Task<(CollectionView, bool)> CreateAsync(AuthenticatedScope scope, CreateCollectionCommand cmd, CancellationToken ct)
    {
        // A null method becomes an empty string and fails the check below.
        var methodU = (cmd.Method ?? "").Trim().ToUpperInvariant();
        if (!Methods.Contains(methodU))
            throw new FieldSalesValidationException("Tahsilat türü NAKIT ya da KART olmalıdır.", "FIELD_SALES_INVALID_COLLECTION_METHOD", 400);
        if (cmd.AmountKurus <= 0 || cmd.AmountKurus > MaxAmountKurus)
            throw new FieldSalesValidationException("Tahsilat tutarı geçersiz.", "FIELD_SALES_INVALID_AMOUNT", 400);
        // A null note passes because a null length compared with 500 is false.
        if (cmd.Note?.Length > 500)
            throw new FieldSalesValidationException("Açıklama 500 karakteri geçemez.", "FIELD_SALES_INVALID_NOTE", 400);

        var now = _clock.GetUtcNow();
        // Without a client id, a new ULID is generated from the current clock time.
        if (cmd.Id is not null && !Ulid.IsValid(cmd.Id))
            throw new FieldSalesValidationException("Tahsilat kimliği geçerli bir ULID olmalıdır.", "FIELD_SALES_INVALID_ID", 400);
        var id = cmd.Id ?? Ulid.NewUlid(now);
        using var conn = _factory.Create();
        conn.Open();

        // Idempotency check: an existing id in this tenant is returned with true when it belongs
        // to the caller, and a row of another branch makes ReadAsync throw 403.
        var existing = await ReadAsync(conn, scope, id, ct);
        if (existing is not null)
        {
            if (existing.SalespersonUserId != scope.UserId)
                throw new FieldSalesValidationException("Bu tahsilat kimliği başka bir plasiyere ait.", "FIELD_SALES_COLLECTION_ID_CONFLICT", 409);
            return (existing, true);
        }

        // The customer must be active in the tenant. The count is not limited to the caller's
        // branch.
        var customerExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM cari_hesap WHERE id = @Id AND tenant_id = @TenantId AND is_active = 1",
            new { Id = cmd.CustomerId, TenantId = scope.TenantId }, cancellationToken: ct));
        if (customerExists == 0)
            throw new FieldSalesValidationException("Müşteri bulunamadı ya da pasif.", "FIELD_SALES_CUSTOMER_NOT_FOUND", 404);

        // Unparsable or null text, or a time more than five minutes in the future, falls back to
        // now. For example, with now at 12:00 a client time of 12:04 is kept and 12:06 is
        // replaced.
        var collectedAt = DateTimeOffset.TryParse(cmd.CollectedAt, out var c) && c <= now.AddMinutes(5) ? c : now;

        try
        {
            // The insert and its audit entry share this transaction, so either both are stored or
            // neither is.
            using var tx = conn.BeginTransaction();
            await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO field_sales_collections
    (id, tenant_id, branch_id, salesperson_user_id, customer_id, amount_kurus, method, status, note,
     device_id, collected_at, created_at, updated_at)
VALUES (@Id, @TenantId, @BranchId, @UserId, @CustomerId, @Amount, @Method, 'PENDING', @Note,
     @DeviceId, @CollectedAt, @Now, @Now)
""", new
            {
                Id = id, scope.TenantId, scope.BranchId, UserId = scope.UserId,
                CustomerId = cmd.CustomerId, Amount = cmd.AmountKurus, Method = methodU,
                Note = string.IsNullOrWhiteSpace(cmd.Note) ? null : cmd.Note!.Trim(), DeviceId = cmd.DeviceId,
                CollectedAt = collectedAt.ToUniversalTime().ToString("O"), Now = now.ToString("O"),
            }, tx, cancellationToken: ct));
            // The audit payload records customer, amount and normalized method, with the
            // collection id passed as well.
            await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(
                scope.TenantId, scope.BranchId, scope.UserId, "COLLECTION_CREATED", "field_sales_collection", id, null,
                System.Text.Json.JsonSerializer.Serialize(new { CustomerId = cmd.CustomerId, AmountKurus = cmd.AmountKurus, Method = methodU }), null, null, cmd.DeviceId, null, id, true, null), ct);
            tx.Commit();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed insert may mean a concurrent request stored the same id first. The row is
            // re-read on a fresh connection and returned as a duplicate, otherwise the original
            // exception is rethrown. Cancellation is excluded from this path.
            using var check = _factory.Create();
            check.Open();
            var dup = await ReadAsync(check, scope, id, ct);
            if (dup is null) throw;
            return (dup, true);
        }

        // The re-read supplies the joined names and the dialect-formatted timestamps. false marks
        // a newly created row.
        return (await ReadAsync(conn, scope, id, ct) ?? throw new InvalidOperationException("Tahsilat okunamadı."), false);
    }

    /// <summary>
    /// Results are always limited to the caller's tenant and branch, and allReps false further
    /// limits them to the caller's own collections. All values are bound as parameters; only fixed
    /// SQL fragments are joined.
    /// </summary>
    public async Task<IReadOnlyList<CollectionView>> ListAsync(
        AuthenticatedScope scope, bool allReps, string? status, string? customerId, string? from, string? to, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var filters = new List<string> { "c.tenant_id = @TenantId", "c.branch_id = @BranchId" };
        if (!allReps) filters.Add("c.salesperson_user_id = @UserId");
        if (!string.IsNullOrWhiteSpace(status)) filters.Add("c.status = @Status");
        if (!string.IsNullOrWhiteSpace(customerId)) filters.Add("c.customer_id = @CustomerId");
        // from and to are passed as text and converted by the dialect so they compare as
        // timestamps.
        if (!string.IsNullOrWhiteSpace(from)) filters.Add("c.collected_at >= " + _dialect.TimestampFromText("@From"));
        if (!string.IsNullOrWhiteSpace(to)) filters.Add("c.collected_at <= " + _dialect.TimestampFromText("@To"));

        // Newest collections come first, capped at 500 rows with no paging.
        var sql = $"""
{SelectSql}
 WHERE {string.Join(" AND ", filters)}
 ORDER BY c.collected_at DESC
 LIMIT 500
""";
        var rows = await conn.QueryAsync<CollectionRow>(new CommandDefinition(sql,
            new { scope.TenantId, scope.BranchId, UserId = scope.UserId, Status = status, CustomerId = customerId, From = from, To = to },
            cancellationToken: ct));
        return rows.Select(ToView).ToList();
    }

    /// <summary>
    /// Posting links a pending collection to an existing ledger entry and does not create that
    /// entry itself.
    /// </summary>
    public async Task<CollectionView> PostAsync(AuthenticatedScope scope, string id, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var current = await ReadAsync(conn, scope, id, ct, tx)
            ?? throw new FieldSalesValidationException("Tahsilat bulunamadı.", "FIELD_SALES_COLLECTION_NOT_FOUND", 404);
        // An already posted row is returned unchanged, and the commit just closes the read-only
        // transaction.
        if (current.Status == "POSTED") { tx.Commit(); return current; }
        if (current.Status != "PENDING")
            throw new FieldSalesValidationException("Yalnız bekleyen tahsilat işlenebilir.", "FIELD_SALES_COLLECTION_NOT_PENDING", 409);
        // The ledger row is looked up by the collection's own id, so the cari entry must have been
        // created with that same id.
        var ledger = await conn.QuerySingleOrDefaultAsync<LedgerRow>(new CommandDefinition(
            "SELECT cari_id AS CariId, tutar_kurus AS Tutar, kaynak AS Kaynak, yon AS Yon FROM cari_hareket WHERE id = @Id AND tenant_id = @TenantId",
            new { Id = id, TenantId = scope.TenantId }, tx, cancellationToken: ct));
        // All four fields must match. For example, a collection of 15000 kuruş against a ledger
        // row of 14000 kuruş fails with 409, as does a yon other than 'alacak'.
        if (ledger is null || ledger.CariId != current.CustomerId || ledger.Tutar != current.AmountKurus || ledger.Kaynak != "tahsilat" || ledger.Yon != "alacak")
            throw new FieldSalesValidationException("Tahsilat cariye işlenmemiş. Önce cari tahsilatı yapın (aynı tutar ve müşteri).",
                "FIELD_SALES_COLLECTION_NOT_IN_LEDGER", 409);
        // The status = 'PENDING' condition keeps a row that changed since the read from being
        // overwritten.
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE field_sales_collections
   SET status = 'POSTED', posted_at = @Now, posted_by_user_id = @UserId, cari_hareket_id = @Id, updated_at = @Now
 WHERE id = @Id AND tenant_id = @TenantId AND status = 'PENDING'
""", new { Now = now.ToString("O"), scope.UserId, Id = id, scope.TenantId }, tx, cancellationToken: ct));
        await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId, "COLLECTION_POSTED", "field_sales_collection", id, null, null, null, null, null, null, null, true, null), ct);
        tx.Commit();
        // The view is re-read after commit to show posted_at and cari_hareket_id, with the
        // pre-update view as a fallback.
        return await ReadAsync(conn, scope, id, ct) ?? current;
    }

    /// <summary>
    /// Only the owning salesperson, or any caller with storeManager set, may cancel, and only while
    /// the row is PENDING.
    /// </summary>
    public async Task<CollectionView> CancelAsync(AuthenticatedScope scope, string id, string? reason, bool storeManager, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var current = await ReadAsync(conn, scope, id, ct, tx)
            ?? throw new FieldSalesValidationException("Tahsilat bulunamadı.", "FIELD_SALES_COLLECTION_NOT_FOUND", 404);
        // Ownership is checked before status, so a non-owner gets 403 even on an already cancelled
        // row.
        if (!storeManager && current.SalespersonUserId != scope.UserId)
            throw new FieldSalesValidationException("Bu tahsilat üzerinde yetkiniz yok.", "FIELD_SALES_NOT_OWNER", 403);
        if (current.Status == "CANCELLED") { tx.Commit(); return current; }
        // POSTED rows are rejected here, since reversal is done from the cari screen.
        if (current.Status != "PENDING")
            throw new FieldSalesValidationException("Cariye işlenmiş tahsilat buradan iptal edilemez; cari ekranından storno yapın.", "FIELD_SALES_COLLECTION_NOT_PENDING", 409);
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE field_sales_collections SET status = 'CANCELLED', cancel_reason = @Reason, cancelled_at = @Now, updated_at = @Now
 WHERE id = @Id AND tenant_id = @TenantId AND status = 'PENDING'
""", new { Reason = reason, Now = now.ToString("O"), Id = id, scope.TenantId }, tx, cancellationToken: ct));
        // The reason is serialized into the audit entry only when one was given.
        await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId, "COLLECTION_CANCELLED", "field_sales_collection", id, null, reason is null ? null : System.Text.Json.JsonSerializer.Serialize(new { Reason = reason }), null, null, null, null, null, true, null), ct);
        tx.Commit();
        return await ReadAsync(conn, scope, id, ct) ?? current;
    }

    /// <summary>Bakiye/ekstre hesabi: tenant+musteri bekleyen tahsilat toplami (integer kurus).</summary>
    public static Task<long> PendingTotalAsync(System.Data.IDbConnection conn, SqlDialect dialect, string tenantId, string customerId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT " + dialect.AsLong("COALESCE(SUM(amount_kurus), 0)") + " FROM field_sales_collections WHERE tenant_id = @TenantId AND customer_id = @CustomerId AND status = 'PENDING'",
            new { TenantId = tenantId, CustomerId = customerId }, cancellationToken: ct));

    /// <summary>
    /// Dapper mapping target. BranchId is read only for the branch check in ReadAsync and is not
    /// part of CollectionView.
    /// </summary>
    private sealed class CollectionRow
    {
        public string Id { get; set; } = ""; public string SalespersonUserId { get; set; } = "";
        public string? SalespersonName { get; set; }
        public string CustomerId { get; set; } = ""; public string? CustomerName { get; set; }
        public long AmountKurus { get; set; }
        public string Method { get; set; } = ""; public string Status { get; set; } = "";
        public string? Note { get; set; }
        public string CollectedAt { get; set; } = ""; public string? PostedAt { get; set; }
        public string? CariHareketId { get; set; } public string? CancelReason { get; set; }
        public string BranchId { get; set; } = "";
    }
    /// <summary>
    /// Holds the four ledger columns PostAsync compares against the collection.
    /// </summary>
    private sealed class LedgerRow { public string CariId { get; set; } = ""; public long Tutar { get; set; } public string Kaynak { get; set; } = ""; public string Yon { get; set; } = ""; }

    /// <summary>
    /// Shared by ReadAsync and ListAsync, with callers appending their own WHERE clause. Timestamps
    /// are turned into text through the dialect so both databases return the same string form.
    /// </summary>
    private string SelectSql => $"""
SELECT c.id AS Id, c.salesperson_user_id AS SalespersonUserId, u.full_name AS SalespersonName,
       c.customer_id AS CustomerId, ch.unvan AS CustomerName, c.amount_kurus AS AmountKurus, c.method AS Method,
       c.status AS Status, c.note AS Note, {_dialect.TimestampAsText("c.collected_at")} AS CollectedAt,
       {_dialect.TimestampAsText("c.posted_at")} AS PostedAt, c.cari_hareket_id AS CariHareketId, c.cancel_reason AS CancelReason,
       c.branch_id AS BranchId
  FROM field_sales_collections c
  LEFT JOIN users u ON u.id = c.salesperson_user_id
  LEFT JOIN cari_hesap ch ON ch.id = c.customer_id
""";

    /// <summary>
    /// The optional transaction lets PostAsync and CancelAsync read the row inside their own
    /// transaction. A row of another branch throws 403 instead of returning null.
    /// </summary>
    private async Task<CollectionView?> ReadAsync(System.Data.IDbConnection conn, AuthenticatedScope scope, string id, CancellationToken ct, System.Data.IDbTransaction? tx = null)
    {
        var row = await conn.QuerySingleOrDefaultAsync<CollectionRow>(new CommandDefinition(
            SelectSql + " WHERE c.id = @Id AND c.tenant_id = @TenantId", new { Id = id, scope.TenantId }, tx, cancellationToken: ct));
        if (row is null) return null;
        if (row.BranchId != scope.BranchId)
            throw new FieldSalesValidationException("Tahsilat bu şubeye ait değil.", "FIELD_SALES_WRONG_BRANCH", 403);
        return ToView(row);
    }

    /// <summary>
    /// Copies the row into the public view, leaving out BranchId.
    /// </summary>
    private static CollectionView ToView(CollectionRow r) => new(r.Id, r.SalespersonUserId, r.SalespersonName, r.CustomerId, r.CustomerName,
        r.AmountKurus, r.Method, r.Status, r.Note, r.CollectedAt, r.PostedAt, r.CariHareketId, r.CancelReason);
}
