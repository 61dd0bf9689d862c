using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Online.Providers;
using Drabeno.LocalCore.TerminalModes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Polls the cloud gateway outbox and enqueues orders into POS inbox.
/// </summary>
public sealed class OnlineMarketplacePullWorker : BackgroundService
{
    public const int LongPollWaitSeconds = 25;

    private readonly OnlineGatewayOptions _opts;
    private readonly OnlineMarketplaceRepository _repo;
    private readonly OnlineQueueSignal _signal;
    private readonly IHttpClientFactory _httpFactory;
    private readonly DegradedModeState _degraded;
    private readonly ILogger<OnlineMarketplacePullWorker> _log;
    private readonly OnlineWorkerOwnership? _ownership;
    private readonly StartupState? _startup;
    /// <summary>Hub olayı sağlayan provider kodları; bağlantı sağlığı bunlar için yazılır.
    /// Boş olabilir.</summary>
    private readonly IReadOnlyCollection<string> _hubCodes;

    // Marka başına PULL cursor'u. Birincil markanın anahtarı boş string'dir.
    private readonly ConcurrentDictionary<string, long> _cursors = new(StringComparer.Ordinal);

    // PULL is a long-poll GET (gateway holds the request up to LongPollWaitSeconds waiting for a
    // new event); the per-request timeout sits comfortably above the wait so legitimate long-polls
    // are never cut off client-side.
    public static readonly TimeSpan PullRequestTimeout = TimeSpan.FromSeconds(35);
    // An empty long-poll that returns faster than this was not held by the server, so the worker
    // waits the normal interval instead of retrying immediately.
    public static readonly TimeSpan MinEmptyLongPollRoundTrip = TimeSpan.FromSeconds(1);

    public OnlineMarketplacePullWorker(
        OnlineGatewayOptions opts,
        OnlineMarketplaceRepository repo,
        OnlineQueueSignal signal,
        IHttpClientFactory httpFactory,
        DegradedModeState degraded,
        ILogger<OnlineMarketplacePullWorker> log,
        OnlineWorkerOwnership? ownership = null,
        ProviderRegistry? providers = null,
        StartupState? startup = null)
    {
        _opts = opts;
        _repo = repo;
        _signal = signal;
        _httpFactory = httpFactory;
        _degraded = degraded;
        _log = log;
        _ownership = ownership;
        _startup = startup;
        // Only known provider codes that implement IHubEventProvider.
        _hubCodes = providers is null
            ? []
            : providers.KnownCodes.Where(c => providers.Resolve(c) is IHubEventProvider).ToList();
    }

    /// <summary>Writes this POS's hub connection health for all of <see cref="_hubCodes"/>.
    /// Best-effort; a write failure doesn't disturb the PULL loop.</summary>
    private async Task ReportHealthAsync(string health, CancellationToken ct)
    {
        try
        {
            // TenantId and BranchId are non-blank here because ExecuteAsync returns before
            // starting any loop otherwise.
            await _repo.SetHubConnectionsHealthAsync(_opts.TenantId!, _opts.BranchId!, _hubCodes, health, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Online bağlantı sağlığı yazılamadı.");
        }
    }

    public static string HealthOf(HttpStatusCode code)
    {
        var v = (int)code;
        // 3xx, 404 and other 4xx codes besides 401, 403 and 429 map to DISCONNECTED.
        if (v is >= 200 and < 300) return "CONNECTED";
        if (v >= 500) return "DEGRADED";
        // 401/403 → AUTH_ERROR, 429 → RATE_LIMITED, anything else → DISCONNECTED.
        return code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? "AUTH_ERROR"
            : code is HttpStatusCode.TooManyRequests ? "RATE_LIMITED" : "DISCONNECTED";
    }

    /// <summary>
    /// An empty long-poll that returns after 25 s gives zero delay. One that returns after 0.3 s
    /// was not held by the server, so it gives the interval.
    /// </summary>
    public static TimeSpan NextDelay(PullOutcome outcome, TimeSpan interval)
    {
        if (!outcome.Ok || !outcome.LongPoll) return interval;                 // error/short poll → normal interval
        if (outcome.EventCount > 0) return TimeSpan.Zero;                      // orders present → drain backlog
        // An empty long-poll is only retried immediately if the server actually held it.
        if (outcome.Elapsed >= MinEmptyLongPollRoundTrip) return TimeSpan.Zero; // return was complete (empty hold)
        return interval;                                                       // empty and immediate → normal interval
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With incomplete settings the service returns and never polls, and it does not retry
        // later.
        if (!_opts.Enabled || string.IsNullOrWhiteSpace(_opts.BaseUrl) ||
            string.IsNullOrWhiteSpace(_opts.StoreKey) || string.IsNullOrWhiteSpace(_opts.TenantId) ||
            string.IsNullOrWhiteSpace(_opts.BranchId))
            return;
        if (!await StartupReadiness.WaitAsync(_startup, null, _log, "Online gateway PULL", stoppingToken))
            return;

        // A PollSeconds of zero, negative or below 3 gives a 3 s interval.
        var interval = TimeSpan.FromSeconds(Math.Max(3, _opts.PollSeconds));
        // PULL each hub's own key (primary + each extra brand); each gets its own loop + cursor.
        await Task.WhenAll(_opts.AllBrands.Select(brand => RunBrandLoopAsync(brand, interval, stoppingToken)));
    }

    private async Task RunBrandLoopAsync(OnlineHubBrandKey brand, TimeSpan interval, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Iterations that are skipped (degraded or not the owner) or that fail keep the full
            // interval.
            var delay = interval;
            try
            {
                // Degraded moddaysak veya bu makine worker sahibi değilse PULL etme.
                if (!_degraded.IsDegraded && (_ownership is null || await _ownership.IsOwnerAsync(stoppingToken)))
                    delay = NextDelay(await PollOnceAsync(brand, stoppingToken), interval);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) when (brand.Id is not null)
            {
                // Ek markanın hub'ına erişilemezse döngü sürer (cursor olduğu yerde kalır).
                _log.LogWarning("Online gateway PULL başarısız (marka {Brand}): {Message}", brand.Name, ex.Message);
            }
            catch (Exception ex)
            {
                // This catch is reached only for the primary brand, because the filtered catch
                // above takes every extra brand. That is why only primary failures write
                // DISCONNECTED.
                _log.LogWarning("Online gateway PULL başarısız (yerel POS etkilenmez): {Message}", ex.Message);
                if (!stoppingToken.IsCancellationRequested)
                    await ReportHealthAsync("DISCONNECTED", stoppingToken);
            }

            // A zero delay starts the next poll at once so a backlog drains back to back.
            if (delay > TimeSpan.Zero)
            {
                try { await Task.Delay(delay, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <returns>Outcome of this pull attempt: whether it succeeded, whether the gateway
    /// reported a long-poll, the event count, and timing — driver for the
    /// worker loop's immediate-drain decision via <see cref="NextDelay"/>.</returns>
    private async Task<PullOutcome> PollOnceAsync(OnlineHubBrandKey brand, CancellationToken ct)
    {
        var cursorKey = brand.Id ?? "";
        // Cursors live only in memory. A brand with no successful ack since start polls from 0.
        var cursor = _cursors.GetValueOrDefault(cursorKey);
        var http = _httpFactory.CreateClient("OnlineGateway");
        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"{_opts.BaseUrl!.TrimEnd('/')}/api/store/pull?after={cursor}&waitSeconds={LongPollWaitSeconds}");
        req.Headers.Add("X-Store-Key", brand.StoreKey);
        var sw = Stopwatch.StartNew();
        string body;
        HttpStatusCode status;
        // Per-request timeout strictly above the server's long-poll wait (see PullRequestTimeout).
        using (var pullCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            pullCts.CancelAfter(PullRequestTimeout);
            // When PullRequestTimeout fires, the OperationCanceledException does not match the
            // stopping-token filter. It is handled as an ordinary failure and the loop keeps
            // running.
            using var res = await http.SendAsync(req, pullCts.Token);
            status = res.StatusCode;
            // Non-success bodies are never read. The empty body is never parsed, because the
            // status check below returns first.
            body = res.IsSuccessStatusCode ? await res.Content.ReadAsStringAsync(pullCts.Token) : "";
        }
        var elapsed = sw.Elapsed;

        // Bağlantı sağlığı yalnızca birincil marka için yazılır.
        if (brand.Id is null)
            await ReportHealthAsync(HealthOf(status), ct);
        var v = (int)status;
        if (v is < 200 or >= 300)
        {
            _log.LogWarning("Gateway PULL HTTP {Code}", (int)status);
            return PullOutcome.Failed;
        }
        // A malformed success body throws here, after health was already written as CONNECTED. For
        // the primary brand, the loop's catch then overwrites it with DISCONNECTED.
        using var doc = JsonDocument.Parse(body);
        var longPoll = doc.RootElement.TryGetProperty("longPoll", out var lp) && lp.ValueKind == JsonValueKind.True;
        var events = doc.RootElement.TryGetProperty("events", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().ToList()
            : [];

        // A missing or non-integer "cursor" keeps the current value, so the ack resends it
        // unchanged and the attempt ends as not advanced.
        var newCursor = doc.RootElement.TryGetProperty("cursor", out var c) && c.TryGetInt64(out var parsed) ? parsed : cursor;
        foreach (var e in events)
        {
            var pc = Str(e, "providerCode");
            var pei = Str(e, "providerEventId");
            var por = Str(e, "providerOrderId");
            var payload = e.TryGetProperty("payloadJson", out var pj) && pj.ValueKind == JsonValueKind.String
                ? pj.GetString()
                : e.GetRawText();
            // Events without providerCode or providerEventId are not enqueued, but they still
            // count toward the batch and are acked past.
            if (pc is null || pei is null) continue;
            var inboxId = await _repo.EnqueueInboxAsync(_opts.TenantId!, _opts.BranchId!, pc, pei, por, payload ?? "{}", ct,
                brand.Id);
            // Only a non-null inbox id is written to the signal channel.
            if (inboxId is not null)                                  // event-driven outbox worker wakes
                await _signal.InboxWriter.WriteAsync(inboxId, ct);
        }

        // Only ack after all events in this batch were enqueued; if an enqueue throws, no ack is sent
        // and the gateway re-delivers the batch on the next poll.
        if (events.Count > 0)
        {
            var ack = new HttpRequestMessage(HttpMethod.Post, _opts.BaseUrl!.TrimEnd('/') + "/api/store/ack")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { cursor = newCursor }), Encoding.UTF8, "application/json"),
            };
            ack.Headers.Add("X-Store-Key", brand.StoreKey);
            using var ackRes = await http.SendAsync(ack, ct);
            // The cursor is stored on any successful ack, but the attempt counts as Ok only if it
            // moved forward. For example, with cursor 40 and a response cursor of 40 (or none),
            // the batch is acked yet NextDelay waits the full interval instead of re-polling
            // immediately.
            var advanced = ackRes.IsSuccessStatusCode && newCursor > cursor;
            if (ackRes.IsSuccessStatusCode) _cursors[cursorKey] = newCursor;
            _log.LogInformation("Online gateway: {Count} event çekildi (marka {Brand}), cursor={Cursor}", events.Count, brand.Name ?? "birincil", _cursors.GetValueOrDefault(cursorKey));
            if (!advanced) return new PullOutcome(false, longPoll, events.Count, elapsed); // cursor didn't advance — back off, avoid busy-loop
        }

        return new PullOutcome(true, longPoll, events.Count, elapsed);
    }

    /// <summary>Outcome of one PULL attempt: <see cref="Ok"/>, <see cref="LongPoll"/> (the
    /// gateway reported a long-poll response), <see cref="EventCount"/>, and <see cref="Elapsed"/>.</summary>
    public readonly record struct PullOutcome(bool Ok, bool LongPoll, int EventCount, TimeSpan Elapsed)
    {
        /// <summary>Failed outcome; zero EventCount/LongPoll/Elapsed so <see cref="NextDelay"/>
        /// falls back to the normal interval.</summary>
        public static readonly PullOutcome Failed = new(false, false, 0, TimeSpan.Zero);
    }

    /// <summary>
    /// Non-string values, such as a numeric providerOrderId, read as null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
