/*
 * Keeps one dedicated, unpooled PostgreSQL connection listening for notifications. On the outbox
 * channel it wakes the online queue, but only for this terminal's tenant and branch; when an order
 * event bus is present, order event payloads are forwarded to it. ExecuteAsync loops over
 * ListenAsync and retries after failures with a delay that doubles from 1 s up to 30 s, resetting
 * once a connection is listening. Each reconnect first re-reads the scope through
 * ResolveScopeAsync, and the notification handler filters with those _tenantId/_branchId values.
 * After 60 idle seconds a SELECT 1 ping is sent, so a dead link throws and triggers a reconnect.
 */
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Npgsql;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// PostgreSQL LISTEN/NOTIFY dinleyicisi (yalnız PostgreSQL modunda anlamlı).
/// <c>online_outbox</c>'a komut eklendiğinde <c>drabeno_online_outbox</c> kanalına
/// <c>NOTIFY</c> gelir; bu dinleyici onu alıp <see cref="OnlineQueueSignal.WakeOutbox"/>
/// ile kuyruğu 15 sn'lik taramayı beklemeden uyandırır.
///
/// Özel bir bağlantıda <c>LISTEN drabeno_online_outbox</c>; bağlantı düşerse üstel geri
/// çekilmeyle (1–30 sn) yeniden kurulur. Bu, kuyruğun <b>anlık tazeliği için</b>dir;
/// doğruyu periyodik tarama garanti eder (PostgreSQL bildirim teslimatını garanti etmez).
/// </summary>
public sealed class OnlinePgNotificationListener : BackgroundService
{
    /// <summary>
    /// Both the LISTEN statement and the handler's channel comparison use this constant, so they
    /// stay in step.
    /// </summary>
    public const string Channel = "drabeno_online_outbox";

    /// <summary>
    /// Payload ayraç karakteri: <c>{tenantId}|{branchId}</c>.
    /// </summary>
    private const char PayloadSeparator = '|';

    /// <summary>
    /// Sabit application_name: yan bağlantıyı sunucu tarafında (pg_stat_activity) teşhis eder.
    /// </summary>
    public const string ApplicationName = "drabeno-online-listen";

    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly SqlDialect _dialect;
    private readonly IDbConnectionFactory _factory;
    private readonly OnlineQueueSignal _signal;
    private readonly Microsoft.Extensions.Logging.ILogger<OnlinePgNotificationListener> _log;
    /// <summary>
    /// These three are optional; when _bus is null the events channel is never listened to and
    /// nothing is forwarded.
    /// </summary>
    private readonly StartupState? _startup;
    private readonly DegradedModeState? _degraded;
    private readonly OnlineOrderEventBus? _bus;

    /// <summary>
    /// Bu kasanın KENDİ şube scope'u — NOTIFY payload'ı bu şubeye AİT değilse
    /// <b>kuyruk uyandırılmaz</b>.
    /// </summary>
    private volatile string? _tenantId;
    /// <summary>
    /// Volatile because ResolveScopeAsync writes these fields while the Notification handler reads
    /// them.
    /// </summary>
    private volatile string? _branchId;

    /// <summary>
    /// Bildirimin KENDİ şubemize ait olup olmadığı.
    /// Boş payload (ve şube scope'umuz bilinmiyorsa) geriye uyumlu şekilde "kendi"dir.
    /// </summary>
    public static bool IsForScope(string? payload, string? tenantId, string? branchId)
    {
        // An unknown own tenant or an empty payload counts as ours, so the queue is woken.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrEmpty(payload))
            return true;
        var sep = payload.IndexOf(PayloadSeparator);
        // A payload with no separator, e.g. "t1", is also accepted.
        if (sep < 0)
            return true;
        // The split is at the first '|': "t1|b2" gives "t1" and "b2", while "t1|b2|x" gives branch
        // "b2|x".
        var msgTenant = payload[..sep].Trim();
        var msgBranch = payload[(sep + 1)..].Trim();
        // The comparison is ordinal and case-sensitive, and any tenant mismatch rejects the
        // payload regardless of branch.
        if (!string.Equals(msgTenant, tenantId.Trim(), StringComparison.Ordinal))
            return false;
        // Once the tenant matches, an empty message branch ("t1|") or an unknown own branch
        // accepts the payload.
        if (msgBranch.Length == 0 || string.IsNullOrWhiteSpace(branchId))
            return true;
        // With own branch " b2 ", payload "t1|b2" matches after trimming; with own branch "b3" it
        // does not.
        return string.Equals(msgBranch, branchId.Trim(), StringComparison.Ordinal);
    }

    /// <summary>Bu mesajın NOTIFY payload'ı (<c>tenantId|branchId</c>).</summary>
    public static string PayloadFor(string? tenantId, string? branchId) =>
        $"{tenantId}{PayloadSeparator}{branchId}";

    public OnlinePgNotificationListener(
        Microsoft.Extensions.Configuration.IConfiguration config,
        SqlDialect dialect,
        IDbConnectionFactory factory,
        OnlineQueueSignal signal,
        Microsoft.Extensions.Logging.ILogger<OnlinePgNotificationListener> log,
        StartupState? startup = null,
        DegradedModeState? degraded = null,
        OnlineOrderEventBus? bus = null)
    {
        _bus = bus;
        _config = config;
        _dialect = dialect;
        _factory = factory;
        _signal = signal;
        _log = log;
        _startup = startup;
        _degraded = degraded;
    }

    internal static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan IdlePing = TimeSpan.FromSeconds(60);

    /// <summary>Diagnostics: dinleyici bağlantısının backend pid'i (bağlıysa).</summary>
    internal int? BackendProcessId { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A dialect without NotifySql ends the service at once, without listening.
        if (_dialect.NotifySql is null) return;

        var connectionString = _config["Database:ConnectionString"];
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            _log.LogWarning(
                "Online outbox bildirim dinleyicisi başlamadı: Database:ConnectionString yok (komutlar 15 sn taramayla gider).");
            return;
        }

        try
        {
            // A false result from the readiness wait, or cancellation during it, ends the service
            // quietly.
            if (!await StartupReadiness.WaitAsync(_startup, _degraded, _log,
                    "online outbox bildirim dinleyicisi", stoppingToken))
                return;
        }
        catch (OperationCanceledException) { return; }

        var delay = InitialRetryDelay;
        var failures = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The callback runs only after LISTEN succeeds, so the backoff and the failure
                // count reset only for a working connection.
                await ListenAsync(connectionString, () => { delay = InitialRetryDelay; failures = 0; },
                    stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Counting restarts after each successful connect, so the first drop after a good
                // session logs a warning again.
                failures++;
                // İlk sefer uyarı; sonrası debug (kuyruk periyodik taramayla sürer).
                if (failures == 1)
                    _log.LogWarning(ex,
                        "Online outbox bildirim dinleyicisi bağlantısı koptu/kurulamadı; {Delay} sn sonra yeniden denenecek (komutlar 15 sn taramayla gitmeye devam eder).",
                        delay.TotalSeconds);
                else
                    _log.LogDebug(ex,
                        "Online outbox bildirim dinleyicisi yeniden bağlanamadı (deneme {Attempt}); {Delay} sn sonra.",
                        failures, delay.TotalSeconds);
            }
            finally
            {
                // ListenAsync always ends by throwing, so the pid is cleared on every exit path.
                BackendProcessId = null;
            }

            try
            {
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException) { return; }
            // Doubling traced from 1 s: waits are 1, 2, 4, 8, 16, then 30 (32 capped), then 30
            // from then on.
            var doubled = delay.Ticks * 2;
            delay = TimeSpan.FromTicks(Math.Min(doubled, MaxRetryDelay.Ticks));
        }
    }

    private async Task ListenAsync(string connectionString, Action onConnected, CancellationToken ct)
    {
        // LISTEN ömür boyu tutulduğu için bu dinleyici havuz dışı, ayrı bir bağlantı kullanır.
        var builder = new NpgsqlConnectionStringBuilder(connectionString)
        {
            Pooling = false,
            Multiplexing = false,
            ApplicationName = ApplicationName
        };
        // Kopan TCP'yi fark etmek için keepalive: zaten ayarlıysa dokunma; değilse 30 sn.
        if (builder.KeepAlive == 0)
            builder.KeepAlive = 30;
        // With pooling off, disposing really closes the session, and the next attempt gets a new
        // backend that must LISTEN again.
        var conn = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            // The handler is attached before opening and fires while WaitAsync runs. Outbox
            // notices are scope-filtered; event payloads are forwarded unfiltered.
            conn.Notification += (_, e) =>
            {
                if (string.Equals(e.Channel, Channel, StringComparison.Ordinal))
                {
                    // Yalnız KENDİ şube mesajlarımızda kuyruk uyandır.
                    if (IsForScope(e.Payload, _tenantId, _branchId))
                        _signal.WakeOutbox();
                }
                else if (string.Equals(e.Channel, "drabeno_online_events", StringComparison.Ordinal))
                {
                    // Sipariş olaylarını yerel olay yoluna köprüle.
                    _bus?.TryPublishRemote(e.Payload);
                }
            };

            await conn.OpenAsync(ct);
            // The scope is resolved before LISTEN, so the filter fields are set by the time the
            // first notice arrives.
            await ResolveScopeAsync(ct);

            await using (var listen = new NpgsqlCommand($"LISTEN {Channel}", conn))
                await listen.ExecuteNonQueryAsync(ct);
            if (_bus is not null)
                await using (var listenOrders = new NpgsqlCommand("LISTEN drabeno_online_events", conn))
                    await listenOrders.ExecuteNonQueryAsync(ct);

            // Set only after every LISTEN succeeded, so a non-null pid means the listener is
            // active.
            BackendProcessId = conn.ProcessID;
            onConnected();
            _log.LogInformation(
                "Online bildirim dinleyicisi bağlandı (LISTEN {Channel}{Events}, tenant={TenantId}, şube={BranchId}).",
                Channel, _bus is null ? "" : ", drabeno_online_events",
                _tenantId ?? "-", _branchId ?? "-");
            // Notifications sent while the link was down are lost, so the queue is woken once
            // here.
            _signal.WakeOutbox(); // bağlantı sonrası kaçmış bildirimi telafi

            while (!ct.IsCancellationRequested)
            {
                // WaitAsync returns false on the 60 s timeout; the ping forces a round trip, so a
                // broken connection surfaces as an exception.
                var gotNotification = await conn.WaitAsync(IdlePing, ct);
                if (!gotNotification)
                {
                    await using var ping = new NpgsqlCommand("SELECT 1", conn);
                    await ping.ExecuteScalarAsync(ct);
                }
            }
            // The loop exits only on cancellation; throwing here lets ExecuteAsync's filtered
            // catch return.
            ct.ThrowIfCancellationRequested();
        }
        finally
        {
            // The connection is disposed even when OpenAsync or LISTEN failed.
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Kendi şube scope'umuzu çöz: önce config, kasa kimliği varsa DB'den kasayı oku.
    /// </summary>
    private async Task ResolveScopeAsync(CancellationToken ct)
    {
        var tenant = _config["Terminal:TenantId"];
        string? branch = null;
        var terminalId = _config["Terminal:Id"];
        // Without Terminal:Id the tenant comes from config alone and the branch stays null.
        if (!string.IsNullOrWhiteSpace(terminalId))
        {
            try
            {
                // The lookup runs on a separate factory connection, not on the listener's
                // connection.
                using var db = _factory.Create();
                db.Open();
                var row = await Dapper.SqlMapper.QuerySingleOrDefaultAsync<TerminalScopeRow>(
                    db,
                    new CommandDefinition(
                        "SELECT tenant_id AS \"TenantId\", branch_id AS \"BranchId\" FROM terminals WHERE id=@Id",
                        new { Id = terminalId },
                        cancellationToken: ct));
                // A found row replaces both values, including with nulls; with no row, the config
                // tenant is kept.
                if (row is not null)
                {
                    tenant = row.TenantId;
                    branch = row.BranchId;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // On a read error the config tenant is kept and the branch stays null;
                // cancellation is not caught and propagates.
                _log.LogDebug(ex,
                    "Online outbox dinleyicisi kasa şubesini okuyamadı; tüm bildirimlerde uyanılacak.");
            }
        }

        // Whitespace-only values become null, which IsForScope treats as an unknown scope.
        _tenantId = string.IsNullOrWhiteSpace(tenant) ? null : tenant.Trim();
        _branchId = string.IsNullOrWhiteSpace(branch) ? null : branch.Trim();
    }

    /// <summary>
    /// Dapper fills these through the quoted column aliases, which keep their case in PostgreSQL.
    /// </summary>
    private sealed class TerminalScopeRow
    {
        public string? TenantId { get; set; }
        public string? BranchId { get; set; }
    }
}
