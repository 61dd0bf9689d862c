/*
 * Publishes per-channel daily online marketplace metrics to the sync outbox. After the gateway
 * options check, startup readiness and a two-minute wait, a loop repeatedly calls RunOnceAsync.
 * That method reads a date cursor from cloud_bootstrap_state and fetches the Hub channel report
 * for up to 15 completed days in Istanbul time. For each day it writes one outbox event per
 * channel, plus the moved cursor, in a single transaction. The loop waits one minute when days
 * remain and one hour otherwise, and it skips passes while degraded or when this terminal is not
 * the owner.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.TerminalModes;
using Drabeno.Sync.Contracts.Payloads;
using System.Text.Json;
using static Drabeno.LocalCore.CloudSync.Outbox.MasterDataEvents;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Online kanallarının günlük metrik yayıncısı. Tamamlanmış günler için Hub'dan kanal
/// raporunu alır ve kanal başına günlük metrik olayını senkron kuyruğuna yazar; ilerleme
/// imleci cloud_bootstrap_state tablosunda tutulur.
///
/// Tek yazar sigortası (OnlineWorkerOwnership): yalnızca sahip kasa yayınlar.
/// </summary>
public sealed class OnlineChannelDailyStatsWorker : BackgroundService
{
    /// <summary>İmlecin cloud_bootstrap_state tablosundaki bölüm adı.</summary>
    public const string StateSection = "online_channel_hub_daily";
    /// <summary>
    /// The earliest day ever published is this many days before today.
    /// </summary>
    public const int HistoryDays = 90;
    /// <summary>
    /// Caps the days fetched in one pass, so a long backlog drains over several one-minute-spaced
    /// passes.
    /// </summary>
    private const int DaysPerPass = 15;
    /// <summary>
    /// A fixed +03:00 offset; business days begin and end at midnight in it.
    /// </summary>
    private static readonly TimeSpan Istanbul = TimeSpan.FromHours(3);

    private readonly OnlineGatewayOptions _opts;
    private readonly OnlineHubChannelsClient _hub;
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly DegradedModeState _degraded;
    private readonly ILogger<OnlineChannelDailyStatsWorker> _log;
    private readonly OnlineWorkerOwnership? _ownership;
    private readonly StartupState? _startup;

    public OnlineChannelDailyStatsWorker(OnlineGatewayOptions opts, OnlineHubChannelsClient hub,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        DegradedModeState degraded, ILogger<OnlineChannelDailyStatsWorker> log,
        OnlineWorkerOwnership? ownership = null, StartupState? startup = null)
    {
        _opts = opts;
        _hub = hub;
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _degraded = degraded;
        _log = log;
        _ownership = ownership;
        _startup = startup;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Gateway kapalıysa ya da adres/anahtar/kimlikler eksikse yayıncı çalışmaz.
        if (!_opts.Enabled
            || string.IsNullOrWhiteSpace(_opts.BaseUrl) || string.IsNullOrWhiteSpace(_opts.StoreKey)
            || string.IsNullOrWhiteSpace(_opts.TenantId) || string.IsNullOrWhiteSpace(_opts.BranchId))
            return;
        if (!await StartupReadiness.WaitAsync(_startup, null, _log, "Online kanal günlük metrikleri", stoppingToken))
            return;
        // The first pass waits two extra minutes after startup; cancellation during this wait ends
        // the worker.
        try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); }
        catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            var more = false;
            try
            {
                // The degraded state is required here, unlike the owner check, which is skipped
                // when no ownership object is given.
                if (!_degraded.IsDegraded
                    && (_ownership is null || await _ownership.IsOwnerAsync(stoppingToken)))
                    more = await RunOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // The filter above also catches OperationCanceledException when stopping was not
                // requested, such as an inner timeout. Only the message is logged, as a warning.
                _log.LogWarning("Online kanal günlük metrikleri yayınlanamadı (yerel POS etkilenmez): {Message}", ex.Message);
            }
            // One minute when the last pass was cut short by the day cap, otherwise one hour.
            try { await Task.Delay(more ? TimeSpan.FromMinutes(1) : TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bir geçiş: imleçteki günün bir gün öncesinden (ilk çalıştırmada 90 gün
    /// öncesinden) başlayarak dün dahil en çok 15 gün işlenir. Dönüş: bekleyen gün var mı.</summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var today = DateOnly.FromDateTime(now.ToOffset(Istanbul).DateTime);
        var yesterday = today.AddDays(-1);
        var last = await ReadCursorAsync(ct);
        // A cursor at yesterday or later means every completed day is published.
        if (last is not null && last.Value >= yesterday) return false;
        // Resumes one day before the cursor, so the last two published days are re-emitted.
        // Example: cursor day 10, today day 20 gives start day 9 and end day 19 (9+14 is 23,
        // clamped to yesterday), and the method returns false.
        var start = last is null
            ? today.AddDays(-HistoryDays)
            : last.Value.AddDays(-1);
        // An old cursor is clamped to the 90-day window.
        if (start < today.AddDays(-HistoryDays)) start = today.AddDays(-HistoryDays);
        if (start > yesterday) return false;
        var end = start.AddDays(DaysPerPass - 1);
        if (end > yesterday) end = yesterday;
        for (var day = start; day <= end; day = day.AddDays(1))
        {
            // The request spans midnight to midnight at +03:00, sent as round-trip ISO text.
            var fromTry = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), Istanbul);
            var (report, error) = await _hub.GetChannelReportAsync(
                fromTry.ToString("O", CultureInfo.InvariantCulture),
                fromTry.AddDays(1).ToString("O", CultureInfo.InvariantCulture), ct);
            if (report is null)
            {
                _log.LogInformation("Online kanal günlük metrikleri: Hub raporu alınamadı ({Error}); sonra yeniden denenecek.", error);
                // A failed fetch ends the pass. Days already committed keep their cursor, and
                // returning false sets the next try an hour away.
                return false;
            }
            using var conn = _factory.Create();
            conn.Open();
            // The events and the cursor commit together, so a failure before Commit leaves neither
            // the day's events nor the cursor change.
            using var tx = conn.BeginTransaction();
            // Today's DayNumber is the event version, so re-emitting the same day on a later date
            // carries a larger number.
            await EmitDayAsync(conn, tx, _dialect, _opts.TenantId, _opts.BranchId, day, report.Value, today.DayNumber, now, ct);
            await WriteCursorAsync(conn, tx, day, now, ct);
            tx.Commit();
        }
        // True only when the 15-day cap cut the range short of yesterday.
        return end < yesterday;
    }

    /// <summary>
    /// Rapordaki `channels` dizisinin her kanalı için günlük metrik olayı yazar.
    /// Dönüş: yazılan olay sayısı.
    /// </summary>
    public static async Task<int> EmitDayAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        string tenantId, string branchId, DateOnly day, JsonElement report, long version,
        DateTimeOffset now, CancellationToken ct)
    {
        // A report without a channels array writes nothing, but the caller still moves the cursor
        // past that day.
        if (!report.TryGetProperty("channels", out var channels) || channels.ValueKind != JsonValueKind.Array)
            return 0;
        var date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var written = 0;
        foreach (var ch in channels.EnumerateArray())
        {
            var provider = ch.TryGetProperty("providerCode", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            // Olay anahtarı (branchId:providerCode:date) provider ister;
            // boş geldiyse kanal atlanır — aksi halde tüm eksik kanallar tek
            // ":yyyy-MM-dd" anahtarında çarpışırdı.
            if (string.IsNullOrWhiteSpace(provider)) continue;
            // The counts become 0 when a field is missing or not an integer; the average stays
            // null.
            var payload = new OnlineChannelDailyStatsV1
            {
                ProviderCode = provider,
                BusinessDate = date,
                AcceptedCount = Long(ch, "acceptedCount"),
                AutoAcceptedCount = Long(ch, "autoAcceptedCount"),
                // Sayı değilse null.
                AvgAcceptSeconds = ch.TryGetProperty("avgAcceptSeconds", out var a) && a.ValueKind == JsonValueKind.Number
                    ? a.GetDouble() : null,
            };
            // The entity key combines branch, provider and date, so each channel has one key per
            // day.
            await EmitAsync(conn, tx, dialect, tenantId, branchId, null,
                "OnlineChannelDay", $"{branchId}:{provider}:{date}", "OnlineChannelDailyStats",
                version, payload, now, ct, 1);
            written++;
        }
        return written;
    }

    /// <summary>
    /// Returns 0 for a missing property, a non-number, or a number that does not fit Int64 or has a
    /// fraction.
    /// </summary>
    private static long Long(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    private async Task<DateOnly?> ReadCursorAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var text = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT cursor_value FROM cloud_bootstrap_state WHERE section=@S", new { S = StateSection }, cancellationToken: ct));
        // A missing row or unparseable text gives null, which RunOnceAsync treats as a first run.
        return DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    private static async Task WriteCursorAsync(IDbConnection conn, IDbTransaction tx, DateOnly day, DateTimeOffset now, CancellationToken ct)
    {
        var value = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE cloud_bootstrap_state SET cursor_value=@V, done=1, updated_at=@Now WHERE section=@S",
            new { V = value, Now = now, S = StateSection }, tx, cancellationToken: ct));
        // The update tries the existing row first and inserts the section only when none was
        // changed, all within the caller's transaction.
        if (rows == 0)
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO cloud_bootstrap_state (section, cursor_value, done, updated_at) VALUES (@S, @V, 1, @Now)",
                new { S = StateSection, V = value, Now = now }, tx, cancellationToken: ct));
    }
}
