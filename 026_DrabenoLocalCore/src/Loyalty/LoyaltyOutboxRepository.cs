using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// outbox for every integration event the pod owes the loyalty
/// SaaS. The agent is the single writer of <c>loyalty_outbox</c> (it writes
/// SQLite/Postgres directly); the background sender drains it.
/// </summary>
public sealed class LoyaltyOutboxRepository
{
    // Cap stored error text — HTTP bodies can be arbitrarily large.
    private const int MaxErrorLen = 1000;

    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;

    public LoyaltyOutboxRepository(IDbConnectionFactory factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    /// <summary>
    /// Enqueue one integration event. <c>idempotency_key</c> is forwarded to the
    /// SaaS as <c>Idempotency-Key</c>, so stable keys make producer retries safe
    /// end-to-end. Returns false when an entry with that key already exists
    /// (a producer retry) — callers should treat that as success.
    /// </summary>
    public async Task<bool> EnqueueAsync(
        string tenantId,
        string command,
        string referenceId,
        string payloadJson,
        string idempotencyKey,
        int maxAttempts,
        CancellationToken ct)
    {
        // One instant serves the ULID, created_at and next_attempt_at, so a new row is due at
        // once.
        var now = _clock.GetUtcNow();
        // Each method opens and disposes its own connection, so no transaction spans two calls.
        using var conn = _factory.Create();
        conn.Open();
        // ON CONFLICT (tenant_id, idempotency_key) DO NOTHING — dual constraint
        // SQLite & Postgres (see Migration0022). Postgres spells parameters
        // @Name too (transpiled), so one statement serves both dialects.
        var inserted = await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO loyalty_outbox
              (id, tenant_id, command, reference_id, payload_json, status, attempt_count, max_attempts, next_attempt_at, idempotency_key, created_at)
            VALUES
              (@Id, @TenantId, @Command, @ReferenceId, @PayloadJson, 'Pending', 0, @MaxAttempts, @Now, @IdempotencyKey, @Now)
            ON CONFLICT (tenant_id, idempotency_key) DO NOTHING
            """,
            new
            {
                Id = Ulid.NewUlid(now).ToString(),
                TenantId = tenantId,
                Command = command,
                ReferenceId = referenceId,
                PayloadJson = payloadJson,
                MaxAttempts = maxAttempts,
                IdempotencyKey = idempotencyKey,
                Now = now,
            }, cancellationToken: ct));
        // Zero rows means the tenant already holds this idempotency key, and the stored row is
        // left as it was.
        return inserted > 0;
    }

    /// <summary>
    /// Rows due for a (re)send: new (<c>Pending</c>) plus retryable
    /// (<c>Failed</c>, backoff elapsed). Oldest first.
    /// </summary>
    public async Task<IReadOnlyList<LoyaltyOutboxRow>> ClaimBatchAsync(int batchSize, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Reads only. Status is untouched until a Mark call, so an unmarked row comes back on the
        // next call. A NULL next_attempt_at, set by requeue, counts as due. Ordering by created_at
        // keeps retried rows ahead of newer ones.
        var rows = await conn.QueryAsync<LoyaltyOutboxRow>(new CommandDefinition(
            """
            SELECT id AS "Id", tenant_id AS "TenantId", command AS "Command", reference_id AS "ReferenceId",
                   payload_json AS "PayloadJson", attempt_count AS "AttemptCount", max_attempts AS "MaxAttempts"
            FROM loyalty_outbox
            WHERE status IN ('Pending','Failed') AND (next_attempt_at IS NULL OR next_attempt_at <= @Now)
            ORDER BY created_at
            LIMIT @Batch
            """,
            new { Now = _clock.GetUtcNow(), Batch = batchSize }, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task MarkSentAsync(string id, string? resultJson, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // The status guard leaves Sent, Rejected and Dead rows unchanged. A success does not raise
        // attempt_count, and clearing last_error drops the row from the last-error lookup in
        // StatsAsync.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_outbox SET status='Sent', sent_at=@Now, result_json=@Result, last_error=NULL WHERE id=@Id AND status IN ('Pending','Failed')",
            new { Id = id, Now = now, Result = resultJson }, cancellationToken: ct));
    }

    /// <summary>Terminal — the SaaS permanently refused this event (non-retryable 4xx).</summary>
    public async Task MarkRejectedAsync(string id, string error, string? resultJson, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_outbox SET status='Rejected', attempt_count=attempt_count+1, last_error=@Err, result_json=@Result WHERE id=@Id",
            new { Id = id, Err = Trim(error), Result = resultJson }, cancellationToken: ct));
    }

    /// <summary>
    /// Transient failure — schedule the next attempt with jittered exponential
    /// backoff; goes terminal (<c>Dead</c>) once attempts are exhausted.
    /// </summary>
    public async Task MarkFailedAsync(LoyaltyOutboxRow row, string error, LoyaltyOptions options, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // This counts the current failure. With MaxAttempts 12, a row whose AttemptCount is 11
        // goes Dead instead of Failed, after 12 tries in all.
        var exhausted = row.AttemptCount + 1 >= row.MaxAttempts;
        // Uses the count from before this failure, so the first retry waits about
        // BaseBackoffSeconds.
        var next = now + ComputeBackoff(row.AttemptCount, options);

        using var conn = _factory.Create();
        conn.Open();
        if (exhausted)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE loyalty_outbox SET status='Dead', attempt_count=attempt_count+1, last_error=@Err WHERE id=@Id",
                new { Id = row.Id, Err = Trim(error) }, cancellationToken: ct));
            return;
        }
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_outbox SET status='Failed', attempt_count=attempt_count+1, next_attempt_at=@Next, last_error=@Err WHERE id=@Id",
            new { Id = row.Id, Next = next, Err = Trim(error) }, cancellationToken: ct));
    }

    /// <summary>Operator ops: resurrect dead entries (reset attempts, retry now).</summary>
    public async Task<int> RequeueDeadAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Scoped to one tenant; returns how many rows were revived. max_attempts is kept, and the
        // NULL next_attempt_at makes them due on the next claim.
        return await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_outbox SET status='Pending', attempt_count=0, next_attempt_at=NULL WHERE tenant_id=@TenantId AND status='Dead'",
            new { TenantId = tenantId }, cancellationToken: ct));
    }

    public async Task<LoyaltyOutboxStats> StatsAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<(string Status, long Count)>(new CommandDefinition(
            "SELECT status, COUNT(*) FROM loyalty_outbox WHERE tenant_id=@TenantId GROUP BY status",
            new { TenantId = tenantId }, cancellationToken: ct));
        // Statuses with no rows are absent here and are reported as zero by G below.
        var counts = rows.ToDictionary(r => r.Status, r => r.Count, StringComparer.Ordinal);

        // Most recent by row creation, not by when the error was written.
        var lastError = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT last_error FROM loyalty_outbox WHERE tenant_id=@TenantId AND last_error IS NOT NULL ORDER BY created_at DESC LIMIT 1",
            new { TenantId = tenantId }, cancellationToken: ct));

        static long G(Dictionary<string, long> d, string k) => d.TryGetValue(k, out var v) ? v : 0;
        return new LoyaltyOutboxStats(
            G(counts, "Pending"), G(counts, "Failed"), G(counts, "Sent"), G(counts, "Rejected"), G(counts, "Dead"),
            lastError);
    }

    private static string Trim(string s) => s.Length <= MaxErrorLen ? s : s[..MaxErrorLen];

    /// <summary>
    /// Example with base 10 and cap 900: attemptCount 0 gives 10 s, 3 gives 80 s, 6 gives 640 s,
    /// and 7 or more gives 900 s. Each adds 0 to 999 ms of jitter.
    /// </summary>
    private static TimeSpan ComputeBackoff(int attemptCount, LoyaltyOptions options)
    {
        // base * 2^attemptCount, capped, plus 0..1000ms jitter
        var exp = Math.Min(attemptCount, 20); // avoid overflow
        // Math.Pow works in double and the exponent stops at 20, so the product stays finite
        // before capping.
        var seconds = options.BaseBackoffSeconds * Math.Pow(2, exp);
        var capped = Math.Min(seconds, options.MaxBackoffSeconds);
        var jitterMs = Random.Shared.Next(0, 1000);
        return TimeSpan.FromSeconds(capped) + TimeSpan.FromMilliseconds(jitterMs);
    }
}

/// <summary>A claimed outbox row (named columns so Dapper maps by property name).</summary>
public sealed class LoyaltyOutboxRow
{
    public string Id { get; set; } = "";
    public string TenantId { get; set; } = "";
    public string Command { get; set; } = "";
    public string ReferenceId { get; set; } = "";
    public string PayloadJson { get; set; } = "";
    public int AttemptCount { get; set; }
    public int MaxAttempts { get; set; }
}

public sealed record LoyaltyOutboxStats(
    long Pending,
    long Failed,
    long Sent,
    long Rejected,
    long Dead,
    string? LastError);
