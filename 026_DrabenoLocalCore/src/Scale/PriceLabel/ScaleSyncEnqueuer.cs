using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.DeviceSdk.PriceLabelScale;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// Products module mutation yollarından çağrılan iş kuyruğu üretici.
/// Aynı ürün için PENDING iş varsa yeni iş üretmek yerine mevcut satır yeniden kullanılır.
/// Yalnızca çağrı anındaki bir tx argümanıyla çalışır.
/// </summary>
public sealed class ScaleSyncEnqueuer
{
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;

    public ScaleSyncEnqueuer(SqlDialect dialect, TimeProvider clock)
    { _dialect = dialect; _clock = clock; }

    /// <summary>Tüm cihazlara yayılan ürün güncellemesi (update/activate/deactivate/scaleEnabled).</summary>
    /// <param name="autoOnly">true ise yalnızca AutoSyncEnabled cihazlara job üret.</param>
    public async Task<IReadOnlyList<string>> EnqueueProductUpdateAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string branchId,
        string productId, string? createdBy, bool autoOnly, CancellationToken ct)
    {
        // Hedef cihazlar + PLU.
        var targetSql = """
SELECT a.scale_id, a.plu
  FROM product_scale_assignments a
  JOIN scale_devices d ON d.id = a.scale_id AND d.deleted_at IS NULL AND d.enabled = 1
 WHERE a.tenant_id = @TenantId AND a.product_id = @ProductId AND a.enabled = 1
""" + "\n   " + (autoOnly ? "AND d.auto_sync_enabled = 1" : string.Empty);
        // The autoOnly filter is appended after a newline so it stays separate from the last WHERE
        // condition.
        var targets = await conn.QueryAsync<(string ScaleId, string Plu)>(new CommandDefinition(targetSql, new { TenantId = tenantId, ProductId = productId }, transaction: tx, cancellationToken: ct));

        var jobIds = new List<string>();
        // One timestamp for the whole batch, so every job from this call shares the same
        // created_at and next_attempt_at.
        var now = _clock.GetUtcNow();
        foreach (var (scaleId, plu) in targets)
        {
            var jobId = await EnqueueOneAsync(conn, tx, tenantId, branchId, scaleId, productId, plu,
                ScaleSyncOperation.Update, createdBy, now, ct);
            if (jobId is not null) jobIds.Add(jobId);
        }
        return jobIds;
    }

    /// <summary>
    /// Tek cihaz için "tüm dahil ürünleri submit et" retry kuyruğu.
    /// Cihazın yeniden gönderim isteği geldiğinde: aktif atamaları olan her ürün için
    /// job üret. DELETE işleri burada üretilmez.
    /// </summary>
    public async Task<IReadOnlyList<string>> EnqueueScaleRefreshAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string branchId,
        string scaleId, string? createdBy, CancellationToken ct)
    {
        // Unlike AssignedProducts in the device list, inactive or non-weighted products are still
        // queued here, and the scale's deleted or enabled state is not checked.
        const string TargetSql = """
SELECT a.product_id, a.plu
  FROM product_scale_assignments a
  JOIN products p ON p.id = a.product_id AND p.deleted_at IS NULL AND p.scale_enabled = 1
 WHERE a.tenant_id=@TenantId AND a.scale_id=@ScaleId AND a.enabled=1
""";
        var targets = await conn.QueryAsync<(string ProductId, string Plu)>(new CommandDefinition(TargetSql, new { TenantId = tenantId, ScaleId = scaleId }, transaction: tx, cancellationToken: ct));
        var now = _clock.GetUtcNow();
        var jobIds = new List<string>();
        foreach (var (productId, plu) in targets)
        {
            var jobId = await EnqueueOneAsync(conn, tx, tenantId, branchId, scaleId, productId, plu,
                ScaleSyncOperation.Update, createdBy, now, ct);
            if (jobId is not null) jobIds.Add(jobId);
        }
        return jobIds;
    }

    /// <summary>
    /// (cihaz, ürün) çifti için idempotent kuyruk üret.
    /// Mevcut PENDING job ADD/UPDATE ise -> yeniden kullan, satır update edilir.
    /// Mevcut PENDING job DELETE ise -> DELETE job'unu iptal et, yeni ADD ekle.
    /// </summary>
    public async Task<string?> EnqueueOneAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId,
        string scaleId, string? productId, string? plu, ScaleSyncOperation operation,
        string? createdBy, DateTimeOffset now, CancellationToken ct)
    {
        if (operation == ScaleSyncOperation.ClearAll)
        {
            // Cihaz seviyesindeki iş her zaman kendi satırı olarak eklenir; ürün/PLU taşımaz, agregasyon yoktur.
            return await InsertAsync(conn, tx, tenantId, branchId, scaleId, null, null, operation, createdBy, now, ct);
        }

        const string PendingSql = """
SELECT id, operation FROM scale_sync_jobs
 WHERE scale_id=@ScaleId AND product_id=@ProductId AND status='PENDING'
 ORDER BY created_at DESC LIMIT 1
""";
        var existing = productId is null
            ? null
            : await conn.QuerySingleOrDefaultAsync<(string Id, string? Operation)?>(new CommandDefinition(PendingSql, new { ScaleId = scaleId, ProductId = productId }, tx, cancellationToken: ct));

        // A pending ADD followed by DELETE is a pure revert; a repeated DELETE reuses the pending row.
        if (operation == ScaleSyncOperation.Delete)
        {
            if (existing is null)
            {
                return await InsertAsync(conn, tx, tenantId, branchId, scaleId, productId, plu, operation, createdBy, now, ct);
            }

            switch (existing.Value.Operation)
            {
                // The scale never received this add, so cancelling it is enough and no job id is
                // returned.
                case "ADD":
                    await CancelAsync(conn, tx, existing.Value.Id, now, ct);
                    return null;
                case "DELETE":
                    return existing.Value.Id;
                // A pending UPDATE is replaced by a DELETE, since the update would be sent for a
                // product about to be removed.
                default:
                    await CancelAsync(conn, tx, existing.Value.Id, now, ct);
                    return await InsertAsync(conn, tx, tenantId, branchId, scaleId, productId, plu, operation, createdBy, now, ct);
            }
        }

        if (existing is null)
        {
            return await InsertAsync(conn, tx, tenantId, branchId, scaleId, productId, plu, operation, createdBy, now, ct);
        }

        // Mevcut PENDING satır DELETE ise -> cancel + new ADD.
        if (existing.Value.Operation == "DELETE")
        {
            await CancelAsync(conn, tx, existing.Value.Id, now, ct);
            // Always ADD, whatever operation was asked, because the pending delete would have
            // removed the product from the scale.
            return await InsertAsync(conn, tx, tenantId, branchId, scaleId, productId, plu, ScaleSyncOperation.Add, createdBy, now, ct);
        }

        // Aksi halde mevcut satırı reuse et.
        const string ReuseSql = """
UPDATE scale_sync_jobs
   SET plu=@Plu, payload_hash=NULL, attempts=0, next_attempt_at=@Now,
       last_error_code=NULL, last_error_masked=NULL, row_version=row_version+1
 WHERE id=@Id
""";
        // The row keeps its original operation, so a pending ADD stays ADD. Attempts reset to 0
        // and next_attempt_at = now makes the job due again with a full retry budget.
        await conn.ExecuteAsync(new CommandDefinition(ReuseSql, new
        {
            Id = existing.Value.Id, Plu = plu, Now = now,
        }, tx, cancellationToken: ct));
        return existing.Value.Id;
    }

    /// <summary>
    /// New jobs start PENDING with 0 of 5 attempts and are due at once; the job id doubles as the
    /// idempotency key.
    /// </summary>
    private async Task<string> InsertAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId,
        string scaleId, string? productId, string? plu, ScaleSyncOperation operation, string? createdBy, DateTimeOffset now, CancellationToken ct)
    {
        var id = Ulid.NewUlid(now).ToString();
        const string Sql = """
INSERT INTO scale_sync_jobs
  (id, tenant_id, branch_id, scale_id, product_id, operation, plu, payload_hash,
   status, attempts, max_attempts, next_attempt_at, idempotency_key, created_by,
   created_at, row_version)
VALUES
  (@Id, @TenantId, @BranchId, @ScaleId, @ProductId, @Operation, @Plu, NULL,
   'PENDING', 0, 5, @Now, @Idempotency, @CreatedBy, @Now, 1)
""";
        await conn.ExecuteAsync(new CommandDefinition(Sql, new
        {
            Id = id, TenantId = tenantId, BranchId = branchId,
            ScaleId = scaleId, ProductId = productId,
            Operation = operation.ToString().ToUpperInvariant(),
            Plu = plu, Now = now, Idempotency = id, CreatedBy = createdBy,
        }, tx, cancellationToken: ct));
        return id;
    }

    private static async Task CancelAsync(IDbConnection conn, IDbTransaction? tx, string id, DateTimeOffset now, CancellationToken ct)
    {
        // Matches only PENDING rows, so a job that has moved to PROCESSING is left running.
        const string Sql = """
UPDATE scale_sync_jobs
   SET status='CANCELLED', completed_at=@Now, row_version=row_version+1
 WHERE id=@Id AND status='PENDING'
""";
        await conn.ExecuteAsync(new CommandDefinition(Sql, new { Id = id, Now = now }, tx, cancellationToken: ct));
    }
}
