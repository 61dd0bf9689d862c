/*
 * Runs as a hosted loop that waits for startup readiness and an initial delay, then on each round
 * pulls one page of notifications from the central server by cursor, stores them locally, applies
 * withdrawals and pushes pending delivered, seen and acknowledge feedback back. Rounds are skipped
 * while degraded mode is on. NotificationPollSchedule turns each round's success or failure into
 * the next wait and a log decision, which WriteLog maps to log entries. Cancelling the stopping
 * token ends the loop without logging a failure.
 */
using System.Net.Http.Json;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Notifications;

/// <summary>
/// Sunucusaki bildirimleri periyodik cekip (feed + cursor) yerel depoya yazar; bekleyen geribildirimleri (teslim/gorme/
/// okunma) sunucuya bildirir.
/// </summary>
public sealed class PosNotificationPollService : BackgroundService
{
    readonly IServiceProvider _services;
    readonly IHttpClientFactory _httpFactory;
    readonly IDeviceCredentialStore _credentials;
    readonly IPosNotificationRepository _repo;
    readonly DegradedModeState _degraded;
    readonly TimeProvider _clock;
    readonly ILogger<PosNotificationPollService> _logger;
    readonly string? _baseUrl;
    readonly NotificationPollSchedule _schedule;
    readonly StartupState _startup;
    static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(20);
    public PosNotificationPollService(
        IServiceProvider services,
        IHttpClientFactory httpFactory,
        IDeviceCredentialStore credentials,
        IPosNotificationRepository repo,
        DegradedModeState degraded,
        TimeProvider clock,
        IConfiguration config,
        ILogger<PosNotificationPollService> logger,
        StartupState? startup = null)
    {
        _services = services; _httpFactory = httpFactory; _credentials = credentials; _repo = repo;
        _degraded = degraded; _clock = clock; _logger = logger; _startup = startup!;
        _baseUrl = config.GetValue<string>("Licensing:HttpProvider:BaseUrl");
        // The initial delay defaults to 20 s and is clamped to 0–600 s, so a configured 900
        // becomes 600 and -5 becomes 0.
        _initialDelay = TimeSpan.FromSeconds(Math.Clamp(config.GetValue<int>("Notifications:InitialDelaySeconds", (int)InitialDelay.TotalSeconds), 0, 600));
        var defaultSeconds = config.GetValue<int>("Notifications:PollIntervalSeconds", NotificationPollSchedule.DefaultIntervalSeconds);
        _schedule = NotificationPollSchedule.FromSeconds(defaultSeconds, clock);
    }
    private readonly TimeSpan _initialDelay;
    static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    sealed record PollResult(int? NextPollSeconds);
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without a server base URL the service returns at once and never polls.
        if (string.IsNullOrWhiteSpace(_baseUrl)) return;
        var ready = await StartupReadiness.WaitAsync(_startup, _degraded, _logger, "Bildirim yoklaması", stoppingToken);
        if (!ready) return;
        try { await Task.Delay(_initialDelay, stoppingToken); } catch (OperationCanceledException) { return; }

        while (true)
        {
            // The filter below counts every exception as a failure, including timeouts that
            // surface as OperationCanceledException. The one exception is cancellation while the
            // stopping token is set, which leaves ExecuteAsync.
            try
            {
                // When degraded, or when PollOnceAsync returns null because there are no
                // credentials, neither success nor failure is recorded, so the schedule keeps its
                // current state.
                if (!_degraded.IsDegraded && await PollOnceAsync(stoppingToken) is { } r)
                    WriteLog(_schedule.RecordSuccess(r.NextPollSeconds));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                WriteLog(_schedule.RecordFailure(ex), ex);
            }
            // DelayAsync returns false only on cancellation, which ends the service.
            if (!await DelayAsync(_schedule.NextDelay(), stoppingToken)) return;
        }
    }
    /// <summary>
    /// Only the three listed kinds produce a log entry, and only FirstFailure carries the
    /// exception; any other kind logs nothing.
    /// </summary>
    private void WriteLog(NotificationPollLogDecision d, Exception? ex = null)
    {
        switch (d.Kind)
        {
            case NotificationPollLogKind.FirstFailure:
                _logger.LogWarning(ex, "Bildirim yoklaması başarısız; geri çekilme başladı. Tekrarlayan hatalar sayılır, kopukluk sürdükçe 30 dk'da bir LC_NOTIF_POLL_DOWN özeti yazılır.");
                break;
            case NotificationPollLogKind.DownSummary:
                _logger.LogWarning("LC_NOTIF_POLL_DOWN deneme={Attempts} sure_dk={Minutes} son={ExceptionType}: {Message}", d.Attempts, d.Minutes, d.ExceptionType, d.Message);
                break;
            case NotificationPollLogKind.Recovered:
                _logger.LogInformation("LC_NOTIF_POLL_RECOVERED deneme={Attempts} sure_dk={Minutes}", d.Attempts, d.Minutes);
                break;
        }
    }
    async Task<PollResult?> PollOnceAsync(CancellationToken ct)
    {
        var cred = await _credentials.LoadAsync(ct);
        if (cred is null) return null;

        var nowUtc = _clock.GetUtcNow();
        var http = _httpFactory.CreateClient("DrabenoCentralLicenseServer");
        // The Device token header is set on a fresh factory client each round.
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Device", cred.DeviceToken);

        var cursor = await _repo.GetCursorAsync(ct);
        // Each round fetches at most 50 items from the stored cursor; any remainder waits for
        // later rounds.
        var url = $"{_baseUrl!.TrimEnd('/')}/api/v1/device/notifications/feed?cursor={cursor}&limit=50";
        var feed = await http.GetFromJsonAsync<ServerNotificationFeed>(url, Json, ct);
        if (feed is not null && feed.Items.Count > 0)
        {
            await _repo.UpsertFromServerAsync(feed.Items, nowUtc, ct);
            // The cursor only moves forward and only when items arrived. With cursor 120,
            // NextCursor 150 is stored, but a NextCursor of 100 leaves it at 120.
            if (feed.NextCursor > cursor)
                await _repo.SetCursorAsync(feed.NextCursor, nowUtc, ct);
        }

        // Withdrawals are applied even when the page has no items; a null feed yields none.
        foreach (var id in feed?.WithdrawnIds ?? [])
            await _repo.MarkDismissedAsync(id, ct);

        var pending = await _repo.GetPendingSyncAsync(ct);
        foreach (var p in pending)
        {
            var ok = true;
            // `&=` does not short-circuit, so every needed action is posted even after an earlier
            // one fails, in the order delivered, seen, acknowledge.
            if (p.NeedsDelivered) ok &= await PostAsync(http, p.NotificationId, "delivered", ct);
            if (p.NeedsSeen) ok &= await PostAsync(http, p.NotificationId, "seen", ct);
            if (p.NeedsAck) ok &= await PostAsync(http, p.NotificationId, "acknowledge", ct);
            // The record is marked synced only if all its posts succeeded; otherwise all its flags
            // stay and every action is re-sent next round.
            if (ok) await _repo.MarkSyncedAsync(p.NotificationId, p.NeedsDelivered, p.NeedsSeen, p.NeedsAck, ct);
        }

        // A null feed gives a null suggested interval to RecordSuccess.
        return new PollResult(feed?.NextPollSeconds);
    }

    /// <summary>
    /// Posts with no body and returns false for a non-success status, an HttpRequestException or a
    /// TaskCanceledException; any other exception propagates and fails the round.
    /// </summary>
    async Task<bool> PostAsync(HttpClient client, string notificationId, string action, CancellationToken ct)
    {
        try
        {
            var res = await client.PostAsync($"{_baseUrl!.TrimEnd('/')}/api/v1/device/notifications/{notificationId}/{action}", null, ct);
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false; // bir sonraki tur tekrar dener (idempotent)
        }
    }

    async Task<bool> DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        // Waiting through the injected TimeProvider lets a substituted clock control the delay.
        try { await Task.Delay(delay, _clock, ct); return true; }
        catch (OperationCanceledException) { return false; }
    }
}
