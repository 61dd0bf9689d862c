/*
 * Sends caller-ID call events and device heartbeats to a local HTTP service as JSON, using
 * source-generated serializer metadata. An event is retried with doubling waits until it is
 * delivered, gets a 401 or a permanent error, is cancelled, or the retry budget runs out. A
 * heartbeat is sent once with no retry, and the result carries the master-enabled flag from the
 * reply when there is one. Both paths post through PostJsonAsync and send the device id and token
 * captured at construction. The clock and delay function can be injected, so retry timing can be
 * driven without real waiting.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Text.Json.Serialization.Metadata;

namespace Drabeno.CidshowSidecar;

public sealed record DeviceHeartbeatBody(
    string? DeviceId, string? Token, string AppVersion, bool? HardwareConnected,
    string? HardwareModel, string? HardwareSerial, int[] LineSignals, string DllVersion);

public sealed record HeartbeatResult(HeartbeatOutcome Outcome, bool? MasterEnabled);

public sealed class LocalCoreClient
{
    /// <summary>
    /// Total time SendEventAsync may spend, waits included, measured from its first attempt. It is
    /// checked only after a failed attempt, so an attempt started just before the limit can finish
    /// after it.
    /// </summary>
    public static readonly TimeSpan EventRetryBudget = TimeSpan.FromSeconds(110);
    /// <summary>
    /// Upper bound on a single wait between event attempts.
    /// </summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(16);

    /// <summary>
    /// Web defaults give camelCase property names. Null members are left out of request bodies, so
    /// a missing line, device id or token is simply absent from the JSON.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = SidecarJsonContext.Default,
    };

    private readonly HttpClient _http;
    private readonly string? _deviceId;
    private readonly string? _token;
    private readonly string _appVersion;
    private readonly ISidecarLog _log;
    private readonly TimeProvider _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public LocalCoreClient(HttpClient http, string? deviceId, string? token, string appVersion,
        ISidecarLog log, TimeProvider? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http; _deviceId = deviceId; _token = token; _appVersion = appVersion;
        _log = log; _clock = clock ?? TimeProvider.System;
        // The default delay uses Task.Delay bound to the same TimeProvider, so a fake clock also
        // controls the waits.
        _delay = delay ?? ((d, ct) => Task.Delay(d, _clock, ct));
    }

    /// <summary>
    /// The timestamp is always written in UTC with milliseconds and a literal Z. A blank line
    /// becomes null and is dropped from the JSON, and a null phone number is sent as an empty
    /// string.
    /// </summary>
    public DeviceEventBody BuildEvent(string eventId, CallMessage call) => new(
        eventId, _deviceId, _token,
        call.PhoneNumber ?? string.Empty, "incoming",
        call.ReceivedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
        string.IsNullOrWhiteSpace(call.Line) ? null : call.Line.Trim(), null);

    public async Task<EventOutcome> SendEventAsync(DeviceEventBody body, CancellationToken ct)
    {
        var started = _clock.GetUtcNow();
        var delay = TimeSpan.FromSeconds(1);
        var attempt = 0;
        var maskedPhone = PhoneMask.Mask(body.PhoneNumberRaw);
        while (true)
        {
            attempt++;
            string reason;
            try
            {
                using var response = await PostJsonAsync(
                    "caller-id/device/event", body, SidecarJsonContext.Default.DeviceEventBody, ct);
                if (response.IsSuccessStatusCode)
                {
                    _log.Info($"Olay iletildi eventId={body.EventId} phone={maskedPhone} deneme={attempt} http={(int)response.StatusCode}");
                    return EventOutcome.Delivered;
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _log.Error($"Olay reddedildi: 401 (token geçersiz) eventId={body.EventId}");
                    return EventOutcome.Unauthorized;
                }
                if (!IsTransient(response.StatusCode))
                {
                    _log.Warn($"Olay kalıcı hata ile reddedildi eventId={body.EventId} http={(int)response.StatusCode}");
                    return EventOutcome.Rejected;
                }
                reason = $"http={(int)response.StatusCode}";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return EventOutcome.Cancelled;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                reason = e.GetType().Name;
            }

            // Worked example: after repeated failures the waits run 1, 2, 4, 8, 16, 16 seconds and
            // so on. If 105 seconds have passed, the remaining 5 seconds becomes the wait, and the
            // next failure then gives up.
            var elapsed = _clock.GetUtcNow() - started;
            var remaining = EventRetryBudget - elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                _log.Warn($"Olay iletilemedi, yeniden deneme bütçesi doldu eventId={body.EventId} deneme={attempt} son={reason}");
                return EventOutcome.GaveUp;
            }
            var wait = delay < remaining ? delay : remaining; // bütçeyi aşma
            _log.Warn($"Olay iletilemedi eventId={body.EventId} deneme={attempt} sebep={reason}; {wait.TotalSeconds:0.#} sn sonra yeniden");
            // Any cancellation during the wait ends the loop as Cancelled rather than as GaveUp.
            try { await _delay(wait, ct); }
            catch (OperationCanceledException) { return EventOutcome.Cancelled; }
            // Doubling stops at MaxBackoff, so the wait goes 8 to 16 seconds and then stays at 16.
            delay = delay + delay > MaxBackoff ? MaxBackoff : delay + delay;
        }
    }

    public DeviceHeartbeatBody BuildHeartbeat(HardwareSnapshot hw, string dllVersion) => new(
        _deviceId, _token, _appVersion, hw.Connected, hw.Model, hw.Serial, hw.LineSignals, dllVersion);

    public async Task<HeartbeatResult> SendHeartbeatAsync(DeviceHeartbeatBody body, CancellationToken ct)
    {
        try
        {
            using var response = await PostJsonAsync(
                "caller-id/device/heartbeat", body, SidecarJsonContext.Default.DeviceHeartbeatBody, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _log.Error("Heartbeat reddedildi: 401 (token geçersiz)");
                return new HeartbeatResult(HeartbeatOutcome.Unauthorized, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                _log.Warn($"Heartbeat başarısız http={(int)response.StatusCode}");
                return new HeartbeatResult(HeartbeatOutcome.Failed, null);
            }
            bool? masterEnabled = null;
            try
            {
                var result = await response.Content.ReadFromJsonAsync(
                    SidecarJsonContext.Default.HeartbeatResponse, ct);
                masterEnabled = result?.MasterEnabled;
            }
            catch (JsonException) { /* gövde önemli değil, 200 yeterli */ }
            return new HeartbeatResult(HeartbeatOutcome.Ok, masterEnabled);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new HeartbeatResult(HeartbeatOutcome.Cancelled, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            _log.Warn($"Heartbeat gönderilemedi: {e.GetType().Name}");
            return new HeartbeatResult(HeartbeatOutcome.Failed, null);
        }
    }

    private Task<HttpResponseMessage> PostJsonAsync<T>(
        string path, T body, JsonTypeInfo<T> typeInfo, CancellationToken ct)
    {
        // The body is serialized to bytes up front and sent with an explicit utf-8 charset. The
        // path is relative, so it resolves against the HttpClient's BaseAddress.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, typeInfo);
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
        return _http.PostAsync(path, content, ct);
    }

    /// <summary>
    /// 5xx, 408 and 429 are retried. Every other failure status, such as 400 or 404, makes
    /// SendEventAsync return Rejected.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status) =>
        (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;

    /// <summary>
    /// Shape of the heartbeat reply. Only MasterEnabled is read.
    /// </summary>
    internal sealed record HeartbeatResponse(bool? Ok, bool? MasterEnabled);
}
