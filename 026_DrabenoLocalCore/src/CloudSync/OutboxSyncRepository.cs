/*
 * Keeps the outbox_events table for a push worker. Pending and Failed rows are claimed under a
 * time-limited lease, then each claimed row is marked Sent, Failed with exponential backoff, or
 * Dead. Marking rows sent or failed also writes the "push" row of sync_cursors in the same
 * transaction, and the health and status reads take their cursor data from that row. Dead rows can
 * be re-queued outright or sorted by RecoverDeadAsync, Sent rows can be re-queued by seq range,
 * and PruneSentAsync deletes old Sent rows after raising the seq floor. Batched updates split IDs
 * into chunks of 500, with one UPDATE and one named parameter per ID in each chunk, all inside one
 * transaction.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// 推送 worker 用的 Outbox 存储操作：认领批次、标记已送达/失败、健康指标。
/// </summary>
public sealed class OutboxSyncRepository
{
    /// <summary>
    /// Channel key of the cursor row in sync_cursors that this class reads and upserts.
    /// </summary>
    private const string PushCursorChannel = "push";
    /// <summary>
    /// Upper bound, in UTF-16 chars, on text stored in last_error; Truncate keeps the first 1000
    /// chars of a 1500-char error.
    /// </summary>
    private const int MaxErrorLen = 1000;

    /// <summary>按 ID 分块时每条 UPDATE 的最大 ID 数。</summary>
    private const int MarkSentChunkSize = 500;

    /// <summary>
    /// Same value as MarkSentChunkSize, visible inside the assembly.
    /// </summary>
    internal const int MarkSentChunkSizeForTests = MarkSentChunkSize;

    /// <summary>
    /// A new connection comes from the factory on each call. The dialect supplies the SQL fragments
    /// that differ by database, such as timestamps as text, ID parameter wrapping and status
    /// filtering. The clock is the only source of "now" for leases, backoff, lag and cursor
    /// timestamps.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;

    public OutboxSyncRepository(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    /// <summary>
    /// Aliases each column to an OutboxRow property name so Dapper can map it, and turns timestamps
    /// into text through the dialect. The text ends at FROM outbox_events, so callers append a
    /// newline and their own WHERE clause.
    /// </summary>
    private string SelectColumns => $"""
        SELECT id AS "Id", seq AS "Seq", tenant_id AS "TenantId", branch_id AS "BranchId", terminal_id AS "TerminalId",
               aggregate_type AS "AggregateType", aggregate_id AS "AggregateId", event_type AS "EventType",
               payload_json AS "PayloadJson", schema_version AS "SchemaVersion", aggregate_version AS "AggregateVersion",
               attempt_count AS "AttemptCount", last_error AS "LastError", status AS "Status",
               failure_category AS "FailureCategory",
               correlation_id AS "CorrelationId", causation_id AS "CausationId",
               {_dialect.TimestampAsText("occurred_at")} AS "OccurredAt",
               {_dialect.TimestampAsText("created_at")} AS "CreatedAt"
        FROM outbox_events
        """;

    /// <summary>原子认领一批待送达行；认领数与查询数不符时回滚并返回空。</summary>
    public Task<IReadOnlyList<OutboxRow>> ClaimBatchAsync(int batchSize, CancellationToken ct)
        => ClaimBatchAsync(batchSize, "local", TimeSpan.FromSeconds(120), ct);

    /// <summary>
    /// A row can be claimed when it is Pending or Failed, its backoff has passed, and its lease is
    /// free, expired or already held by the same owner, so an owner can re-take its own rows. Rows
    /// are read in seq order. A chunked UPDATE then re-checks the lease and stamps owner and
    /// expiry. If any chunk updates fewer rows than it was given, the whole claim is rolled back
    /// and an empty list is returned.
    /// </summary>
    public async Task<IReadOnlyList<OutboxRow>> ClaimBatchAsync(int batchSize, string owner, TimeSpan lease, CancellationToken ct, IReadOnlyCollection<string>? onlyEventTypes = null)
    {
        var now = _clock.GetUtcNow();
        // A lease of zero or less falls back to 120 s, so the lease always ends after now.
        var until = now + (lease > TimeSpan.Zero ? lease : TimeSpan.FromSeconds(120));
        using var conn = _factory.Create();
        conn.Open();
        // A null or empty filter means all event types; otherwise Dapper expands the @Types array
        // into an IN list.
        var typeFilter = onlyEventTypes is { Count: > 0 } ? " AND event_type IN @Types" : string.Empty;
        using var tx = conn.BeginTransaction();
        try
        {
            var rows = (await conn.QueryAsync<OutboxRow>(new CommandDefinition(SelectColumns + $"""

                WHERE status IN ('Pending','Failed') AND (next_attempt_at IS NULL OR next_attempt_at <= @Now){typeFilter}
                  AND (claimed_until IS NULL OR claimed_until <= @Now OR claimed_by = @Owner)
                ORDER BY seq
                LIMIT @Batch
                """, new { Now = now, Batch = batchSize, Owner = owner, Types = onlyEventTypes?.ToArray() },
                transaction: tx, cancellationToken: ct))).ToList();
            // The IDs read in this transaction are claimed in chunks of at most 500, so 1200 rows
            // need three UPDATEs of 500, 500 and 200.
            for (var offset = 0; offset < rows.Count; offset += MarkSentChunkSize)
            {
                var take = Math.Min(MarkSentChunkSize, rows.Count - offset);
                var param = new DynamicParameters();
                param.Add("Owner", owner);
                param.Add("Until", until);
                param.Add("Now", now);
                // Parameter names restart at Id0 for each chunk because each chunk is its own
                // command.
                for (var i = 0; i < take; i++) param.Add(IdParamName(i), rows[offset + i].Id);
                var claimSql = BuildClaimSql(_dialect, take);
                var claimed = await conn.ExecuteAsync(new CommandDefinition(claimSql, param, transaction: tx, cancellationToken: ct));
                // A shortfall means some selected row no longer passed the lease check when it was
                // updated. For example, 3 selected and 2 updated rolls back every chunk, including
                // chunks that already succeeded, so no partial batch is ever returned.
                if (claimed != take)
                {
                    tx.Rollback();
                    return Array.Empty<OutboxRow>();
                }
            }
            // The rows returned are the values read before the claim UPDATE.
            tx.Commit();
            return rows;
        }
        catch
        {
            // Undoes any chunk already applied, then rethrows the original exception to the
            // caller.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>按 SQL 方言拼装认领 UPDATE；UlidParam 跨方言统一（<see cref="SqlDialect.UlidParam"/>）。</summary>
    internal static string BuildClaimSql(SqlDialect dialect, int idCount)
    {
        // One placeholder per ID, named @Id0, @Id1 and so on, each wrapped by dialect.UlidParam so
        // ID comparison works the same on every dialect.
        var placeholders = new string[idCount];
        for (var i = 0; i < idCount; i++)
            placeholders[i] = dialect.UlidParam("@" + IdParamName(i));
        // The WHERE clause repeats the lease condition of the select, so a row leased to another
        // owner in the meantime is not counted. The count check in ClaimBatchAsync depends on
        // this.
        return $"UPDATE outbox_events SET claimed_by=@Owner, claimed_until=@Until WHERE id IN ("
            + string.Join(",", placeholders)
            + ") AND (claimed_until IS NULL OR claimed_until <= @Now OR claimed_by = @Owner)";
    }

    /// <summary>
    /// Counts every Pending or Failed row, including rows still in backoff or under a lease, so the
    /// result can be higher than what a claim would return right now.
    /// </summary>
    public async Task<long> CountPendingAsync(CancellationToken ct, IReadOnlyCollection<string>? onlyEventTypes = null)
    {
        using var conn = _factory.Create();
        conn.Open();
        var typeFilter = onlyEventTypes is { Count: > 0 } ? " AND event_type IN @Types" : string.Empty;
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM outbox_events WHERE status IN ('Pending','Failed')" + typeFilter,
            new { Types = onlyEventTypes?.ToArray() }, cancellationToken: ct));
    }

    /// <summary>
    /// Runs its reads one after another without a transaction, so the counts and the cursor can
    /// come from slightly different moments.
    /// </summary>
    public async Task<OutboxHealth> GetHealthAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var pending = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM outbox_events WHERE status IN ('Pending','Failed')", cancellationToken: ct));
        var dead = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM outbox_events WHERE status='Dead'", cancellationToken: ct));
        // Oldest created_at among rows not yet delivered, as text; null when none are waiting.
        var oldest = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            $"SELECT {_dialect.TimestampAsText("MIN(created_at)")} FROM outbox_events WHERE status IN ('Pending','Failed')", cancellationToken: ct));
        var cursor = await ReadPushCursorAsync(conn, ct);
        double? lag = null;
        // AssumeUniversal reads a timestamp with no offset as UTC. Lag is the age of the oldest
        // waiting row, clamped at 0 if the clock is behind: created 90 s ago gives 90. An empty or
        // unparseable value leaves lag null.
        if (!string.IsNullOrEmpty(oldest) && DateTimeOffset.TryParse(oldest, null,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var oldestAt))
        {
            lag = Math.Max(0, (_clock.GetUtcNow() - oldestAt).TotalSeconds);
        }
        // The cursor fields are null when no push cursor row exists yet.
        return new OutboxHealth(pending, dead, lag, cursor?.CursorValue, cursor?.LastSuccessAt, cursor?.LastError);
    }

    /// <summary>
    /// Returns only the last success time and last error of the push cursor, both null if there is
    /// no cursor row.
    /// </summary>
    public async Task<(string? LastSuccessAt, string? LastError)> GetPushStatusAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var cursor = await ReadPushCursorAsync(conn, ct);
        return (cursor?.LastSuccessAt, cursor?.LastError);
    }

    /// <summary>
    /// Takes the most recently updated push row whatever its tenant; returns null when the channel
    /// has no row.
    /// </summary>
    private async Task<CursorRow?> ReadPushCursorAsync(System.Data.IDbConnection conn, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<CursorRow>(new CommandDefinition(
            $"""
            SELECT cursor_value AS "CursorValue", {_dialect.TimestampAsText("last_success_at")} AS "LastSuccessAt",
                   last_error AS "LastError"
            FROM sync_cursors WHERE channel=@Channel
            ORDER BY updated_at DESC LIMIT 1
            """, new { Channel = PushCursorChannel }, cancellationToken: ct));

    /// <summary>
    /// Empty tenant and branch match, or create, a cursor row with a blank tenant.
    /// </summary>
    public Task<int> MarkSentAsync(IReadOnlyCollection<string> eventIds, long highestSeq, CancellationToken ct)
        => MarkSentAsync(eventIds, highestSeq, "", "", ct);

    // 标记已送达必须与推送游标推进同事务：否则「行 Sent，游标未动」崩溃窗口灾难性重复。
    public async Task<int> MarkSentAsync(IReadOnlyCollection<string> eventIds, long highestSeq, string tenantId, string branchId, CancellationToken ct)
    {
        // An empty list returns 0 without opening a connection or touching the cursor.
        if (eventIds.Count == 0) return 0;
        var now = _clock.GetUtcNow();
        // An IList is used as it is; any other collection is copied once so it can be indexed by
        // offset.
        var ids = eventIds as IList<string> ?? eventIds.ToList();
        var affected = 0;
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // 按 ID 数分块，每块一条 UPDATE；全部分块在一个事务内，失败整体原子。
            for (var offset = 0; offset < ids.Count; offset += MarkSentChunkSize)
            {
                var take = Math.Min(MarkSentChunkSize, ids.Count - offset);
                var param = new DynamicParameters();
                param.Add("Now", now);
                for (var i = 0; i < take; i++) param.Add(IdParamName(i), ids[offset + i]);
                var sql = BuildMarkSentSql(_dialect, take);
                // Only rows still Pending or Failed are updated, so IDs that are already Sent,
                // Dead or unknown are skipped. The total can then be lower than eventIds.Count.
                affected += await conn.ExecuteAsync(new CommandDefinition(sql, param, transaction: tx, cancellationToken: ct));
            }
            // A null error sets last_success_at and clears last_error. highestSeq becomes the
            // cursor only if it is not below the stored value.
            await UpsertCursorAsync(conn, tx, tenantId, branchId, highestSeq.ToString(), now, null, ct);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
        return affected;
    }

    /// <summary>
    /// Builds the names Id0, Id1 and so on with invariant digits, so the names match the
    /// placeholders in the Build*Sql methods.
    /// </summary>
    private static string IdParamName(int i) => "Id" + i.ToString(CultureInfo.InvariantCulture);

    /// <summary>按 SQL 方言拼装送达确认 UPDATE；UlidParam 跨方言统一（<see cref="SqlDialect.UlidParam"/>）。</summary>
    internal static string BuildMarkSentSql(SqlDialect dialect, int idCount)
    {
        // The same placeholder layout as the claim SQL. Setting Sent also clears the lease and
        // last_error, and the status check goes through dialect.FilterOnly.
        var placeholders = new string[idCount];
        for (var i = 0; i < idCount; i++)
            placeholders[i] = dialect.UlidParam("@" + IdParamName(i));
        return $"UPDATE outbox_events SET status='Sent', sent_at=@Now, last_error=NULL, claimed_by=NULL, claimed_until=NULL WHERE id IN ("
            + string.Join(",", placeholders)
            + $") AND {dialect.FilterOnly("status")} IN ('Pending','Failed')";
    }

    /// <summary>
    /// Empty tenant and branch, as in the short MarkSentAsync.
    /// </summary>
    public Task MarkFailedAsync(OutboxRow row, string error, CloudSyncOptions options, CancellationToken ct)
        => MarkFailedAsync(row, error, options, "", "", ct);

    /// <summary>
    /// Sends a single row through the batch path with failure kind Unknown.
    /// </summary>
    public Task MarkFailedAsync(OutboxRow row, string error, CloudSyncOptions options, string tenantId, string branchId, CancellationToken ct)
        => MarkFailedBatchAsync([row], error, CloudSyncFailureKind.Unknown, options, tenantId, branchId, ct);

    /// <summary>
    /// 批内全行一次性标记失败（每块一条 UPDATE 取代 N 条）：退避 next_attempt_at 按组内最小
    /// 尝试计数计算，last_error 与失败类别对全组相同；避免大批次 N 次往返。
    /// </summary>
    public async Task<int> MarkFailedBatchAsync(IReadOnlyList<OutboxRow> rows, string error, CloudSyncFailureKind kind, CloudSyncOptions options, string tenantId, string branchId, CancellationToken ct)
    {
        // An empty batch returns 0 and leaves the cursor untouched.
        if (rows.Count == 0) return 0;
        var now = _clock.GetUtcNow();
        // 组内最小尝试计数的退避即为该批的退避。
        var minAttempt = rows.Min(r => r.AttemptCount);
        var next = now + ComputeBackoff(minAttempt, options);
        // The error is truncated once and reused for every row and for the cursor's last_error.
        var masked = Truncate(error);
        // The enum name is stored as failure_category.
        var category = kind.ToString();
        var affected = 0;
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            for (var offset = 0; offset < rows.Count; offset += MarkSentChunkSize)
            {
                var take = Math.Min(MarkSentChunkSize, rows.Count - offset);
                var param = new DynamicParameters();
                param.Add("Next", next);
                param.Add("Err", masked);
                param.Add("Cat", category);
                for (var i = 0; i < take; i++) param.Add(IdParamName(i), rows[offset + i].Id);
                var sql = BuildMarkFailedSql(_dialect, take);
                // attempt_count is incremented per row in SQL, so each row keeps its own count
                // even though the backoff is shared.
                affected += await conn.ExecuteAsync(new CommandDefinition(sql, param, transaction: tx, cancellationToken: ct));
            }
            // A null cursor value keeps the stored cursor, and last_success_at stays the same
            // while last_error is set. If no cursor row exists, one is inserted with cursor "0".
            await UpsertCursorAsync(conn, tx, tenantId, branchId, null, now, masked, ct);
            tx.Commit();
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
        return affected;
    }

    /// <summary>按 SQL 方言拼装批内失败标记；UlidParam 跨方言统一。</summary>
    internal static string BuildMarkFailedSql(SqlDialect dialect, int idCount)
    {
        // Same shape as BuildMarkSentSql. Sets Failed, increments the attempt count, records the
        // retry time, error and category, and clears the lease.
        var placeholders = new string[idCount];
        for (var i = 0; i < idCount; i++)
            placeholders[i] = dialect.UlidParam("@" + IdParamName(i));
        return $"UPDATE outbox_events SET status='Failed', attempt_count=attempt_count+1, next_attempt_at=@Next, last_error=@Err, failure_category=@Cat, claimed_by=NULL, claimed_until=NULL WHERE id IN ("
            + string.Join(",", placeholders)
            + $") AND {dialect.FilterOnly("status")} IN ('Pending','Failed')";
    }

    /// <summary>
    /// 解除仍在退避窗口内的 Failed 行的退避：仅将 next_attempt_at 置空，
    /// 不触碰 status / attempt_count / last_error。用于 worker 在重启/唤醒时
    /// 立即重试。Dead 行的回收见 RecoverDeadAsync。幂等，重复执行无副作用。
    /// </summary>
    public async Task<int> ReleaseBackoffAsync(CancellationToken ct)
    {
        // Only next_attempt_at is cleared; claimed_by and claimed_until stay, so a row under
        // another owner's lease is still skipped until that lease expires.
        using var conn = _factory.Create();
        conn.Open();
        const string sql = """UPDATE outbox_events SET next_attempt_at=NULL WHERE status='Failed' AND next_attempt_at IS NOT NULL""";
        return await conn.ExecuteAsync(new CommandDefinition(sql, cancellationToken: ct));
    }

    /// <summary>
    /// 永久拒绝不经回收直接入 Dead（failure_category='Permanent'）：重放无意义。
    /// 健康计数仍含 Dead（运维可见），但 RecoverDeadAsync 跳过它。
    /// </summary>
    public async Task MarkDeadAsync(string eventId, string reason, CancellationToken ct)
    {
        // Only a Pending or Failed row moves to Dead; for a Sent, Dead or unknown ID the UPDATE
        // matches nothing and no error is raised.
        using var conn = _factory.Create();
        conn.Open();
        var sql = "UPDATE outbox_events SET status='Dead', attempt_count=attempt_count+1, last_error=@Err, failure_category=@Cat,"
            + " claimed_by=NULL, claimed_until=NULL WHERE id=" + _dialect.UlidParam("@Id") + " AND status IN ('Pending','Failed')";
        await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = eventId, Err = Truncate(reason), Cat = PermanentCategory }, cancellationToken: ct));
    }

    /// <summary>
    /// The category value that marks a Dead row as permanently rejected; RecoverDeadAsync skips
    /// rows that carry it.
    /// </summary>
    public const string PermanentCategory = "Permanent";

    /// <summary>
    /// 有界地处置 dead 行：
    /// ① failure_category 已为 'Permanent' 的永久拒绝行保持 Dead，不参与本次处理；
    /// ② 其余 dead 行：错误文本符合启发式永久拒绝（服务端契约 [A-Z_]{3,}:）且 category 为空 → 补标 'Permanent' 保持 Dead；
    /// ③ 其余归入瞬时类 → 复活为 Pending 重放。
    /// 返回 (已 Pending 重放数, 本次补标 Permanent 数)。
    /// </summary>
    public async Task<(int Requeued, int Permanent)> RecoverDeadAsync(int limit, CancellationToken ct)
    {
        // The read and the sorting happen before the transaction starts. The updates then re-check
        // status='Dead', so a row that left Dead in between is not changed.
        using var conn = _factory.Create();
        conn.Open();
        // Rows already marked Permanent are left out. The limit is clamped to 1..10000, so 0 reads
        // one row.
        var deadRows = (await conn.QueryAsync<DeadRow>(new CommandDefinition(
            "SELECT id AS \"Id\", last_error AS \"LastError\", failure_category AS \"FailureCategory\"\n"
            + "  FROM outbox_events\n"
            + " WHERE status='Dead' AND (failure_category IS NULL OR failure_category <> @Perm)\n"
            + " ORDER BY seq\n"
            + " LIMIT @Limit",
            new { Perm = PermanentCategory, Limit = Math.Clamp(limit, 1, 10_000) }, cancellationToken: ct))).ToList();
        if (deadRows.Count == 0) return (0, 0);

        var permanent = new List<string>();
        var requeue = new List<string>();
        foreach (var r in deadRows)
        {
            // Only rows with no category are tested against the pattern. A row with any other
            // category is always re-queued, even when its error looks permanent.
            if (r.FailureCategory is null && LooksLikePermanentRejection(r.LastError))
                permanent.Add(r.Id);
            else
                requeue.Add(r.Id);
        }

        using var tx = conn.BeginTransaction();
        try
        {
            // Each Chunk array is expanded by Dapper into an IN list of at most 500 IDs.
            foreach (var batch in Chunk(permanent))
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE outbox_events SET failure_category=@Cat WHERE status='Dead' AND id IN @Ids",
                    new { Cat = PermanentCategory, Ids = batch }, transaction: tx, cancellationToken: ct));
            // Re-queued rows keep last_error; only the status, attempt count, backoff and category
            // are reset.
            foreach (var batch in Chunk(requeue))
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE outbox_events SET status='Pending', attempt_count=0, next_attempt_at=NULL, failure_category=NULL "
                    + "WHERE status='Dead' AND id IN @Ids",
                    new { Ids = batch }, transaction: tx, cancellationToken: ct));
            tx.Commit();
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
        // The counts are list sizes, not affected rows, so rows skipped by the status re-check are
        // still counted.
        return (requeue.Count, permanent.Count);
    }

    // 启发式永久拒绝：服务端契约 [A-Z_]{3,}: 前缀（如 STORE_PRODUCT_SYNC_INVALID），重放必失败。
    private static readonly Regex PermanentPattern = new(@"^[A-Z][A-Z0-9_]{2,}: ", RegexOptions.Compiled);

    /// <summary>
    /// The text must start with an uppercase letter, then at least two uppercase letters, digits or
    /// underscores, then a colon and a space. "STORE_PRODUCT_SYNC_INVALID: bad sku" matches; "AB:
    /// x", "ABC:x" and "timeout: x" do not. Null or empty text never matches.
    /// </summary>
    internal static bool LooksLikePermanentRejection(string? lastError)
        => !string.IsNullOrEmpty(lastError) && PermanentPattern.IsMatch(lastError);

    /// <summary>
    /// Splits the list into arrays of at most 500 IDs in order: 1200 IDs give 500, 500 and 200.
    /// </summary>
    private static IEnumerable<string[]> Chunk(List<string> ids)
    {
        for (var i = 0; i < ids.Count; i += MarkSentChunkSize)
            yield return ids.GetRange(i, Math.Min(MarkSentChunkSize, ids.Count - i)).ToArray();
    }

    /// <summary>
    /// Projection holding only the columns that RecoverDeadAsync needs to sort dead rows.
    /// </summary>
    private sealed class DeadRow
    {
        public string Id { get; set; } = string.Empty;
        public string? LastError { get; set; }
        public string? FailureCategory { get; set; }
    }

    /// <summary>
    /// 删除已送达的旧行：先抬升 seq 水位底线，再按 seq 顺序一次删一批。
    /// 水位底线保证 outbox 清空后 seq 继续严格递增。
    /// </summary>
    // 水位线抬升与删除在同一事务内。
    public async Task<int> PruneSentAsync(DateTimeOffset olderThan, int batch, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The floor is raised before the delete, in the same transaction, so the highest seq
            // ever issued is recorded even if the delete empties the table.
            await RaiseSeqFloorAsync(conn, tx, _clock.GetUtcNow(), ct);
            const string sql = """
                DELETE FROM outbox_events
                 WHERE id IN (SELECT id FROM outbox_events WHERE status='Sent' AND sent_at < @Cutoff ORDER BY seq LIMIT @Batch)
                """;
            // Deletes at most one batch (clamped to 1..10000) of Sent rows older than the cutoff,
            // lowest seq first. Clearing more needs repeated calls; the return value is the number
            // deleted.
            var deleted = await conn.ExecuteAsync(new CommandDefinition(sql, new { Cutoff = olderThan, Batch = Math.Clamp(batch, 1, 10_000) }, transaction: tx, cancellationToken: ct));
            tx.Commit();
            return deleted;
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// 把 seq 水位底线推进到「当前最大 seq」：必须在任何会删除 outbox 行的操作前调用。
    /// 否则清空（UNLOCAL / 重置）后 seq 会回绕到 1，已推进的旧消费游标永久卡死。
    /// </summary>
    public static async Task RaiseSeqFloorAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, DateTimeOffset now, CancellationToken ct)
    {
        // The floor becomes the larger of itself and MAX(seq). An empty table gives 0, so the
        // floor never drops. With floor 40 and max 75 it becomes 75; with floor 80 and max 75 it
        // stays 80. Only the row with id 1 is touched; if that row is missing, nothing changes.
        const string sql = """
            UPDATE outbox_seq_floor
               SET seq_floor = CASE WHEN (SELECT COALESCE(MAX(seq),0) FROM outbox_events) > seq_floor
                                    THEN (SELECT COALESCE(MAX(seq),0) FROM outbox_events) ELSE seq_floor END,
                   updated_at = @Now
             WHERE id = 1
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql, new { Now = now }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Newest dead rows come first, and the limit is clamped to 1..1000.
    /// </summary>
    public async Task<IReadOnlyList<OutboxRow>> ListDeadAsync(int limit, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return (await conn.QueryAsync<OutboxRow>(new CommandDefinition(SelectColumns + """

            WHERE status = 'Dead'
            ORDER BY seq DESC
            LIMIT @Limit
            """, new { Limit = Math.Clamp(limit, 1, 1000) }, cancellationToken: ct))).ToList();
    }

    /// <summary>
    /// Only Sent rows inside each inclusive seq range go back to Pending. Pending or Failed rows
    /// are counted as already queued and Dead rows as skipped; all of it runs in one transaction.
    /// </summary>
    public async Task<ResendRangeResult> RequeueRangeAsync(IReadOnlyList<SeqRange> ranges, IReadOnlyCollection<string>? eventTypes, CancellationToken ct)
    {
        if (ranges.Count == 0) return new ResendRangeResult(0, 0, 0, 0);
        string[]? types = eventTypes is { Count: > 0 } ? eventTypes.ToArray() : null;
        long requeued = 0, alreadyQueued = 0, skippedDead = 0, matched = 0;
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            foreach (var r in ranges)
            {
                // A reversed range such as From 20, To 10 is skipped and adds nothing to any
                // count.
                if (r.FromSeq > r.ToSeq) continue;
                var args = new { From = r.FromSeq, To = r.ToSeq, Types = types };
                // event type 过滤作用于全部统计与重排队（过滤掉的不算入任何统计）。
                var typeFilter = types is null ? "" : " AND event_type IN @Types";
                // For example, a range 10..20 holding 11 rows with 2 Dead, 3 Pending and 6 Sent
                // gives matched 11, skippedDead 2, alreadyQueued 3 and requeued 6.
                matched += await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    $"SELECT COUNT(*) FROM outbox_events WHERE seq >= @From AND seq <= @To{typeFilter}", args, transaction: tx, cancellationToken: ct));
                skippedDead += await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    $"SELECT COUNT(*) FROM outbox_events WHERE seq >= @From AND seq <= @To AND status='Dead'{typeFilter}", args, transaction: tx, cancellationToken: ct));
                alreadyQueued += await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    $"SELECT COUNT(*) FROM outbox_events WHERE seq >= @From AND seq <= @To AND status IN ('Pending','Failed'){typeFilter}", args, transaction: tx, cancellationToken: ct));
                requeued += await conn.ExecuteAsync(new CommandDefinition(
                    $"""
                    UPDATE outbox_events
                       SET status='Pending', attempt_count=0, next_attempt_at=NULL, last_error=NULL
                     WHERE seq >= @From AND seq <= @To AND status='Sent'{typeFilter}
                    """, args, transaction: tx, cancellationToken: ct));
            }
            tx.Commit();
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
        return new ResendRangeResult(requeued, alreadyQueued, skippedDead, matched);
    }

    /// <summary>
    /// Also clears failure_category, so rows marked Permanent are re-queued here as well, unlike in
    /// RecoverDeadAsync.
    /// </summary>
    public async Task<int> RequeueDeadAsync(string? eventId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // eventId 为空时全量重回。
        const string sql = """
            UPDATE outbox_events SET status='Pending', attempt_count=0, next_attempt_at=NULL, last_error=NULL, failure_category=NULL WHERE status='Dead' AND (@Id IS NULL OR id=@Id)
            """;
        return await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = eventId }, cancellationToken: ct));
    }

    /// <summary>
    /// Cuts by UTF-16 length; text of 1000 chars or fewer is returned unchanged.
    /// </summary>
    private static string Truncate(string error)
        => error.Length <= MaxErrorLen ? error : error[..MaxErrorLen];

    /// <summary>
    /// Delay = BaseBackoffSeconds·2^min(attempt, 20), capped at MaxBackoffSeconds, plus 0–999 ms of
    /// jitter. With base 2 and max 300, attempt 3 gives 16 s and attempt 10 gives 2048 s, capped to
    /// 300 s.
    /// </summary>
    private static TimeSpan ComputeBackoff(int attemptCount, CloudSyncOptions options)
    {
        // 指数退避 + 抖动。
        var baseSec = options.BaseBackoffSeconds * Math.Pow(2, Math.Min(attemptCount, 20));
        var capped = Math.Min(baseSec, options.MaxBackoffSeconds);
        var jitterMs = Random.Shared.Next(0, 1000);
        return TimeSpan.FromSeconds(capped) + TimeSpan.FromMilliseconds(jitterMs);
    }

    /// <summary>
    /// Projection of the push cursor row; timestamps arrive as dialect-formatted text.
    /// </summary>
    private sealed class CursorRow
    {
        public string? CursorValue { get; set; }
        public string? LastSuccessAt { get; set; }
        public string? LastError { get; set; }
    }

    /// <summary>
    /// Updates the push row matching the tenant or a blank tenant and inserts a row if none
    /// matched. A non-null cursorValue only moves the cursor forward, and a null error counts as a
    /// success.
    /// </summary>
    private async Task UpsertCursorAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, string tenantId, string branchId, string? cursorValue, DateTimeOffset now, string? error, CancellationToken ct)
    {
        // 游标只前进：已有游标更大时保留原值。
        if (cursorValue is not null && long.TryParse(cursorValue, out var incoming))
        {
            // Matches the same rows the UPDATE below will touch; if several match, ExecuteScalar
            // returns the first column of the first row.
            var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT cursor_value FROM sync_cursors WHERE channel=@Channel AND (tenant_id = @TenantId OR tenant_id = '')", new { Channel = PushCursorChannel, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
            // The stored value wins when it is larger: stored "120" with incoming 100 keeps 120,
            // while incoming 130 writes 130. A stored value that is not a number is overwritten.
            if (long.TryParse(existing, out var current) && current > incoming)
                cursorValue = existing;
        }
        // COALESCE keeps the stored cursor when a failure passes null. The UPDATE also writes the
        // caller's tenant and branch, so a row with a blank tenant takes on the tenant it is used
        // with.
        const string update = """
            UPDATE sync_cursors
               SET cursor_value = COALESCE(@Cursor, cursor_value),
                   last_success_at = CASE WHEN @Error IS NULL THEN @Now ELSE last_success_at END,
                   last_error = @Error,
                   updated_at = @Now,
                   tenant_id = @TenantId,
                   branch_id = @BranchId
             WHERE channel = @Channel AND (tenant_id = @TenantId OR tenant_id = '')
            """;
        var affected = await conn.ExecuteAsync(new CommandDefinition(update, new
        {
            Channel = PushCursorChannel,
            Cursor = cursorValue,
            Error = error,
            Now = now,
            TenantId = tenantId,
            BranchId = branchId,
        }, transaction: tx, cancellationToken: ct));
        // Zero rows updated means no matching cursor row; the first write creates it. A failure
        // written first stores cursor "0" and no success time.
        if (affected == 0)
        {
            const string insert = """
                INSERT INTO sync_cursors (tenant_id, branch_id, channel, cursor_value, last_success_at, last_error, updated_at)
                VALUES (@TenantId, @BranchId, @Channel, @Cursor, @Success, @Error, @Now)
                """;
            await conn.ExecuteAsync(new CommandDefinition(insert, new
            {
                TenantId = tenantId,
                BranchId = branchId,
                Channel = PushCursorChannel,
                Cursor = cursorValue ?? "0",
                Success = error is null ? (DateTimeOffset?)now : null,
                Error = error,
                Now = now,
            }, transaction: tx, cancellationToken: ct));
        }
    }
}
