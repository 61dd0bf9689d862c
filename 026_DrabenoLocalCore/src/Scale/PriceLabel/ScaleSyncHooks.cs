using System.Data;
using Dapper;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// Ürün değişikliklerinden kaynaklanan terazi etiketi gönderim (<c>scale_sync_jobs</c>) üretimi.
/// Çağıranlar <b>kendi aktif transaction'ı içinde</b> çağırır; işler oluşturulurken <c>row_version=1</c>'dir.
/// </summary>
public static class ScaleSyncHooks
{
    /// <summary>
    /// Verilen ürünlere <b>işaretli</b> (<c>product_scale_assignments.enabled=1</c>)
    /// ve <b>otomatik gönderime açık</b> (<c>scale_devices.auto_sync_enabled=1</c>)
    /// aktif terazileri döndürür. İşaretli ama <c>auto_sync_enabled=0</c> terazi sessizce atlanır.
    /// Bu çağrı okuma yapar; bağlantı/tx çağıranınki.
    /// </summary>
    public static async Task<IReadOnlyList<string>> AutoSyncScaleIdsForProductsAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId,
        IReadOnlyCollection<string> productIds, CancellationToken ct)
    {
        // Empty input returns an empty list without querying.
        if (productIds.Count == 0)
            return [];
        // Eşleme yoksa (ürün hiçbir teraziye atanmamış) → boş liste → otomatik iş yok.
        var ids = await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT a.scale_id
              FROM product_scale_assignments a
              JOIN scale_devices d ON d.id = a.scale_id AND d.deleted_at IS NULL AND d.enabled = 1 AND d.auto_sync_enabled = 1
             WHERE a.tenant_id = @TenantId AND a.enabled = 1 AND a.product_id IN @ProductIds
            """,
            new { TenantId = tenantId, ProductIds = productIds }, tx, cancellationToken: ct));
        // DISTINCT already removes scales shared by several of the products.
        return ids.ToList();
    }

    /// <summary>
    /// Ürünlere otomatik gönderime açık olarak atanmış terazilerin tümü için FULL_SYNC işi oluşturur.
    /// </summary>
    public static async Task<IReadOnlyList<string>> EnqueueFullSyncForProductsAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId,
        IReadOnlyCollection<string> productIds, string createdBy, DateTimeOffset now,
        CancellationToken ct)
    {
        // This runs in the caller's transaction. When no scale matches, nothing is enqueued and
        // the result is empty.
        var scaleIds = await AutoSyncScaleIdsForProductsAsync(conn, tx, tenantId, productIds, ct);

        return await EnqueueFullSyncForScalesAsync(conn, tx, tenantId, branchId, scaleIds,
            createdBy, now, ct);
    }

    /// <summary>
    /// Verilen her terazi için FULL_SYNC işi oluşturur; terazide bekleyen (PENDING) bir FULL_SYNC varsa
    /// yenisi eklenmez, mevcut iş tazelenir. Oluşturulan/tazelenen iş kimliklerini döndürür.
    /// </summary>
    public static async Task<IReadOnlyList<string>> EnqueueFullSyncForScalesAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId,
        IReadOnlyCollection<string> scaleIds, string createdBy, DateTimeOffset now,
        CancellationToken ct)
    {
        var result = new List<string>(scaleIds.Count);
        foreach (var scaleId in scaleIds)
        {
            // UPSERT: Bu terazi için pending FULL_SYNC varsa next_attempt_at/retry alanlarını tazele, yoksa yeni iş ekle.
            var existing = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                """
                SELECT id FROM scale_sync_jobs
                 WHERE scale_id=@ScaleId AND operation='FULL_SYNC' AND status='PENDING'
                 ORDER BY created_at DESC LIMIT 1
                """,
                new { ScaleId = scaleId }, tx, cancellationToken: ct));

            // A PENDING FULL_SYNC for this scale is reused instead of adding a second one. Its
            // next_attempt_at moves to now and its attempts and error fields are cleared, so a job
            // that is waiting out a retry becomes due at once.
            if (existing is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE scale_sync_jobs
                       SET next_attempt_at=@Now, attempts=0, last_error_code=NULL, last_error_masked=NULL,
                           row_version=row_version+1
                     WHERE id=@Id
                    """,
                    new { Id = existing, Now = now }, tx, cancellationToken: ct));
                // Refreshed ids are returned as well, so the caller signals them the same way as
                // new ones.
                result.Add(existing);
                continue;
            }

            // The new id also serves as idempotency_key. The job starts as PENDING, is due
            // immediately and allows up to 5 attempts.
            var id = Ulid.NewUlid(now).ToString();
            // FULL_SYNC: product_id NULL, plu NULL, payload_hash NULL.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO scale_sync_jobs
                  (id, tenant_id, branch_id, scale_id, product_id, operation, plu, payload_hash,
                   status, attempts, max_attempts, next_attempt_at, idempotency_key, created_by, created_at, row_version)
                VALUES
                  (@Id, @TenantId, @BranchId, @ScaleId, NULL, 'FULL_SYNC', NULL, NULL,
                   'PENDING', 0, 5, @Now, @Id, @CreatedBy, @Now, 1)
                """,
                new { Id = id, TenantId = tenantId, BranchId = branchId, ScaleId = scaleId, CreatedBy = createdBy, Now = now }, tx, cancellationToken: ct));
            result.Add(id);
        }

        return result;
    }

    /// <summary>
    /// Wakes the worker once per job id. With no signal or no ids this does nothing, and the jobs
    /// wait for the worker's periodic due sweep.
    /// </summary>
    public static async Task SignalAsync(ScaleSyncQueueSignal? signal, IReadOnlyList<string> jobIds, CancellationToken ct)
    {
        if (signal is null || jobIds.Count == 0)
            return;
        foreach (var jobId in jobIds)
            await signal.Writer.WriteAsync(jobId, ct);
    }
}
