using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// Durable tenant outbox for POST-closed-sale receipt feed items and reverse jobs. A row in
/// <c>loyalty_sale_feed</c> with status <c>Pending</c> is retried (with backoff);
/// only <c>Rejected</c> (business errors) and <c>Dead</c> (exhausted retries) are terminal.
/// Retryable failures are retried while the agent keeps running.
/// </summary>
public sealed class LoyaltySaleFeedQueue
{
    /// <summary>
    /// The SQL in ProcessAsync matches the literals 'FEED' and 'REVERSE' directly, so changing
    /// either value breaks the rule that holds a REVERSE back while its FEED is still Pending.
    /// </summary>
    public const string Feed = "FEED";
    public const string Reverse = "REVERSE";

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ILoyaltyClient _client;
    private readonly LoyaltyOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<LoyaltySaleFeedQueue> _log;

    public LoyaltySaleFeedQueue(IDbConnectionFactory factory, SqlDialect dialect, ILoyaltyClient client,
        LoyaltyOptions options, TimeProvider clock, ILogger<LoyaltySaleFeedQueue> log)
    {
        _factory = factory; _dialect = dialect; _client = client; _options = options; _clock = clock; _log = log;
    }

    /// <summary>
    /// Enqueues one <c>loyalty_sale_feed</c> item (<paramref name="kind"/> = <see cref="Feed"/> or
    /// <see cref="Reverse"/>). <c>ON CONFLICT DO NOTHING</c> keeps this idempotent when void / close /
    /// loyalty re-dispatch races (PK <c>tenant_id + sale_id + kind</c>), so a void can still queue a
    /// <c>REVERSE</c> even if a prior requested-phase post already created a FEED row.
    /// </summary>
    /// <returns><c>true</c> when a row was inserted; <c>false</c> when one already existed.</returns>
    public async Task<bool> EnqueueAsync(System.Data.IDbConnection conn, string tenantId, string saleId, string kind,
        string payloadJson, CancellationToken ct)
    {
        // One timestamp fills both created_at and updated_at. created_at sets the send order in
        // ProcessAsync, so items go out in the order they were enqueued.
        var now = _clock.GetUtcNow();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO loyalty_sale_feed (tenant_id, sale_id, kind, payload_json, status, attempts, next_attempt_at, created_at, updated_at)\r\n" +
            "VALUES (@TenantId, @SaleId, @Kind, @Payload, 'Pending', 0, NULL, @Now, @Now)\r\n" +
            "ON CONFLICT (tenant_id, sale_id, kind) DO NOTHING",
            new { TenantId = tenantId, SaleId = saleId, Kind = kind, Payload = payloadJson, Now = now },
            cancellationToken: ct));
        return n > 0;
    }

    /// <summary>Processes the due batch for one tenant with strict ordering (stops on a retryable failure).</summary>
    public async Task<int> ProcessAsync(string tenantId, CancellationToken ct)
    {
        // Captured once per batch. It serves as the due cutoff and as the base for every backoff,
        // so a row failing late in a long batch is scheduled from batch start.
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // İade, aynı satışın FEED'i hâlâ 'Pending' iken gönderilmez; FEED 'Dead' ya da 'Rejected' olursa REVERSE de işlenir.
        var due = (await conn.QueryAsync<FeedRow>(new CommandDefinition(
            "SELECT q.sale_id AS SaleId, q.kind AS Kind, q.payload_json AS PayloadJson, q.attempts AS Attempts\r\n" +
            "FROM loyalty_sale_feed q\r\n" +
            "WHERE q.tenant_id=@TenantId AND q.status='Pending'\r\n" +
            "  AND (q.next_attempt_at IS NULL OR q.next_attempt_at <= " + _dialect.TimestampFromText("@Now") + ")\r\n" +
            "  -- İade, satışın kendisi platforma ulaşmadan gitmez (aksi hâlde NOT_FOUND \"gönderildi\" sayılır, satış sonra\r\n" +
            "  -- gelince iptal edilmiş satış \"Fişimi ekle\" ile talep edilebilir kalırdı).\r\n" +
            "  AND NOT (q.kind = 'REVERSE' AND EXISTS (\r\n" +
            "        SELECT 1 FROM loyalty_sale_feed f WHERE f.tenant_id = q.tenant_id AND f.sale_id = q.sale_id\r\n" +
            "           AND f.kind = 'FEED' AND f.status = 'Pending'))\r\n" +
            "ORDER BY q.created_at, q.kind\r\n" +
            "LIMIT @Batch",
            new { TenantId = tenantId, Now = now, Batch = _options.BatchSize },
            cancellationToken: ct))).ToList();

        // Counts only successful sends. Rejected and retried rows are not included.
        int sent = 0;
        foreach (var r in due)
        {
            ct.ThrowIfCancellationRequested();
            var payload = JsonDocument.Parse(r.PayloadJson).RootElement;
            var res = r.Kind == Reverse
                ? await _client.ReverseClosedSaleAsync(tenantId, payload, ct)
                : await _client.PostClosedSaleAsync(tenantId, payload, ct);
            // A success also increments attempts, so the stored count includes the final try.
            if (res.IsOk) { await SetAsync(conn, tenantId, r, "Sent", r.Attempts + 1, null, null, ct); sent++; continue; }
            if (res.Status == LoyaltyStatus.Rejected)
            {
                _log.LogWarning("Super APP satış akışı reddedildi ({Kind} {Sale}): {Code} {Message}", r.Kind, r.SaleId, res.ErrorCode, res.ErrorMessage);
                await SetAsync(conn, tenantId, r, "Rejected", r.Attempts + 1, null, $"{res.ErrorCode}: {res.ErrorMessage}", ct);
                continue;
            }
            // Retryable failure (unavailable / misconfigured): keep retrying with exponential backoff so the
            // point still lands once the platform or the settings settle. Dead only on retryable exhaustion.
            var next = r.Attempts + 1;
            // The row goes Dead on the failure that reaches MaxAttempts. With MaxAttempts = 5, the
            // fifth retryable failure is terminal and no next_attempt_at is set.
            var dead = next >= _options.MaxAttempts;
            // The exponent is clamped at 16 so Math.Pow stays bounded. With base 5 s and cap 300
            // s, next = 1 gives 10 s, next = 3 gives 40 s, and next = 6 gives 320 s, which is
            // capped to 300 s.
            var backoff = TimeSpan.FromSeconds(Math.Min(_options.MaxBackoffSeconds, _options.BaseBackoffSeconds * Math.Pow(2, Math.Min(next, 16))));
            await SetAsync(conn, tenantId, r, dead ? "Dead" : "Pending", next, dead ? null : now + backoff, res.ErrorMessage, ct);
            // Any non-OK, non-Rejected status is rescheduled and ends the batch.
            break; // don't hammer a down service; resume next cycle
        }
        return sent;
    }

    /// <summary>
    /// Rows are addressed by the same tenant_id + sale_id + kind key as the primary key. last_error
    /// is cut to its first 900 characters.
    /// </summary>
    private Task SetAsync(System.Data.IDbConnection conn, string tenantId, FeedRow r, string status, long attempts, DateTimeOffset? next, string? error, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_sale_feed SET status=@Status, attempts=@Attempts, next_attempt_at=@Next, last_error=@Error, updated_at=@Now\r\n" +
            " WHERE tenant_id=@TenantId AND sale_id=@SaleId AND kind=@Kind",
            new { Status = status, Attempts = attempts, Next = next, Error = error?.Length > 900 ? error[..900] : error, Now = _clock.GetUtcNow(), TenantId = tenantId, SaleId = r.SaleId, Kind = r.Kind }, cancellationToken: ct));

    private sealed class FeedRow { public string SaleId { get; set; } = ""; public string Kind { get; set; } = ""; public string PayloadJson { get; set; } = ""; public long Attempts { get; set; } }
}
