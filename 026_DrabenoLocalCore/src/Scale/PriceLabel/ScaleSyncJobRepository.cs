/*
 * Keeps price-label sync jobs for scales in scale_sync_jobs and moves them through PENDING,
 * PROCESSING, SUCCESS and FAILED, logging each finished try in scale_sync_attempts. A worker first
 * calls RecoverStaleProcessingAsync, then lists due ids, claims each with TryClaimAsync and ends
 * it with CompleteSuccessAsync or FailAsync, which may return it to PENDING with a backoff delay.
 * The last-success hash queries and MarkScalePendingSubsumedAsync let callers skip or collapse
 * downloads a scale already has. The remaining methods serve history, counts, manual full syncs
 * and retries. Every method opens its own connection, and all times come from the injected
 * TimeProvider.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// 后台队列 — scale_sync_jobs / scale_sync_attempts 的数据访问。
/// </summary>
public sealed class ScaleSyncJobRepository
{
    /// <summary>
    /// Indexed by the Attempts value after the claim and clamped to the last entry, so the first
    /// failure waits 3 s, the second 10 s, the third 30 s and the fourth or later 60 s; the 1 s
    /// entry is used only when Attempts is 0.
    /// </summary>
    private static readonly int[] BackoffSeconds = { 1, 3, 10, 30, 60 };
    /// <summary>
    /// A PROCESSING job whose started_at is older than this counts as abandoned and is reset by
    /// RecoverStaleProcessingAsync.
    /// </summary>
    private static readonly TimeSpan StaleProcessing = TimeSpan.FromMinutes(10);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;

    public ScaleSyncJobRepository(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    /// <summary>
    /// Aliases match the ScaleSyncJobRow property names so Dapper maps by name; PeekAsync,
    /// TryClaimAsync, GetAsync and ListHistoryAsync share this list.
    /// </summary>
    private string SelectColumns()
    {
        // 日期列经 SqlDialect 统一转为文本。
        return $"""
            id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", scale_id AS "ScaleId",
            product_id AS "ProductId", operation AS "Operation", plu AS "Plu", payload_hash AS "PayloadHash",
            status AS "Status", result_state AS "ResultState", attempts AS "Attempts", max_attempts AS "MaxAttempts",
            {_dialect.TimestampAsText("next_attempt_at")} AS "NextAttemptAt", idempotency_key AS "IdempotencyKey",
            last_error_code AS "LastErrorCode", last_error_masked AS "LastErrorMasked",
            {_dialect.TimestampAsText("created_at")} AS "CreatedAt",
            {_dialect.TimestampAsText("started_at")} AS "StartedAt",
            {_dialect.TimestampAsText("completed_at")} AS "CompletedAt",
            row_version AS "RowVersion"
            """;
    }

    public async Task<int> RecoverStaleProcessingAsync(CancellationToken ct)
    {
        // At 12:30 the threshold is 12:20, so only jobs started before 12:20 are reset; attempts
        // is not touched, so the increment from the abandoned claim still counts toward
        // MaxAttempts.
        var threshold = _clock.GetUtcNow() - StaleProcessing;
        using var conn = _factory.Create();
        conn.Open();
        // Returns how many jobs were put back; they become due at once because next_attempt_at is
        // set to now.
        return await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE scale_sync_jobs
                   SET status='PENDING', next_attempt_at=@Now
                 WHERE status='PROCESSING' AND started_at < @Threshold
                """, new { Now = _clock.GetUtcNow(), Threshold = threshold }, cancellationToken: ct));
    }

    public async Task<IReadOnlyList<string>> GetDueJobIdsAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The list is only a snapshot, so another worker may take an id first; each id must still
        // go through TryClaimAsync.
        var rows = await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT id FROM scale_sync_jobs
             WHERE status='PENDING' AND (next_attempt_at IS NULL OR next_attempt_at <= @Now)
             ORDER BY next_attempt_at, created_at
            """, new { Now = _clock.GetUtcNow() }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// PeekAsync：非原子读取指定作业的当前状态。
    /// 用于 Worker 执行前检查作业是否被取消或删除。
    /// </summary>
    public async Task<ScaleSyncJobRow?> PeekAsync(string jobId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await conn.QuerySingleOrDefaultAsync<ScaleSyncJobRow>(new CommandDefinition(
            "SELECT " + SelectColumns() + " FROM scale_sync_jobs WHERE id=@Id", new { Id = jobId },
            cancellationToken: ct));
    }

    public async Task<ScaleSyncJobRow?> TryClaimAsync(string jobId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var now = _clock.GetUtcNow();
        // The UPDATE repeats the PENDING and due checks, so it is itself the claim: when two
        // workers race for one id, only one matches a row and the other gets 0.
        var affected = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE scale_sync_jobs
                   SET status='PROCESSING', started_at=@Now, attempts=attempts+1, row_version=row_version+1
                 WHERE id=@Id AND status='PENDING' AND (next_attempt_at IS NULL OR next_attempt_at <= @Now)
                """, new { Id = jobId, Now = now }, cancellationToken: ct));
        // Zero rows means the job is missing, already claimed, finished or not yet due.
        if (affected == 0) return null;
        // Re-reading returns the new attempts and started_at; FailAsync and InsertAttemptAsync use
        // that Attempts as the attempt number.
        return await conn.QuerySingleOrDefaultAsync<ScaleSyncJobRow>(new CommandDefinition(
            "SELECT " + SelectColumns() + " FROM scale_sync_jobs WHERE id=@Id", new { Id = jobId },
            cancellationToken: ct));
    }

    public async Task CompleteSuccessAsync(ScaleSyncJobRow job, string resultState, string payloadHash, long durationMs, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // The job update and the attempt row commit together, so the history never shows an
        // attempt the job does not reflect, or the reverse.
        using var tx = conn.BeginTransaction();
        try
        {
            // Clearing the error columns keeps a success after earlier failures from still showing
            // the old error.
            await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE scale_sync_jobs
                       SET status='SUCCESS', result_state=@ResultState, payload_hash=@PayloadHash,
                           completed_at=@Now, last_error_code=NULL, last_error_masked=NULL, row_version=row_version+1
                     WHERE id=@Id
                    """, new { Id = job.Id, ResultState = resultState, PayloadHash = payloadHash, Now = now },
                tx, cancellationToken: ct));
            await InsertAttemptAsync(conn, tx, job, "SUCCESS", resultState, null, null, durationMs, now, ct);
            tx.Commit();
        }
        catch
        {
            // After a rollback the job stays PROCESSING until RecoverStaleProcessingAsync resets
            // it, which happens once it is more than ten minutes old.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// 失败写入：可重试且未达上限时按退避表复位为 PENDING，否则置为 FAILED；
    /// 与 attempt 记录在同一事务内落盘。
    /// </summary>
    public async Task FailAsync(ScaleSyncJobRow job, string errorCode, string errorMasked, bool retryable, long durationMs, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // With MaxAttempts 5, a retryable error on attempt 5 still ends in FAILED because 5 < 5 is
        // false.
        var nextRetry = retryable && job.Attempts < job.MaxAttempts;
        // Worked out even when no retry follows; for example, Attempts 2 failing at 10:00:00 gives
        // 10:00:10.
        var backoff = now.AddSeconds(BackoffSeconds[Math.Min(job.Attempts, BackoffSeconds.Length - 1)]);
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            if (nextRetry)
            {
                // attempts is left as it is; the next TryClaimAsync raises it again.
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE scale_sync_jobs
                       SET status='PENDING', next_attempt_at=@Next, last_error_code=@Code,
                           last_error_masked=@Masked, row_version=row_version+1
                     WHERE id=@Id
                    """, new { Id = job.Id, Next = backoff, Code = errorCode, Masked = errorMasked },
                    tx, cancellationToken: ct));
            }
            else
            {
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE scale_sync_jobs
                       SET status='FAILED', completed_at=@Now, last_error_code=@Code,
                           last_error_masked=@Masked, row_version=row_version+1
                     WHERE id=@Id
                    """, new { Id = job.Id, Now = now, Code = errorCode, Masked = errorMasked },
                    tx, cancellationToken: ct));
            }
            // The attempt is logged as FAILED in both branches; only the job's status shows
            // whether it will be retried.
            await InsertAttemptAsync(conn, tx, job, "FAILED", null, errorCode, errorMasked, durationMs, now, ct);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// tx may be null, and then the insert runs outside a transaction. AttemptNo is the job's
    /// Attempts as passed in. started_at and completed_at both get now, so the real length is only
    /// in duration_ms.
    /// </summary>
    private async Task InsertAttemptAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        ScaleSyncJobRow job, string result, string? resultState, string? errorCode, string? errorMasked,
        long durationMs, DateTimeOffset now, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO scale_sync_attempts
              (id, job_id, attempt_no, result, result_state, error_code, error_masked, duration_ms,
               started_at, completed_at, created_at)
            VALUES
              (@Id, @JobId, @AttemptNo, @Result, @ResultState, @ErrorCode, @ErrorMasked, @DurationMs,
               @Started, @Now, @Now)
            """, new
        {
            Id = Ulid.NewUlid(now).ToString(),
            JobId = job.Id,
            AttemptNo = job.Attempts,
            Result = result,
            ResultState = resultState,
            ErrorCode = errorCode,
            ErrorMasked = errorMasked,
            DurationMs = durationMs,
            Started = now,
            Now = now,
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// 上次成功 payloadHash 去重取基线：
    /// 同一商品最近一次 SUCCESS 任务的 payloadHash；用于决定设备是否需要再收到一次下载。
    /// </summary>
    public async Task<string?> LastSuccessHashAsync(string scaleId, string productId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Returns null when the scale has never had a successful job for the product with a stored
        // hash.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT payload_hash FROM scale_sync_jobs
             WHERE scale_id=@ScaleId AND product_id=@ProductId AND status='SUCCESS' AND payload_hash IS NOT NULL
             ORDER BY completed_at DESC LIMIT 1
            """, new { ScaleId = scaleId, ProductId = productId }, cancellationToken: ct));
    }

    /// <summary>
    /// 目录级基线：该设备最近一次 SUCCESS 任务的 payloadHash。
    /// </summary>
    public async Task<string?> LastSuccessCatalogHashAsync(string scaleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // With no product or operation filter, the newest success of any job for the scale counts,
        // including per-product jobs.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT payload_hash FROM scale_sync_jobs
             WHERE scale_id=@ScaleId AND status='SUCCESS' AND payload_hash IS NOT NULL
             ORDER BY completed_at DESC LIMIT 1
            """, new { ScaleId = scaleId }, cancellationToken: ct));
    }

    /// <summary>
    /// 把该设备除 exceptJobId 之外的全部 PENDING 任务一并置为 SUCCESS，
    /// 写入给定的 result_state 与目录指纹。返回终结数。
    /// </summary>
    public async Task<int> MarkScalePendingSubsumedAsync(string scaleId, string exceptJobId, string resultState,
        string? catalogHash, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Only PENDING jobs other than exceptJobId are closed, so the running job and any
        // PROCESSING or FAILED jobs are left alone; no attempt rows are written for them.
        return await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE scale_sync_jobs
               SET status='SUCCESS', result_state=@State, payload_hash=@Hash, completed_at=@Now,
                   last_error_code=NULL, last_error_masked=NULL, row_version=row_version+1
             WHERE scale_id=@ScaleId AND status='PENDING' AND id<>@Except
            """, new
        {
            ScaleId = scaleId, Except = exceptJobId,
            State = resultState, Hash = catalogHash, Now = _clock.GetUtcNow(),
        }, cancellationToken: ct));
    }

    public async Task<ScaleSyncJobRow?> GetAsync(string tenantId, string id, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The tenant filter makes an id that belongs to another tenant return null.
        return await conn.QuerySingleOrDefaultAsync<ScaleSyncJobRow>(new CommandDefinition(
            "SELECT " + SelectColumns() + " FROM scale_sync_jobs WHERE tenant_id=@TenantId AND id=@Id",
            new { TenantId = tenantId, Id = id }, cancellationToken: ct));
    }

    public async Task<IReadOnlyList<ScaleSyncJobDto>> ListHistoryAsync(string tenantId, string scaleId, int limit, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryListSafeAsync<ScaleSyncJobRow>(new CommandDefinition(
            "SELECT " + SelectColumns() + " FROM scale_sync_jobs" +
            " WHERE tenant_id=@TenantId AND scale_id=@ScaleId" +
            " ORDER BY created_at DESC LIMIT @Limit",
            new { TenantId = tenantId, ScaleId = scaleId, Limit = limit }, cancellationToken: ct));
        // The DTO drops the tenant, branch, payload hash and masked error text, and shows only the
        // error code.
        return rows.Select(r => new ScaleSyncJobDto(
            r.Id, r.ScaleId, r.Operation, r.Plu, r.Status, r.ResultState,
            r.Attempts, r.LastErrorCode, r.CreatedAt, r.CompletedAt)).ToList();
    }

    public async Task<(long PendingCount, long FailedCount)> CountsAsync(string tenantId, string scaleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // PROCESSING jobs count as pending here, so a job that is running is included in the first
        // number.
        var pending = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM scale_sync_jobs WHERE tenant_id=@TenantId AND scale_id=@ScaleId AND status IN ('PENDING','PROCESSING')",
            new { TenantId = tenantId, ScaleId = scaleId }, cancellationToken: ct));
        var failed = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM scale_sync_jobs WHERE tenant_id=@TenantId AND scale_id=@ScaleId AND status='FAILED'",
            new { TenantId = tenantId, ScaleId = scaleId }, cancellationToken: ct));
        return (pending, failed);
    }

    /// <summary>
    /// 为设备创建一个 FULL_SYNC 作业，此方法不做去重。
    /// 返回作业 ID。
    /// </summary>
    public async Task<string> CreateFullSyncJobAsync(string tenantId, string branchId, string scaleId, string createdBy, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // The id also serves as idempotency_key, so each call makes a new job. max_attempts is
        // fixed at 5, and next_attempt_at is now, so the job is due at once.
        var id = Ulid.NewUlid(now).ToString();
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO scale_sync_jobs
              (id, tenant_id, branch_id, scale_id, product_id, operation, plu, payload_hash,
               status, attempts, max_attempts, next_attempt_at, idempotency_key, created_by, created_at, row_version)
            VALUES
              (@Id, @TenantId, @BranchId, @ScaleId, NULL, 'FULL_SYNC', NULL, NULL,
               'PENDING', 0, 5, @Now, @Id, @CreatedBy, @Now, 1)
            """, new { Id = id, TenantId = tenantId, BranchId = branchId, ScaleId = scaleId,
                      CreatedBy = createdBy, Now = now }, cancellationToken: ct));
        return id;
    }

    /// <summary>
    /// 指定设备当前已到期的 PENDING 作业 ID，最早就绪者优先。
    /// </summary>
    public async Task<IReadOnlyList<string>> GetDueJobIdsForScaleAsync(string tenantId, string scaleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The same as GetDueJobIdsAsync, limited to one tenant and one scale.
        var rows = await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT id FROM scale_sync_jobs
             WHERE tenant_id=@TenantId AND scale_id=@ScaleId AND status='PENDING'
               AND (next_attempt_at IS NULL OR next_attempt_at <= @Now)
             ORDER BY next_attempt_at, created_at
            """, new { TenantId = tenantId, ScaleId = scaleId, Now = _clock.GetUtcNow() }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>失败重试：把 FAILED 任务全部复位为 PENDING，attempts 归零。</summary>
    public async Task<int> RetryFailedAsync(string tenantId, string scaleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Setting attempts to 0 gives back the full MaxAttempts budget and restarts the backoff at
        // 3 s; the last error stays until the next success clears it.
        return await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE scale_sync_jobs
               SET status='PENDING', attempts=0, next_attempt_at=@Now, row_version=row_version+1
             WHERE tenant_id=@TenantId AND scale_id=@ScaleId AND status='FAILED'
            """, new { TenantId = tenantId, ScaleId = scaleId, Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }
}
