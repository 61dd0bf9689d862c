/*
 * Moves online marketplace orders forward automatically on a 30-second background loop. Each pass
 * first completes orders whose restaurant check is closed. It then reads active orders that have a
 * check and picks at most one next status for each order younger than 12 hours, writing it through
 * the marketplace service's UpdateStatusAsync. NextStatusAsync checks restaurant-delivery pickup
 * first, using courier dispatch rows or minutes elapsed since Ready, and then the Ready step,
 * using prep time or kitchen tickets. A pass is skipped while degraded mode is on, or when an
 * ownership object is present and this terminal is not the owner.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.TerminalModes;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Çevrimiçi siparişlerin durum geçişlerinin otomasyonu. Her turda önce adisyonu kapanmış
/// siparişler teslim edilir, ardından etkin siparişler (ACCEPTED / PREPARING / READY) kanal
/// ayarına göre (hazırlık süresi ya da KDS) bir adım ilerletilir. Restoran teslimatında
/// kurye çıkışı ya da Hazır'dan sonra geçen süre PICKED_UP'a geçirir.
///
/// Durum geçişi tek bir yazma yolundan geçer: UpdateStatusAsync. Kaynak AUTO_RULE,
/// cihaz kimliği terminal kimliğidir; kullanıcı bilgisi boştur.
/// </summary>
public sealed class OnlineAutoStatusWorker : BackgroundService
{
    /// <summary>
    /// Passed as the source argument of every status write this class makes.
    /// </summary>
    private const string Source = "AUTO_RULE";

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Both passes skip orders older than this, and orders whose received time cannot be parsed, so
    /// stale rows are never advanced or completed.
    /// </summary>
    private static readonly TimeSpan MaxOrderAge = TimeSpan.FromHours(12);

    /// <summary>
    /// Zamanlanmış siparişte otomatik Hazır eşiği en erken randevudan bu kadar önceye düşer
    /// (teslimat: 10 dk, gel-al: 5 dk); hazırlık süresi sonu daha geçse o geçerlidir.
    /// </summary>
    public static readonly TimeSpan ScheduledDeliveryReadyLead = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Read only by PrepTimeReadyAt, which picks the lead by the pickup flag.
    /// </summary>
    public static readonly TimeSpan ScheduledPickupReadyLead = TimeSpan.FromMinutes(5);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly OnlineMarketplaceService _service;
    private readonly TimeProvider _clock;
    private readonly ILogger<OnlineAutoStatusWorker> _log;
    private readonly DegradedModeState? _degraded;
    private readonly StartupState? _startup;
    private readonly OnlineWorkerOwnership? _ownership;
    private readonly string _terminalId;
    private readonly bool _enabled;

    public OnlineAutoStatusWorker(IDbConnectionFactory factory, SqlDialect dialect,
        OnlineMarketplaceService service, TimeProvider clock, ILogger<OnlineAutoStatusWorker> log,
        IConfiguration config, DegradedModeState? degraded = null, StartupState? startup = null,
        OnlineWorkerOwnership? ownership = null)
    {
        _factory = factory;
        _dialect = dialect;
        _service = service;
        _clock = clock;
        _log = log;
        _degraded = degraded;
        _startup = startup;
        _ownership = ownership;
        // A missing terminal id becomes an empty string and is still used as the device id in
        // every scope this worker builds.
        _terminalId = config["Terminal:Id"] ?? string.Empty;
        // Defaults to true, so the worker runs unless the setting is explicitly false.
        _enabled = config.GetValue("OnlineMarketplace:AutoStatus:Enabled", true);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returning here completes ExecuteAsync at once, so no loop ever starts for a disabled
        // worker.
        if (!_enabled) return;
        // If the readiness wait reports false, the worker exits without running any pass.
        if (!await StartupReadiness.WaitAsync(_startup, _degraded, _log, "online otomatik durum", stoppingToken)) return;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A null degraded state counts as not degraded. With no ownership object, every
                // terminal runs passes; with one, only the owner does.
                if (!(_degraded?.IsDegraded ?? false)
                    && (_ownership is null || await _ownership.IsOwnerAsync(stoppingToken)))
                    await RunOnceAsync(_clock.GetUtcNow(), stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any exception other than cancellation is logged, and the loop goes on to the
                // next delay, so one failing pass does not stop the worker.
                _log.LogError(ex, "Online otomatik durum turu başarısız; sonraki turda tekrar denenecek.");
            }

            // The delay runs on the injected TimeProvider, so a fake clock controls the cadence.
            // Cancellation during the wait ends the loop.
            try { await Task.Delay(Interval, _clock, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Bir tur: önce adisyonu kapanmış siparişler teslim edilir; sonra 12 saatten genç,
    /// adisyonlu ACCEPTED / PREPARING / READY siparişlerin her biri için sıradaki durum
    /// hesaplanır ve UpdateStatusAsync ile uygulanır. Dönüş: ilerletilen sipariş sayısı.
    /// </summary>
    public async Task<int> RunOnceAsync(DateTimeOffset now, CancellationToken ct)
    {
        // The closed-check pass runs before the active query, and its completion count becomes the
        // starting value of the returned total.
        var advanced = await CompleteClosedChecksAsync(now, ct);

        List<Candidate> active;
        using (var conn = _factory.Create())
        {
            conn.Open();
            // Because of the LEFT JOIN, orders with no connection row still come back, with
            // defaults of 20 prep minutes, PREP_TIME mode and 10 auto pickup minutes. If a
            // connection row exists with a NULL auto_picked_up_minutes, the value stays null and
            // the elapsed-time PICKED_UP rule is off. Timestamps arrive as text and are parsed
            // with Parse.
            active = (await conn.QueryAsync<Candidate>(new CommandDefinition(
                $"""
                SELECT o.id AS "Id", o.tenant_id AS "TenantId", o.branch_id AS "BranchId", o.normalized_status AS "Status",
                       o.order_type AS "OrderType", o.delivery_owner AS "DeliveryOwner", o.check_id AS "CheckId",
                       {_dialect.TimestampAsText("o.received_at")} AS "ReceivedAt", {_dialect.TimestampAsText("o.accepted_at")} AS "AcceptedAt",
                       {_dialect.TimestampAsText("o.preparing_at")} AS "PreparingAt",
                       {_dialect.TimestampAsText("o.ready_at")} AS "ReadyAt", {_dialect.TimestampAsText("o.scheduled_at")} AS "ScheduledAt",
                       o.prep_minutes AS "PrepMinutes",
                       COALESCE(c.default_prep_minutes, 20) AS "DefaultPrepMinutes", COALESCE(c.auto_ready_mode, 'PREP_TIME') AS "AutoReadyMode",
                       CASE WHEN c.id IS NULL THEN 10 ELSE c.auto_picked_up_minutes END AS "AutoPickedUpMinutes"
                  FROM online_marketplace_orders o
                  -- Bağlantı satırı yoksa (Hub kanalı kasada hiç ayarlanmamış) varsayılanlar: hazırlık süresi, Hazır'dan 10 dk sonra.
                  LEFT JOIN online_marketplace_connections c
                    ON c.tenant_id = o.tenant_id AND c.branch_id = o.branch_id AND c.provider_code = o.provider_code AND c.deleted_at IS NULL
                 WHERE o.normalized_status IN ('ACCEPTED','PREPARING','READY') AND o.check_id IS NOT NULL
                """, cancellationToken: ct)))
                .ToList();
        }

        foreach (var o in active)
        {
            // A missing or unparseable received time skips the order, just like an age over 12
            // hours.
            if (!(Parse(o.ReceivedAt) is { } received) || now - received > MaxOrderAge) continue;
            var target = await NextStatusAsync(o, now, ct);
            if (target is null) continue;
            // The user fields are empty strings; only tenant, branch and terminal identify the
            // caller.
            var scope = new AuthenticatedScope(o.TenantId, o.BranchId, _terminalId, string.Empty, string.Empty);
            // Only a true result counts toward the total and is logged, so a rejected transition
            // is silently left for the next pass.
            if (await _service.UpdateStatusAsync(scope, o.Id, target, Source, ct))
            {
                advanced++;
                _log.LogInformation("Online sipariş {OrderId} otomatik {From} → {To}.", o.Id, o.Status, target);
            }
        }

        return advanced;
    }

    private async Task<string?> NextStatusAsync(Candidate o, DateTimeOffset now, CancellationToken ct)
    {
        var pickup = string.Equals(o.OrderType, "PICKUP", StringComparison.OrdinalIgnoreCase);
        // Restaurant delivery is any non-pickup order whose delivery owner is RESTAURANT, compared
        // case-insensitively.
        var restaurantDelivery = !pickup && string.Equals(o.DeliveryOwner, "RESTAURANT", StringComparison.OrdinalIgnoreCase);

        // Kurye takibi açık restoran teslimatı: adisyon için kurye çıkışı varsa PICKED_UP.
        // Takip kapalıysa Hazır'dan ayarlanan dakika kadar sonra PICKED_UP.
        var trackingTeslimat = restaurantDelivery && await CourierTrackingAsync(o.BranchId, ct);
        // With tracking on, a missing dispatch does not fall back to the elapsed-time rule. A
        // READY order then returns null below until a courier is dispatched.
        if (trackingTeslimat)
        {
            // CheckId is non-null here because the query keeps only rows with check_id IS NOT
            // NULL.
            if (await CourierDispatchedAsync(o.TenantId, o.CheckId!, ct)) return "PICKED_UP";
        }
        else if (restaurantDelivery && o.Status == "READY"
                 && o.AutoPickedUpMinutes is { } autoPickedUpMinutes and > 0
                 && Parse(o.ReadyAt) is { } readyAt
                 && now >= readyAt.AddMinutes(autoPickedUpMinutes))
        {
            // Example: Ready at 12:00 with 10 minutes gives PICKED_UP from 12:10 on. Zero,
            // negative or null minutes never trigger this branch.
            return "PICKED_UP";
        }

        // From here on only the Ready step is possible, so READY orders that did not become
        // PICKED_UP, and every other status, stop here.
        if (o.Status is not ("ACCEPTED" or "PREPARING")) return null;

        // The mode comparison is case-sensitive, and any unknown mode value means the order never
        // auto-readies.
        var readyAllowed = o.AutoReadyMode switch
        {
            "PREP_TIME" => PrepTimeReadyAt(o, pickup) is { } eşik && now >= eşik,
            "KDS" => await KitchenReadyAsync(o.CheckId!, ct),
            _ => false,
        };
        // Pickup orders go to READY_FOR_PICKUP and all others to READY.
        return readyAllowed
            ? pickup ? "READY_FOR_PICKUP" : "READY"
            : null;
    }

    /// <summary>
    /// Otomatik Hazır eşiği: kabul (yoksa hazırlanma) anı + hazırlık süresi (siparişin
    /// süresi, yoksa kanalın varsayılanı, o da yoksa 20 dk). Zamanlanmış siparişte eşik
    /// randevudan ilgili öncelik süresi kadar önceden erken olamaz.
    /// </summary>
    private static DateTimeOffset? PrepTimeReadyAt(Candidate o, bool pickup)
    {
        // Without an accepted or preparing time there is no threshold, so PREP_TIME mode never
        // readies the order.
        if ((Parse(o.AcceptedAt) ?? Parse(o.PreparingAt)) is not { } start) return null;
        // The order's own minutes win when positive, then the channel default when positive, then
        // 20. Example: null order minutes and a default of 0 give 20.
        var prepMinutes = o.PrepMinutes is > 0
            ? o.PrepMinutes!.Value
            : o.DefaultPrepMinutes > 0 ? o.DefaultPrepMinutes : 20;
        var readyAt = start.AddMinutes(prepMinutes);
        if (Parse(o.ScheduledAt) is { } scheduled)
        {
            var lead = pickup ? ScheduledPickupReadyLead : ScheduledDeliveryReadyLead;
            // Example: accepted 12:00 with 20 prep minutes gives 12:20. A delivery scheduled for
            // 13:00 yields 12:50, which is later and so wins. One scheduled for 12:25 yields
            // 12:15, so 12:20 is kept.
            var ready = scheduled - lead;
            if (ready > readyAt) readyAt = ready;
        }
        return readyAt;
    }

    /// <summary>
    /// Kasa adisyonu kapanmış, henüz teslim edilmemiş (12 saatten genç) siparişleri
    /// CompleteForClosedCheckAsync ile tamamlar. Dönüş: tamamlanan sipariş sayısı.
    /// </summary>
    private async Task<int> CompleteClosedChecksAsync(DateTimeOffset now, CancellationToken ct)
    {
        List<ClosedCheckCandidate> orders;
        using (var conn = _factory.Create())
        {
            conn.Open();
            // The inner join drops orders with no check row or a null check_id. The status list
            // also covers later states such as PICKED_UP, so already picked-up orders still
            // complete when their check closes.
            orders = (await conn.QueryAsync<ClosedCheckCandidate>(new CommandDefinition(
                $"""
                SELECT o.tenant_id AS "TenantId", o.branch_id AS "BranchId", o.check_id AS "CheckId",
                       {_dialect.TimestampAsText("o.received_at")} AS "ReceivedAt"
                  FROM online_marketplace_orders o
                  JOIN restaurant_checks c ON c.id = o.check_id
                 WHERE o.normalized_status IN ('ACCEPTED','PREPARING','READY','READY_FOR_PICKUP','COURIER_ASSIGNED','PICKED_UP')
                   AND c.lifecycle_status = 'Closed'
                """, cancellationToken: ct)))
                .ToList();
        }

        var done = 0;
        foreach (var o in orders)
        {
            if (!(Parse(o.ReceivedAt) is { } received) || now - received > MaxOrderAge) continue;
            var scope = new AuthenticatedScope(o.TenantId, o.BranchId, _terminalId, string.Empty, string.Empty);
            // The service is called with the check id, not the order id, once per returned row.
            if (await _service.CompleteForClosedCheckAsync(scope, o.CheckId, ct))
            {
                done++;
                _log.LogInformation("Online sipariş (adisyon {CheckId}) adisyon kapandığı için teslim edildi.", o.CheckId);
            }
        }
        return done;
    }

    private async Task<bool> CourierTrackingAsync(string branchId, CancellationToken ct)
    {
        // Şubede kurye çıkışı kapalıysa ya da ayar yoksa süreye dayalı PICKED_UP uygulanır.
        using var conn = _factory.Create();
        conn.Open();
        // With no courier_settings row the scalar is null, which compares unequal to 1, so
        // tracking counts as off. BoolAsInt lets each dialect return the flag as an integer.
        var enabled = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            $"SELECT {_dialect.BoolAsInt("dispatch_enabled")} FROM courier_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, cancellationToken: ct));
        return enabled == 1;
    }

    private async Task<bool> CourierDispatchedAsync(string tenantId, string checkId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Any dispatch for this check in Assigned, Out or Delivered counts; other delivery
        // statuses are ignored.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM courier_dispatches
             WHERE tenant_id=@TenantId AND source_type='RestaurantCheck' AND source_id=@CheckId
               AND delivery_status IN ('Assigned','Out','Delivered')
            """,
            new { TenantId = tenantId, CheckId = checkId }, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// KDS modu: iptal edilmemiş tüm mutfak fişleri Hazır ya da Tamamlandı ise true.
    /// Fiş yoksa false.
    /// </summary>
    private async Task<bool> KitchenReadyAsync(string checkId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var statuses = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT status FROM kitchen_tickets WHERE check_id=@CheckId AND status <> 'Cancelled'",
            new { CheckId = checkId }, cancellationToken: ct))).ToList();
        // An empty list returns false, so in KDS mode an order with no non-cancelled tickets never
        // auto-readies.
        return statuses.Count > 0 && statuses.All(s => s is "Ready" or "Completed");
    }

    /// <summary>
    /// ISO-8601 ('O') ya da SQLite datetime metni; saat dilimi yoksa UTC kabul edilir.
    /// </summary>
    private static DateTimeOffset? Parse(string? text) =>
        DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>
    /// Dapper fills these properties through the quoted column aliases in the active-orders query.
    /// </summary>
    private sealed class Candidate
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string Status { get; set; } = "";
        public string OrderType { get; set; } = "";
        public string DeliveryOwner { get; set; } = "";
        public string CheckId { get; set; } = "";
        /// <summary>
        /// This default matches the COALESCE fallback in the query.
        /// </summary>
        public string AutoReadyMode { get; set; } = "PREP_TIME";
        public string? ReceivedAt { get; set; }
        public string? AcceptedAt { get; set; }
        public string? PreparingAt { get; set; }
        public string? ReadyAt { get; set; }
        public string? ScheduledAt { get; set; }
        public long? PrepMinutes { get; set; }
        public long DefaultPrepMinutes { get; set; }
        /// <summary>
        /// Null when a connection row exists but its auto_picked_up_minutes column is NULL.
        /// </summary>
        public long? AutoPickedUpMinutes { get; set; }
    }

    private sealed class ClosedCheckCandidate
    {
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string CheckId { get; set; } = "";
        public string? ReceivedAt { get; set; }
    }
}
