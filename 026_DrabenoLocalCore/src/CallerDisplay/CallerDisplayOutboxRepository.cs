/*
 * Keeps caller-display commands in the caller_display_outbox table and reads each branch's
 * caller-display settings from order_caller_display_settings. EnqueueAsync inserts a Pending row
 * that can be picked up at once. ClaimBatchAsync returns the oldest Pending or Failed rows that
 * are due, and the caller reports each outcome through MarkSentAsync or MarkFailedAsync. Each
 * failure pushes next_attempt_at forward by a growing delay until the row's attempt limit is
 * reached; the row then becomes Dead and no longer matches ClaimBatchAsync. Every method opens its
 * own connection, so no connection or transaction spans two calls.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>
/// Çağrı ekranı komutlarının (DISPLAY_CREATE/READY/CANCEL) dayanıklı gönderimi için outbox deposu:
/// kuyruğa alma, batch çekme, başarı/başarısızlık işaretleme ve üstel geri çekilme.
/// Aynı idempotency anahtarı ikinci kez kuyruğa alınmaz.
/// </summary>
public sealed class CallerDisplayOutboxRepository {
    /// <summary>
    /// Caps the length of stored error text; ComputeBackoff also uses it as the exclusive upper
    /// bound of its millisecond jitter.
    /// </summary>
    private const int MaxErrorLen = 1000;
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;

    public CallerDisplayOutboxRepository(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock) {
        _factory = factory; _dialect = dialect; _clock = clock;
    }

    /// <summary>Şubenin etkin çağrı ekranı bağlantı ayarını okur; eksikse null döner.</summary>
    public async Task<CallerDisplayConfig?> ResolveConfigAsync(string tenantId, string branchId, CancellationToken ct) {
        using var conn = _factory.Create();
        conn.Open();
        // When the branch has several enabled rows, ORDER BY updated_at DESC with LIMIT 1 picks
        // the most recently updated one; enabled is rendered through the dialect's BoolAsInt and
        // compared to 1.
        var row = await conn.QuerySingleOrDefaultAsync<CallerDisplayConfig>(new CommandDefinition(
            "SELECT base_url AS \"BaseUrl\", provider_code AS \"ProviderCode\", api_token AS \"ApiToken\"\n" +
            "FROM order_caller_display_settings\n" +
            "WHERE tenant_id=@TenantId AND branch_id=@BranchId AND " + _dialect.BoolAsInt("enabled") + "=1\n" +
            "ORDER BY updated_at DESC\n" +
            "LIMIT 1",
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        // A row that lacks any one of the base URL, provider code or token counts as no
        // configuration, so DrainOnceAsync marks the command sent instead of calling the display.
        if (row is null || string.IsNullOrWhiteSpace(row.BaseUrl) || string.IsNullOrWhiteSpace(row.ProviderCode)
            || string.IsNullOrWhiteSpace(row.ApiToken)) return null;
        return row;
    }

    /// <summary>Şubenin etkin çağrı ekranı sunum ayarlarını okur; satır yoksa varsayılanlar döner.</summary>
    public async Task<CallerDisplayViewSettings> ResolveViewSettingsAsync(string tenantId, string branchId, CancellationToken ct) {
        using var conn = _factory.Create();
        conn.Open();
        var row = await conn.QueryFirstOrDefaultAsync<ViewSettingsRow>(new CommandDefinition(
            "SELECT " + _dialect.BoolAsInt("show_customer_name") + " AS \"ShowCustomerName\",\n" +
            "       " + _dialect.BoolAsInt("show_order_number") + " AS \"ShowOrderNumber\",\n" +
            "       " + _dialect.BoolAsInt("show_table_name") + " AS \"ShowTableName\",\n" +
            "       " + _dialect.BoolAsInt("show_package_badge") + " AS \"ShowPackageBadge\",\n" +
            "       " + _dialect.BoolAsInt("show_order_time") + " AS \"ShowOrderTime\",\n" +
            "       " + _dialect.BoolAsInt("show_package_orders") + " AS \"ShowPackageOrders\",\n" +
            "       " + _dialect.BoolAsInt("announce_package_orders") + " AS \"AnnouncePackageOrders\"\n" +
            "FROM order_caller_display_settings\n" +
            "WHERE tenant_id=@TenantId AND branch_id=@BranchId AND " + _dialect.BoolAsInt("enabled") + "=1\n" +
            "ORDER BY updated_at DESC\n" +
            "LIMIT 1",
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        // With no enabled row the caller gets a fresh CallerDisplayViewSettings, whose properties
        // all default to true; otherwise any non-zero stored value means true.
        if (row is null) return new CallerDisplayViewSettings();
        return new CallerDisplayViewSettings {
            ShowCustomerName = row.ShowCustomerName != 0,
            ShowOrderNumber = row.ShowOrderNumber != 0,
            ShowTableName = row.ShowTableName != 0,
            ShowPackageBadge = row.ShowPackageBadge != 0,
            ShowOrderTime = row.ShowOrderTime != 0,
            ShowPackageOrders = row.ShowPackageOrders != 0,
            AnnouncePackageOrders = row.AnnouncePackageOrders != 0
        };
    }

    /// <summary>Komutu outbox'a ekler; aynı idempotency anahtarı varsa hiçbir şey yapmaz.</summary>
    public async Task EnqueueAsync(
        string tenantId, string branchId, string command, string externalOrderId,
        string payloadJson, string idempotencyKey, int maxAttempts, CancellationToken ct) {
        // One instant seeds the ULID id and also fills created_at and next_attempt_at, so the new
        // row is due immediately.
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // ON CONFLICT on (tenant_id, idempotency_key) turns a repeat enqueue into a silent no-op,
        // and the existing row keeps its status, payload and attempt count; the same key under
        // another tenant is still inserted.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO caller_display_outbox\n" +
            "  (id, tenant_id, branch_id, command, external_order_id, payload_json, status,\n" +
            "   attempt_count, max_attempts, next_attempt_at, idempotency_key, created_at)\n" +
            "VALUES\n" +
            "  (@Id, @TenantId, @BranchId, @Command, @ExternalOrderId, @PayloadJson, 'Pending',\n" +
            "   0, @MaxAttempts, @Now, @IdempotencyKey, @Now)\n" +
            "ON CONFLICT (tenant_id, idempotency_key) DO NOTHING",
            new {
                Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, BranchId = branchId,
                Command = command, ExternalOrderId = externalOrderId, PayloadJson = payloadJson,
                MaxAttempts = maxAttempts, IdempotencyKey = idempotencyKey, Now = now
            }, cancellationToken: ct));
    }

    /// <summary>
    /// Returns up to batchSize Pending or Failed rows, oldest created first, whose next_attempt_at
    /// is null or not later than now; it only reads and does not change their status, so a row
    /// stays eligible until it is marked.
    /// </summary>
    public async Task<IReadOnlyList<CallerDisplayOutboxRow>> ClaimBatchAsync(int batchSize, CancellationToken ct) {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<CallerDisplayOutboxRow>(new CommandDefinition(
            "SELECT id AS \"Id\", tenant_id AS \"TenantId\", branch_id AS \"BranchId\", command AS \"Command\",\n" +
            "       external_order_id AS \"ExternalOrderId\", payload_json AS \"PayloadJson\",\n" +
            "       attempt_count AS \"AttemptCount\", max_attempts AS \"MaxAttempts\"\n" +
            "FROM caller_display_outbox\n" +
            "WHERE status IN ('Pending','Failed') AND (next_attempt_at IS NULL OR next_attempt_at <= @Now)\n" +
            "ORDER BY created_at\n" +
            "LIMIT @Batch",
            new { Now = _clock.GetUtcNow(), Batch = batchSize }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// The status guard leaves Sent rows unchanged and keeps a Dead row from being turned into
    /// Sent.
    /// </summary>
    public async Task MarkSentAsync(string id, CancellationToken ct) {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE caller_display_outbox SET status='Sent', sent_at=@Now WHERE id=@Id AND status IN ('Pending','Failed')",
            new { Id = id, Now = now }, cancellationToken: ct));
    }

    public async Task MarkFailedAsync(CallerDisplayOutboxRow row, string error, CallerDisplayOptions options, CancellationToken ct) {
        var now = _clock.GetUtcNow();
        // The count is checked before this failure is added: with MaxAttempts 5, a row that fails
        // at AttemptCount 4 gives 5 >= 5 and becomes Dead; a MaxAttempts of 1 or less kills a row
        // on its first failure.
        var dead = row.AttemptCount + 1 >= row.MaxAttempts;
        var nextAt = now + ComputeBackoff(row.AttemptCount, options);
        var err = error.Length > MaxErrorLen ? error[..MaxErrorLen] : error;
        using var conn = _factory.Create();
        conn.Open();
        if (dead) {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE caller_display_outbox SET status='Dead', attempt_count=attempt_count+1, last_error=@Err WHERE id=@Id",
                new { Id = row.Id, Err = err }, cancellationToken: ct));
            return;
        }
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE caller_display_outbox SET status='Failed', attempt_count=attempt_count+1, next_attempt_at=@Next, last_error=@Err WHERE id=@Id",
            new { Id = row.Id, Next = nextAt, Err = err }, cancellationToken: ct));
    }

    /// <summary>
    /// Example: BaseBackoffSeconds 2 and attemptCount 3 give 2 * 2^3 = 16 seconds, capped at
    /// MaxBackoffSeconds, plus 0 to 999 random milliseconds. MarkFailedAsync passes the count
    /// before its increment, so the first failure waits the base delay. Limiting the exponent to 20
    /// keeps the multiplier at most 1,048,576.
    /// </summary>
    private static TimeSpan ComputeBackoff(int attemptCount, CallerDisplayOptions options) {
        var exp = Math.Min(attemptCount, 20);
        var baseSec = options.BaseBackoffSeconds * Math.Pow(2, exp);
        var capped = Math.Min(baseSec, options.MaxBackoffSeconds);
        var jitter = Random.Shared.Next(0, MaxErrorLen);
        return TimeSpan.FromSeconds(capped) + TimeSpan.FromMilliseconds(jitter);
    }

    /// <summary>
    /// Dapper target for the BoolAsInt projections; each flag arrives as a long, and
    /// ResolveViewSettingsAsync treats any non-zero value as true.
    /// </summary>
    private sealed class ViewSettingsRow {
        public long ShowCustomerName { get; set; }
        public long ShowOrderNumber { get; set; }
        public long ShowTableName { get; set; }
        public long ShowPackageBadge { get; set; }
        public long ShowOrderTime { get; set; }
        public long ShowPackageOrders { get; set; }
        public long AnnouncePackageOrders { get; set; }
    }
}
